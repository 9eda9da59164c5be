using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
	public class AdapterOptions : AdapterBase
	{
        private IManagerOptions managerOptions;

        /// <summary>
        /// Loads on first use and is not locked itself. Callers read it inside locker so a reset
        /// cannot race the load.
        /// </summary>
        private OptionsDataSet Layers
        {
            get
            {
                if (layers == null)
                    layers = managerOptions.GetLayers();

                return layers;
            }
        }

        OptionsDataSet layers = null;

	    public AdapterOptions(IManagerOptions managerOptions)
        {
            this.managerOptions = managerOptions;
        }

        /// <summary>
        /// Сбрасывает кэш Layers в NULL
        /// </summary>
        public void ResetCash()
        {
            lock (locker)
            {
                // The next read of Layers reloads from managerOptions.
                layers = null;
            }
        }

		public bool ActiveLayer(DateTime dayPlanning, int idLayer, LayerOffset layerOffset)
		{
			List<ModesLayer> lstLayers;

			// получить слои
			lstLayers = GetLayers();

			try
			{
                // Single throws when idLayer is missing or repeated. The catch below turns that
                // into false.
                var layer = lstLayers.Single(n => n.Id == idLayer);
				lstLayers = lstLayers.Where(n => n.Area == layer.Area).ToList();

				var currentLayer = CurrentLayerUtil.GetCurrentLayer(dayPlanning, lstLayers, layerOffset);
				
				// если вернулось null - значит не один из слоев не годился под критерии
				if (currentLayer != null)
				{
					// Compares only within the filtered Area. True when the layer chosen for the
					// day has an offset no greater than this one, e.g. current 2 and this 3 gives
					// true.
					return (layerOffset == LayerOffset.Local) ? currentLayer.OffsetLocal <= layer.OffsetLocal : currentLayer.OffsetSystem <= layer.OffsetSystem;
				}
			}
			catch
			{
                // error
			}
		    return false;
		}
        
        // Конвертирование из типизированного набора данных в список ModesLayer для получения окончательного результата.
        private List<ModesLayer> BuildLstLayers(OptionsDataSet layersDS)
        {
            var lstResult = new List<ModesLayer>(layersDS.MODES_Layers.Count);

            // Dict Ключ - id слоя, Значение - строчка ограничения.
            var dctNotifyOffsetFromGateWayLayer = layersDS.MODES_GateWayLayer.Where(n => n.type == 0).ToDictionary(n => n.idLayer);
            var dctOffsetSystemFromGateWayLayer = layersDS.MODES_GateWayLayer.Where(n => n.type == 1).ToDictionary(n => n.idLayer);

            foreach (OptionsDataSet.MODES_LayersRow oLayer in layersDS.MODES_Layers)
            {
                int offsetNotify = 0;
                int offSetSystem = 0;

                OptionsDataSet.MODES_GateWayLayerRow layerFromRulesSO;
                // A layer with no gateway row of a type keeps offset 0 for it.
                if (dctNotifyOffsetFromGateWayLayer.TryGetValue(oLayer.id, out layerFromRulesSO))
                {
                    offsetNotify = layerFromRulesSO.offset;
                }
                if (dctOffsetSystemFromGateWayLayer.TryGetValue(oLayer.id, out layerFromRulesSO))
                {
                    offSetSystem = layerFromRulesSO.offset;
                }

                var modesLayer = new ModesLayer(oLayer.id
                    , oLayer.idTask
                    , oLayer.name
                    , oLayer.localOffSet
                    , oLayer.offset
                    , oLayer.idArea
                    , oLayer.IsdayNull() ? new DayOfWeek?() : (DayOfWeek) oLayer.day
                    , oLayer.IsperiodNull() ? new int?() : oLayer.period
                    , offsetNotify
                    , offSetSystem);

                lstResult.Add(modesLayer);
            }

            return lstResult;
        }
		/// <summary>
		/// Полный аналог процедуры для текущего КП, чистка не нужных слоёв и прочей пыли, по идее HBI нужно сократить
		/// результат лучше запоминать 
		/// </summary>
		/// <returns>Набор данных со слоями, только для нужных КП</returns>
		public List<ModesLayer> GetLayersByArea(int idArea)
		{
			List<ModesLayer> lstResult = null;
            lock (locker)
            {
                var layersDs = new OptionsDataSet();

                // Получить необходимые слои:
                layersDs.Merge(Layers.MODES_Layers.Where(n => n.idArea == idArea).ToArray());

                // Получить таски - дублирование в прошлом алгоритме infoLayers оттянуто
                layersDs.MODES_Tasks.Merge(Layers.MODES_Tasks, false);

                // получить ограничения слоёв
                layersDs.MODES_GateWayLayer.Merge(Layers.MODES_GateWayLayer, false);

                lstResult = BuildLstLayers(layersDs);
            }
			return lstResult;
		}

		public List<ModesLayer> GetLayers()
		{
			List<ModesLayer> lstResult = null;
			lock (locker)
			{
				lstResult = BuildLstLayers(Layers);
			}

			return lstResult;
		}

		public ModesLayer GetModesLayerById(int idLayer)
		{
			ModesLayer result = null;

			lock (locker)
			{
				try
				{
                    OptionsDataSet.MODES_LayersRow layer = Layers.MODES_Layers.Single(n => n.id == idLayer);
					// Built without the gateway notify and system offsets that BuildLstLayers
					// adds.
					result = new ModesLayer(layer.id, layer.idTask, layer.name, layer.localOffSet, layer.offset, layer.idArea, layer.IsdayNull() ? new DayOfWeek?() : (DayOfWeek) layer.day, layer.IsperiodNull() ? new int?() : layer.period);
				}
				catch
				{
                    // err
				}
			}
			
			return result;
		}

		public ModesTask GetModesTaskById(int idTask)
		{
			ModesTask result = null;

			lock (locker)
			{
				try
				{
					OptionsDataSet.MODES_TasksRow task = Layers.MODES_Tasks.Single(n => n.id == idTask);
					result = new ModesTask(task.id, task.name);
				}
				catch
				{
                    // err
				}
			}

			return result;
		}
        /// <summary>
        /// Устанавлваем смещения для слоёв
        /// </summary>
        /// <param name="Change"></param>
        public void SetLayersChange(ModesLayerChange[] Change)
        {
            // Загружаем текущее состояние слоёв в набор данных
            OptionsDataSet layersDs = managerOptions.GetLayers();

            // обновляем Local и System слоёв
            
            foreach (ModesLayerChange _no in Change)
            {
                // если указано SO - значит создаём новый или НЕ изменяем

                // изменяем Sys Offset
                if (_no.SystemOffset != null)
                {
                    // пытаемся его изменить но если не нашли то создали
                    foreach (OptionsDataSet.MODES_LayersRow _pkLayer in layersDs.MODES_Layers)
                        if (_pkLayer.id == _no.idLayer)
                        {
                            _pkLayer.offset = (int)_no.SystemOffset;
                            break;
                        }
                }
                // если указано NO - значит создаём новый или изменяем
                   // изменяем NO
                    // пытаемся его изменить , но если не нашли то создать
                    OptionsDataSet.MODES_GateWayLayerRow _pkGWSecLayer = null;

                    foreach (OptionsDataSet.MODES_GateWayLayerRow _rSL in layersDs.MODES_GateWayLayer.Rows)
                        if (_rSL.RowState != DataRowState.Deleted && _no.idLayer == _rSL.idLayer & _no.NType == _rSL.type)
                        {
                            _pkGWSecLayer = _rSL;
                            break;
                        }

                    // A zero NotifyOffset means no gateway row. Any match for this layer and NType
                    // is deleted. A non-zero value updates the match or adds a new row.
                    if (_no.NotifyOffset == 0)
                        // удаляем запись файл патовый но что поделаеш возможно и последнее и править
                    {
                        if (_pkGWSecLayer != null)
                            _pkGWSecLayer.Delete();
                    }
                    else
                        // запись либо изменяющая либо новая
                    {
                        if (_pkGWSecLayer == null)
                        {
                            // добавить в конец список
                            _pkGWSecLayer = layersDs.MODES_GateWayLayer.NewMODES_GateWayLayerRow();

                            _pkGWSecLayer.idLayer = _no.idLayer;
                            _pkGWSecLayer.offset = _no.NotifyOffset;
                            _pkGWSecLayer.type = _no.NType;
                            layersDs.MODES_GateWayLayer.AddMODES_GateWayLayerRow(_pkGWSecLayer);
                        }
                        else
                            _pkGWSecLayer.offset = _no.NotifyOffset;
                    }
            }

            // The whole data set is written back, including deleted and added gateway rows.
            managerOptions.SetInfoLayers(layersDs);
        }

        public LocalCCInfo GetLocalCCInfo(string Login)
        {
            LocalCCInfo CCI = new LocalCCInfo();
            CCI.Areas = managerOptions.GetUsedZone(Login);
            CCI.Description = "Автономная работа";
            CCI.Description = "OffLine";
            CCI.CCType = ControlCenterTypes.None;
            CCI.Certificate = null;
            CCI.IsMCLE = false;
            Logger.LogWrite(ELevel.Info, ETaskType.Adaptor, "GetLocalCCInfo : end");
            return CCI;
        }
	}
}
