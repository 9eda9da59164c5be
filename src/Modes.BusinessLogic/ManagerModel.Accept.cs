/*
 * Builds object trees from maket datasets, and accepts a maket's values into a target layer before
 * writing the result to the database. Both accept paths, 53101 and 53500, run in the same order. A
 * Ds method checks the maket state, marks the maket row with the accepted layer and a new state,
 * loads the day's metadata, equipment and actual values, keeps only the chosen objects, builds the
 * maket tree through CreateMaketObjectFromDataset, adds accept rows and collects the changed value
 * rows. An ApplyDb method then writes those values and the maket dataset in one ReadCommitted
 * transaction, and the public AcceptMaket methods run both and log the outcome.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Modes.DataAccess;

#endregion

namespace Modes.BusinessLogic
{
    public partial class ManagerModel : IManagerModel
    {
        /// <summary>
        /// Получает количество объектов с данными
        /// </summary>
        /// <param name="rootObjects">Объекты, из которых вычисляется число</param>
        /// <param name="storageDataset">Набор данных содержащий параметры и значения</param>
        /// <returns>Количество объектов с данными в предоставленном наборе</returns>
        private int GetStationsWithDataCount(IEnumerable<IGenObject> rootObjects, ModesStorageDataSet storageDataset)
        {
            int res = 0;

            IEnumerable<IGenObject> stations = rootObjects.SelectMany(n => n.GetFlatList()).Where(a => a.GenObjType.Name == "station");

            return res;
        }

        /// <summary>
        /// Получить данные для макета
        /// </summary>
        /// <param name="subObj">Объект</param>
        /// <param name="mrid">Макет</param>
        /// <param name="valuesDataset">Набор данных со значениями</param>
        /// <param name="maketLisrDataset">Набор данных с макетами</param>
        /// <param name="dt1">Дата начала</param>
        /// <param name="dt2">Дата окончания</param>
        private void GetDataForMaket(GenObject subObj, Guid mrid, DataAccess.DataDataSet valuesDataset, DataAccess.MaketListDataSet maketLisrDataset, DateTime dt1, DateTime dt2)
        {
            // Objects whose IncludeInMaket is anything but false add their values. The recursion
            // below still visits children of an excluded object, so included descendants are
            // copied anyway.
            if (subObj.IncludeInMaket != false)
            {
                // Both bounds are inclusive and are converted with ToUniversalTime. A Utc date is
                // left unchanged, while Local and Unspecified dates are shifted from local time.
                // For example, dt1 = 00:00 and dt2 = 23:00 of one day, both Utc, select every
                // value of the object on that day from hour 0 through hour 23.
                var values = valuesDataset.MODES_VarVal.Where(n => n.idObject == subObj.IdInner && n.dt >= dt1.ToUniversalTime() && n.dt <= dt2.ToUniversalTime());
                foreach (var item in values)
                {
                    DataAccess.MaketListDataSet.MODES_MaketValuesRow dr = maketLisrDataset.MODES_MaketValues.NewMODES_MaketValuesRow();
                    dr.idObject = item.idObject;
                    dr.idParam = item.idParam;
                    dr.idSource = item.idSource;
                    dr.idLayer = item.idLayer;
                    dr.dt = item.dt;
                    dr.value = item.value;
                    // Each copied row is tagged with the maket's mrid, so values of several makets
                    // can share the MODES_MaketValues table.
                    dr.maketMrid = mrid;
                    dr.manual = item.manual;

                    maketLisrDataset.MODES_MaketValues.AddMODES_MaketValuesRow(dr);
                }
            }

            // Depth-first walk over the whole subtree with the same date window and target
            // dataset, so one call on a root fills rows for every descendant.
            foreach (GenObject child in subObj.Children)
            {
                GetDataForMaket(child, mrid, valuesDataset, maketLisrDataset, dt1, dt2);
            }
        }

        #region IManagerModel Members

        public IMaketEquipment CreateMaketObjectFromDataset(MaketListDataSet maketDataset, MetadataDataSet metadataDataset, EquipmentsDataSet equipmentDataset, OptionsDataSet optionsDataSet, Guid mrd)
        {
            //Для режима 534 выбираем все макеты
            //Для режима 1035 выбираем определенный
            MaketListDataSet.MODES_MaketsRow maketRow = maketDataset.MODES_Makets[0];
            // With an empty mrd the first maket row is used. Otherwise First throws
            // InvalidOperationException when no maket row has that mrid, and the indexer above
            // throws when the table is empty.
            if (mrd != Guid.Empty) maketRow = maketDataset.MODES_Makets.Where(n => n.mrid == mrd).First();
            //Объединяем данные
            var storageDataset = new ModesStorageDataSet();
            // Merges run between BeginInit and EndInit. Metadata and equipment use
            // MissingSchemaAction.Error, so any table or column they carry that the storage schema
            // lacks throws instead of being dropped.
            storageDataset.BeginInit();
            storageDataset.Merge(metadataDataset, false, MissingSchemaAction.Error);
            storageDataset.Merge(equipmentDataset, false, MissingSchemaAction.Error);
            //Во время акцепта при применении данных к десериализованным объектам
            //обращаемся к параметрам объектов по локализованным именам
            //которые в свою очередь берем из таблицы MODES_Layers
            //(Не факт что таблица макетов может быть пустой, поэтому объединяем с Ignore чтобы не возникло ошибки)
            storageDataset.Merge(optionsDataSet, false, MissingSchemaAction.Ignore);

            //Для режима 534
            //Во время акцепта для получения список параметров для акцепта
            //Обращаемся к одному из макетов, 
            //и за датой возьмем всё тоже что в нём лежит
            if (mrd == Guid.Empty)
            {
                // In the Guid.Empty mode every value row in the dataset is copied, whatever its
                // maketMrid, so the caller must pass a dataset that holds only the values it
                // wants.
                foreach (MaketListDataSet.MODES_MaketValuesRow value in maketDataset.MODES_MaketValues)
                {
                    var val = storageDataset.MODES_VarVal.NewMODES_VarValRow();
                    val.dt = value.dt;
                    val.idLayer = value.idLayer;
                    val.idObject = value.idObject;
                    val.idParam = value.idParam;
                    val.idSource = value.idSource;
                    val.value = value.value;
                    val.manual = value.manual;
                    val.comment = value.comment;

                    storageDataset.MODES_VarVal.Rows.Add(val);
                }
            }
            else
            //Для штатного режима
            {
                foreach (MaketListDataSet.MODES_MaketValuesRow value in maketDataset.MODES_MaketValues)
                {
                    // Only value rows belonging to the requested maket are copied, so a dataset
                    // holding several makets yields the values of just one.
                    if (value.maketMrid == mrd)
                    {
                        var val = storageDataset.MODES_VarVal.NewMODES_VarValRow();
                        val.dt = value.dt;
                        val.idLayer = value.idLayer;
                        val.idObject = value.idObject;
                        val.idParam = value.idParam;
                        val.idSource = value.idSource;
                        val.value = value.value;
                        val.manual = value.manual ;
                        val.comment = value.comment;

                        storageDataset.MODES_VarVal.Rows.Add(val);
                    }
                }
            }
            storageDataset.EndInit();
            //Обвязываеся гендатасетом
            var modesStorage = new ModesStorageExtended(storageDataset);
            // InitializeAll runs after EndInit, so it sees the fully merged metadata, equipment,
            // options and values.
            modesStorage.InitializeAll();
            //Находим дату
            DateTime maketDt;
            if (!maketRow.IsdtCreatedNull())
            {
                // The timestamp is turned into local HQ time and cut to midnight, then converted
                // back. Any creation time within a local day gives that day's local-midnight
                // system time. dtReceived is used only when dtCreated is null.
                maketDt = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(maketRow.dtCreated).Date);
            }
            else
            {
                maketDt = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(maketRow.dtReceived).Date);
            }

            IList<IGenObject> genObjects = ConvertFromDataSetToGenObjects(modesStorage, GetObjectTypes(metadataDataset), maketDt, true);
            var flatList = genObjects.SelectMany(n => n.GetFlatList()).Cast<GenObject>().ToArray();
            //Скидываем все редактируемые параметры при акцепте    
            foreach (var genObject in flatList)
            {                
                // idTask 1 resets editable parameters to the Rsv task and 2 to the Ou task. Any
                // other value leaves them as converted.
                if (maketRow.idTask == 1)
                {
                    genObject.SetVarParametersToTask(ModesTaskType.Rsv);
                }
                else if (maketRow.idTask == 2)
                {                    
                    genObject.SetVarParametersToTask(ModesTaskType.Ou);
                }
            }

            // The result carries the tree and the mrid of the row chosen above. That row is the
            // first maket row when mrd is empty.
            Maket53500Equipment maket = new Maket53500Equipment(genObjects, maketRow.mrid);
            
            return maket;
        }

        /// <summary>
        /// Runs the in-memory accept with affected-maket processing on, writes the collected values
        /// and maket changes in one transaction, then logs. If the Ds step throws, nothing is
        /// written.
        /// </summary>
        public void AcceptMaket53101(MaketListDataSet maketDataSet, int[] objInners, IList<int> objsToDeleteLst, DateTime dt, int idlayer, out Guid[] maketsAffected, int idUser, bool autoAck)
        {
            DataDataSet newVarValValues;
            AcceptMaket53101Ds(objInners, objsToDeleteLst, dt, idlayer, idUser, maketDataSet, autoAck, out maketsAffected, true, out newVarValValues);
            AcceptMaket53101ApplyDb(idUser, maketDataSet, newVarValValues);

            string message = string.Format("Api: макет {0} применен в слой {1} на {2}(UTC)", maketDataSet.MODES_Makets[0].mrid, idlayer, dt);
            Logger.LogWrite(ELevel.Info, ETaskType.Maket, message);
        }

        public void AcceptMaket53101Ds(int[] objInners, IList<int> objsToDeleteLst, DateTime dt, int idlayer, int idUser, MaketListDataSet maketDataSet, bool autoAck, out Guid[] maketsAffected, bool procAffMakets, out DataDataSet newVarValValues)
        {
            MaketListDataSet.MODES_MaketsRow maketRow = maketDataSet.MODES_Makets[0];

            //Проверяем состояние макета
            StateProceed state = ManagerMaketList.ConvertMaketStateToStateProceed(maketRow.state);
            // Order of checks: accepted or partially accepted makets are refused first. A maket in
            // the normal state is refused unless autoAck is set, so auto-accept can skip opening
            // it. Rejected makets are always refused.
            if (state == StateProceed.Accepted || state == StateProceed.PartiallyAccepted)
            {
                throw new Exception("Макет уже акцептован");
            }
            if (!autoAck && state == StateProceed.normal)
            {
                throw new Exception("Перед акцептом макет должен быть открыт");
            }
            if (state == StateProceed.Rejected)
            {
                throw new Exception("Акцепт отклоненных макетов невозможен");
            }

            int idArea = maketRow.idArea;
            // The maket row is changed in memory here, before any data is loaded. These changes
            // reach the database only through UpdateMakets in the ApplyDb step.
            maketRow.idLayerAccepted = idlayer;

            //Объекты для удаления не должны пересекаться с акцептуемыми
            Dictionary<int, int> acceptedInners = objInners.ToDictionary(m => m);
            objsToDeleteLst = objsToDeleteLst.Where(n => !acceptedInners.ContainsKey(n)).ToArray();
            List<int> objectInners = objsToDeleteLst.ToList();
            objectInners.AddRange(objInners);
            // The combined list of deleted and accepted inners decides which actual values are
            // loaded and which equipment rows survive. A repeated inner inside the delete list
            // throws here.
            Dictionary<int, int> objInnersDic = objectInners.ToDictionary(n => n);

            OptionsDataSet layersDataset = _managerOptions.GetLayersByArea(idArea);
            // Single throws unless the area has exactly one layer with this id. That layer's
            // idTask later selects which task the parameters are reset to.
            OptionsDataSet.MODES_LayersRow layerRow = layersDataset.MODES_Layers.Single(l => l.id == idlayer);
            int idTask = layerRow.idTask;

            MetadataDataSet metadataDataset = _metadataManager.GetMetadataByDay(dt, idArea);
            EquipmentsDataSet equipmentDataset = _equipmentManager.GetEquipmentsByDay(dt, maketRow.idArea);
            DataDataSet actualData = _dataManager.GetActualDataForObjects(objectInners, dt, 0, 0, null);
            // Actual values are loaded for the deleted objects as well as the accepted ones, and
            // their uneditable parameters are set to the target layer.
            _dataManager.SetUneditableParamsValuesToLayer(actualData, dt, idlayer);

            //Оставляем только затрагиваемые объекты
            List<EquipmentsDataSet.MODES_ObjectsRow> objectsToRemove = equipmentDataset.MODES_Objects.Where(r => !objInnersDic.ContainsKey(r.inner)).ToList();
            foreach (EquipmentsDataSet.MODES_ObjectsRow objectRow in objectsToRemove)
            {
                equipmentDataset.MODES_Objects.RemoveMODES_ObjectsRow(objectRow);
            }

            //Объединяем данные
            var storageDataset = new ModesStorageDataSet();
            storageDataset.Merge(metadataDataset, false, MissingSchemaAction.Error);
            storageDataset.Merge(equipmentDataset, false, MissingSchemaAction.Error);
            storageDataset.Merge(actualData, false, MissingSchemaAction.Error);
            storageDataset.Merge(layersDataset, false, MissingSchemaAction.Ignore);

            var modesStorage = new ModesStorageExtended(storageDataset);
            modesStorage.InitializeAll();

            IGenObjectTypeCollection objectTypes = GetObjectTypes(dt, idArea);
            List<IGenObject> genObjects = ConvertFromDataSetToGenObjects(modesStorage, objectTypes, dt, true).ToList();
            List<IGenObject> flatObjects = genObjects.SelectMany(n => n.GetFlatList()).ToList();
            SetParametersToTask(idTask, flatObjects.Cast<GenObject>().ToArray());

            // Only counts are compared. For example, accepting 5 inners of a maket with 5 object
            // rows gives state 65, and 3 of 5 gives 129, even when the inners differ from the
            // maket's objects.
            if (objInners.Length == maketDataSet.MODES_MaketObjects.Rows.Count)
            {
                maketRow.state = 65;
            }
            else
            {
                maketRow.state = 129;
            }
            maketRow.idLayerAccepted = idlayer;

            // Guid.Empty makes the tree use the first maket row and every value row of the
            // dataset, over the already filtered equipment and this area's layers.
            IMaketEquipment maket = CreateMaketObjectFromDataset(maketDataSet, metadataDataset, equipmentDataset, layersDataset, Guid.Empty);
            GenObject[] maketObjects = maket.GenTree.SelectMany(n => n.GetFlatList()).Cast<GenObject>().ToArray();
            SetParametersToTask(idTask, maketObjects);

            //Отмечаем акцептованные объекты
            IEnumerable<IGenObject> maketFlatList = maket.GenTree.SelectMany(n => n.GetFlatList());
            // maketFlatList is a lazy query, so every enumeration here, in the dictionary below
            // and in RefreshDependantMakets walks the maket tree again. One accept row is added
            // per object in the tree.
            foreach (IGenObject maketObject in maketFlatList)
            {
                MaketListDataSet.MODES_MaketsAcceptRow acceptRow = maketDataSet.MODES_MaketsAccept.NewMODES_MaketsAcceptRow();
                acceptRow.mridMaket = maketRow.mrid;
                acceptRow.idObject = maketObject.IdInner;
                acceptRow.idLayer = idlayer;
                maketDataSet.MODES_MaketsAccept.AddMODES_MaketsAcceptRow(acceptRow);
            }

            // ToDictionary throws if the tree holds two objects with the same IdInner.
            Dictionary<int, IGenObject> maketObjectsByInner = maketFlatList.ToDictionary(k => k.IdInner);
            newVarValValues = new DataDataSet();
            ValueSource valueSource = ValueSource.Maket;
            foreach (GenObject genObject in flatObjects)
            {
                IGenObject maketObject;
                // Objects loaded from actual data with no counterpart in the maket tree are
                // skipped. Each matched pair is processed with the maket's own layer and the
                // target layer, with ValueSource.Maket.
                if (maketObjectsByInner.TryGetValue(genObject.IdInner, out maketObject))
                {
                    ProcessObject(maketObject, genObject, maketRow.idLayer, idlayer, true, modesStorage, dt, idUser, valueSource, false, true);
                }
            }

            // GetChanges returns null when no row of MODES_VarVal is pending, hence the check.
            // Otherwise the added, changed and deleted rows become the values written by ApplyDb.
            DataTable changes = modesStorage.ModesStorage.MODES_VarVal.GetChanges();
            if (changes != null)
            {
                newVarValValues.Merge(changes);
            }

            // When procAffMakets is false, maketsAffected is null rather than an empty array.
            if (procAffMakets)
            {
                maketsAffected = RefreshDependantMakets(maketFlatList, maketDataSet, dt, idlayer);
            }
            else
            {
                maketsAffected = null;
            }
        }

        public void AcceptMaket53500(Guid maketUid, int[] objInners, DateTime dt, int idlayer, out Guid[] maketsAffected, int idUser, bool autoAck)
        {
            // Loads only the requested maket. The Ds step then reads its first maket row, so a
            // maket that is not found fails there.
            MaketListDataSet maketDataSet = _maketListManager.GetMakets(new Guid[] { maketUid }, true);
            DataDataSet newVarValValues;
            AcceptMaket53500Ds(objInners, dt, idlayer, idUser, autoAck, maketDataSet, out maketsAffected, true, out newVarValValues);
            AcceptMaket53500ApplyDb(idUser, maketDataSet, newVarValValues);

            string message = string.Format("Api: макет {0} применен в слой {1} на {2}(UTC)", maketDataSet.MODES_Makets[0].mrid, idlayer, dt);
            Logger.LogWrite(ELevel.Info, ETaskType.Maket, message);
        }

        public void AcceptMaket53500ApplyDb(int idUser, MaketListDataSet maketDataSet, DataDataSet newVarValValues)
        {
            MaketListDataSet.MODES_MaketsRow maketRow = maketDataSet.MODES_Makets[0];
            // received is true when the maket has a receive time. It is passed to the value update
            // together with the user id.
            bool received = !maketRow.IsdtReceivedNull();

            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                // Values and maket changes share one connection and transaction and are committed
                // together. A null dataset simply skips its update.
                DbTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                if (newVarValValues != null)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.Maket, "Акцепт : обновление значений...");
                    _dataManager.Update(newVarValValues, idUser, received, connection, transaction);
                }
                if (maketDataSet != null)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.Maket, "Акцепт : обновление макетов...");
                    _maketListManager.UpdateMakets(maketDataSet, connection, transaction);
                }
                transaction.Commit();
            }
        }

        public void AcceptMaket53101ApplyDb(int idUser, MaketListDataSet maketDataSet, DataDataSet newVarValValues)
        {
            MaketListDataSet.MODES_MaketsRow maketRow = maketDataSet.MODES_Makets[0];
            // received is true when the maket has a receive time, and it is passed to the value
            // update with the user id.
            bool received = !maketRow.IsdtReceivedNull();

            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                // The value update and the maket update run on the same transaction, so they are
                // committed together, and either dataset may be null to skip it.
                DbTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                if (newVarValValues != null)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.Maket, "Акцепт : обновление значений...");
                    _dataManager.Update(newVarValValues, idUser, received, connection, transaction);
                }
                if (maketDataSet != null)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.Maket, "Акцепт : обновление макетов...");
                    _maketListManager.UpdateMakets(maketDataSet, connection, transaction);
                }
                transaction.Commit();
            }
        }

        public void AcceptMaket53500Ds(int[] objInners, DateTime dt, int idlayer, int idUser, bool autoAck, MaketListDataSet maketDataSet, out Guid[] maketsAffected, bool procAffMakets, out DataDataSet newVarValValues)
        {
            MaketListDataSet.MODES_MaketsRow maketRow = maketDataSet.MODES_Makets[0];

            // dt must be a UTC DateTime that falls on local HQ midnight. If the local offset were
            // +3 hours, 21:00 UTC of the previous day passes, while 00:00 UTC becomes 03:00 local
            // and throws ArgumentOutOfRangeException.
            if (dt.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException("Параметр должен быть в формате UTC", "dt");
            }
            // A repeated inner makes ToDictionary throw ArgumentException before any state is
            // checked.
            Dictionary<int, int> objInnersDic = objInners.ToDictionary(n => n);

            DateTime localDt = TimeConverter.SystemToLocalHqEx(dt);
            if (localDt != localDt.Date)
            {
                throw new ArgumentOutOfRangeException("dt", "Параметр должен указывать на начало суток");
            }

            //Проверяем состояние макета
            StateProceed state = ManagerMaketList.ConvertMaketStateToStateProceed(maketRow.state);
            // Same state rules as the 53101 path: accepted, partially accepted and rejected makets
            // are refused, and a normal-state maket needs autoAck.
            if (state == StateProceed.Accepted || state == StateProceed.PartiallyAccepted)
            {
                throw new Exception("Макет уже акцептован");
            }
            if (!autoAck && state == StateProceed.normal)
            {
                throw new Exception("Перед акцептом макет должен быть открыт");
            }
            if (state == StateProceed.Rejected)
            {
                throw new Exception("Акцепт отклоненных макетов невозможен");
            }

            int idArea = maketRow.idArea;
            maketRow.idLayerAccepted = idlayer;

            OptionsDataSet layersDataset = _managerOptions.GetLayersByArea(idArea);

            MetadataDataSet metadataDataset = _metadataManager.GetMetadataByDay(dt, idArea);
            EquipmentsDataSet equipmentDataset = _equipmentManager.GetEquipmentsByDay(dt, maketRow.idArea);
            // Unlike the 53101 path, only the accepted inners are loaded, since this path has no
            // delete list.
            DataDataSet actualData = _dataManager.GetActualDataForObjects(objInners, dt, 0, 0, null);
            _dataManager.SetUneditableParamsValuesToLayer(actualData, dt, idlayer);

            //Оставляем только акцептуемые объекты
            List<EquipmentsDataSet.MODES_ObjectsRow> objectsToRemove = equipmentDataset.MODES_Objects.Where(r => !objInnersDic.ContainsKey(r.inner)).ToList();
            foreach (EquipmentsDataSet.MODES_ObjectsRow objectRow in objectsToRemove)
            {
                equipmentDataset.MODES_Objects.RemoveMODES_ObjectsRow(objectRow);
            }

            // Only counts are compared. Accepting every maket object row count gives 65, any other
            // count gives 129.
            if (objInners.Length == maketDataSet.MODES_MaketObjects.Rows.Count)
            {
                maketRow.state = 65;
            }
            else
            {
                maketRow.state = 129;
            }
            maketRow.idLayerAccepted = idlayer;

            IMaketEquipment maket = CreateMaketObjectFromDataset(maketDataSet, metadataDataset, equipmentDataset, layersDataset, Guid.Empty);
            // A lazy filter over the maket tree that keeps only the requested inners. It is
            // re-evaluated each time ApplyMaketDs and RefreshDependantMakets enumerate it.
            IEnumerable<IGenObject> acceptedObjects = maket.GenTree.SelectMany(n => n.GetFlatList()).Where(n => objInnersDic.ContainsKey(n.IdInner));

            //Отмечаем акцептованные объекты
            foreach (int idObject in objInners)
            {
                MaketListDataSet.MODES_MaketsAcceptRow acceptRow = maketDataSet.MODES_MaketsAccept.NewMODES_MaketsAcceptRow();
                acceptRow.mridMaket = maketRow.mrid;
                acceptRow.idObject = idObject;
                acceptRow.idLayer = idlayer;
                maketDataSet.MODES_MaketsAccept.AddMODES_MaketsAcceptRow(acceptRow);
            }

            newVarValValues = new DataDataSet();
            // The value source stays null unless the maket is a station maket, in which case
            // ValueSource.Modes is passed on.
            ValueSource? valueSource = null;
            if (maketRow.isStationMaket)
            {
                valueSource = ValueSource.Modes;
            }
            ApplyMaketDs(maketDataSet, actualData, idlayer, idUser, objInnersDic, valueSource, acceptedObjects);

            // The changed rows are read from actualData itself. Whatever rows of its MODES_VarVal
            // are still pending after the calls above become the values to write, and null means
            // none.
            DataTable changes = actualData.MODES_VarVal.GetChanges();
            if (changes != null)
            {
                newVarValValues.Merge(changes);
            }

            // maketsAffected is null when procAffMakets is false.
            if (procAffMakets)
            {
                maketsAffected = RefreshDependantMakets(acceptedObjects, maketDataSet, dt, idlayer);
            }
            else
            {
                maketsAffected = null;
            }
        }

        #endregion
    }
}
