/*
 * Wraps a loaded ModesStorageDataSet and builds lookup dictionaries from the rows that are not
 * Deleted or Detached. InitializeAll must run first, because every dictionary and Layers stay null
 * until then. InitializeVarValuesDic can then be called alone to rebuild only the variable-value
 * lookups after MODES_VarVal changes. The dictionaries are snapshots, so rows added or removed
 * later are not seen until the rebuild.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
    /// <summary>
    /// Хранилище модели (ModesStorageDataSet) со словарями для быстрого поиска строк
    /// </summary>
    public class ModesStorageExtended
    {
        public ModesStorageExtended(ModesStorageDataSet modesStorage)
        {
            ModesStorage = modesStorage;
        }

        public ModesStorageDataSet ModesStorage { get; private set; }

        /// <summary>
        /// Null until InitializeAll builds it.
        /// </summary>
        public Dictionary<ParamKey, ModesStorageDataSet.MODES_ConstValRow> ConstValuesDic { get; private set; }
        public Dictionary<VarValDicKey, ModesStorageDataSet.MODES_VarValRow> VarValuesDic { get; private set; }
        public Dictionary<ParamKey, ModesStorageDataSet.MODES_VarValRow[]> VarValuesListDic { get; private set; }
        public Dictionary<ParamLinkKey, ModesStorageDataSet.MODES_ObjectTypes_ParamsRow> ParamLinkDic { get; private set; }
        public Dictionary<int, ModesStorageDataSet.MODES_ObjectTypesParams_AreaRow> ObjectTypeParamAreaDic { get; private set; }
        public Dictionary<int, ModesStorageDataSet.MODES_ParamsRow> ParamsDic { get; private set; }
        public Dictionary<int, ModesStorageDataSet.MODES_LayersRow> LayersDic { get; private set; }
        public Dictionary<int, ModesEnumValue[]> EnumValuesListDic { get; private set; }

        /// <summary>
        /// Слои хранилища по возрастанию локального смещения
        /// </summary>
        public IList<ModesLayer> Layers { get; private set; }

        public void InitializeAll()
        {
            ConstValuesDic = new Dictionary<ParamKey, ModesStorageDataSet.MODES_ConstValRow>();
            foreach (ModesStorageDataSet.MODES_ConstValRow row in Alive(ModesStorage.MODES_ConstVal))
            {
                // Assigning through the indexer lets the last row with the same object and param
                // win, instead of throwing.
                ConstValuesDic[new ParamKey { IdObject = row.idObject, IdParam = row.idParam }] = row;
            }
            ParamLinkDic = new Dictionary<ParamLinkKey, ModesStorageDataSet.MODES_ObjectTypes_ParamsRow>();
            foreach (ModesStorageDataSet.MODES_ObjectTypes_ParamsRow row in Alive(ModesStorage.MODES_ObjectTypes_Params))
            {
                ParamLinkDic[new ParamLinkKey { IdObjectType = row.idObjectType, IdParam = row.idParam, Const = row._const }] = row;
            }
            // ToDictionary throws ArgumentException if two live rows share a key, unlike the
            // indexer loops above.
            ObjectTypeParamAreaDic = Alive(ModesStorage.MODES_ObjectTypesParams_Area).ToDictionary(n => n.idOtp);
            ParamsDic = Alive(ModesStorage.MODES_Params).ToDictionary(n => n.id);
            LayersDic = Alive(ModesStorage.MODES_Layers).ToDictionary(n => n.id);
            // Groups enum values by their value type into arrays kept in table row order.
            EnumValuesListDic = Alive(ModesStorage.MODES_EnumValues).GroupBy(n => n.idValueType).ToDictionary(n => n.Key,
                n => n.Select(e => new ModesEnumValue { Id = e.id, Name = e.name, Description = e.description }).ToArray());
            // Nullable day and period columns are checked with the generated Is...Null methods,
            // because a typed accessor on DBNull throws. The result is sorted by local offset.
            Layers = Alive(ModesStorage.MODES_Layers).Select(n => new ModesLayer(n.id, n.idTask, n.name, n.localOffSet, n.offset, n.idArea,
                n.IsdayNull() ? null : (DayOfWeek?)n.day, n.IsperiodNull() ? null : (int?)n.period)).OrderBy(n => n.OffsetLocal).ToList();
            InitializeVarValuesDic();
        }

        /// <summary>
        /// Перестраивает словари значений по текущим (не удалённым) строкам MODES_VarVal
        /// </summary>
        public void InitializeVarValuesDic()
        {
            // A new dictionary replaces the old one rather than updating it, so references callers
            // took earlier keep the old snapshot.
            VarValuesDic = new Dictionary<VarValDicKey, ModesStorageDataSet.MODES_VarValRow>();
            foreach (ModesStorageDataSet.MODES_VarValRow row in Alive(ModesStorage.MODES_VarVal))
            {
                VarValuesDic[new VarValDicKey { IdObject = row.idObject, IdParam = row.idParam, Dt = row.dt, IdLayer = row.idLayer, Source = (ValueSource)row.idSource }] = row;
            }
            // Every live row for an object and param, across dates, layers and sources, in table
            // row order.
            VarValuesListDic = Alive(ModesStorage.MODES_VarVal).GroupBy(n => new ParamKey { IdObject = n.idObject, IdParam = n.idParam })
                .ToDictionary(n => n.Key, n => n.ToArray());
        }

        private static IEnumerable<T> Alive<T>(IEnumerable<T> rows) where T : DataRow
        {
            // Rows marked Deleted are left out, since reading their current values throws, and
            // Detached rows are left out as well.
            return rows.Where(n => n.RowState != DataRowState.Deleted && n.RowState != DataRowState.Detached);
        }
    }
}
