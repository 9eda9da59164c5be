/*
 * Moves object data between storage datasets and in-memory generic objects for one area and day.
 * Reads merge metadata, equipment and layer datasets into one ModesStorageDataSet, wrap it in
 * ModesStorageExtended and convert it to object trees. RefreshObjects is the shared step that
 * copies stored value rows into each object's variable parameters; RefreshObject and SaveV2 both
 * call it. Saves go the other way: current stored values are fetched, the objects' edits are
 * written through ProcessObject or FillDataValues, and only the changed VarVal rows are returned.
 * CreateMaket packs the flattened objects and their values into a new maket. Every public entry
 * point requires a UTC date.
 */
namespace Modes.BusinessLogic
{
    public partial class ManagerModel : IManagerModel
    {
        /// <summary>
        /// Does nothing when genObjs is null or empty; otherwise every object is refilled in place
        /// from dataValues, whichever rows it already held.
        /// </summary>
        public void RefreshObjects(System.Collections.Generic.IList<IGenObject> genObjs, Modes.DataAccess.ModesStorageDataSet.MODES_VarValDataTable dataValues, System.Nullable<int> idAreaOp = default(System.Nullable<int>))
        {
            if (genObjs != null && genObjs.Count > 0)
            {
                // The area picks the layer set used to map each row's idLayer to a local offset;
                // without idAreaOp the first object's area stands for all of them.
                int idArea;
                if (idAreaOp.HasValue)
                {
                    idArea = idAreaOp.Value;
                }
                else
                {
                    idArea = genObjs[0].TimeSlice.IdArea;
                }
                Modes.DataAccess.OptionsDataSet ovDs = _managerOptions.GetLayersByArea(idArea);
                System.Collections.Generic.Dictionary<int, Modes.DataAccess.OptionsDataSet.MODES_LayersRow> layersDict =
                    System.Linq.Enumerable.ToDictionary(
                        System.Data.TypedTableBaseExtensions.Where(ovDs.MODES_Layers, n =>
                        n.idTreeKind == (int)Modes.ModesTreeKind.Export || n.idTreeKind == (int)Modes.ModesTreeKind.Archive),
                        n => n.id);
                // Groups the rows once by object and parameter, so each parameter below can find
                // its rows by key instead of scanning the whole table per parameter.
                System.Collections.Generic.Dictionary<
                    ParamKey, System.Collections.Generic.List<Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow>> dict =
                        new System.Collections.Generic.Dictionary<
                            ParamKey, System.Collections.Generic.List<Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow>>();
                foreach (Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow dr in dataValues)
                {
                    ParamKey key = new ParamKey { IdObject = dr.idObject, IdParam = dr.idParam };
                    System.Collections.Generic.List<Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow> lst;
                    if (dict.TryGetValue(key, out lst))
                    {
                        lst.Add(dr);
                    }
                    else
                    {
                        lst = new System.Collections.Generic.List<Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow>();
                        lst.Add(dr);
                        dict.Add(key, lst);
                    }
                }
                for (int i = 0; i < genObjs.Count; i++)
                {
                    GenObject genObj = (GenObject)genObjs[i];
                    // The data holder is set up only on the first load; objects already loaded
                    // keep theirs, and their values are cleared per parameter instead.
                    if (!genObj.DataLoaded)
                    {
                        genObj.SetDataHolderForVarParams();
                    }
                    foreach (VarParam vp in genObj.AllVarParams)
                    {
                        // Clearing first means a value with no matching row ends up empty rather
                        // than keeping a stale edit.
                        vp.ClearEditValues();

                        // Rows are matched by the object's IdInner, which must equal the idObject
                        // stored in the value rows.
                        ParamKey key = new ParamKey { IdObject = genObj.IdInner, IdParam = vp.Id };
                        System.Collections.Generic.List<Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow> lst;
                        if (dict.TryGetValue(key, out lst))
                        {
                            foreach (Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow dr in lst)
                            {
                                // Row times are converted to local time, and the time of day in
                                // seconds is divided by the parameter's step to get a slot. For
                                // example, 13:30:00 gives 48600 seconds; with Step 3600 that is
                                // slot 13, and with Step 1800 it is slot 27. The date part is
                                // dropped, so the rows are taken to belong to the object's own
                                // day.
                                System.DateTime valDateTime = Modes.TimeConverter.SystemToLocalHqEx(dr.dt);
                                int time = valDateTime.Hour * 3600 + valDateTime.Minute * 60 + valDateTime.Second;
                                int index = time / vp.Step;
                                ValueSource valSource = (ValueSource)dr.idSource;
                                // The layer's local offset, not its id, tells the parameter which
                                // layer slot receives the value.
                                int localOffSet = layersDict[dr.idLayer].localOffSet;
                                object val;
                                // A null column gives a null value. Otherwise the text is parsed
                                // with the invariant culture according to the parameter's type, so
                                // a decimal point is expected rather than a comma.
                                if (dr.IsvalueNull())
                                {
                                    val = null;
                                }
                                else
                                {
                                    if (vp.ValueType == Modes.ModesValueType.Bool)
                                    {
                                        // Bool values are stored as integers: "0" becomes false
                                        // and any other integer, such as "1" or "2", becomes true.
                                        // Text that is not an integer throws FormatException.
                                        int intVal = int.Parse(dr.value, System.Globalization.CultureInfo.InvariantCulture);
                                        if (intVal == 0)
                                        {
                                            val = false;
                                        }
                                        else
                                        {
                                            val = true;
                                        }
                                    }
                                    else if (vp.ValueType == Modes.ModesValueType.Double)
                                    {
                                        val = double.Parse(dr.value, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    else if (vp.ValueType == Modes.ModesValueType.Int)
                                    {
                                        val = int.Parse(dr.value, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    else if (vp.ValueType == Modes.ModesValueType.String)
                                    {
                                        val = dr.value;
                                    }
                                    else if (vp.ValueType == Modes.ModesValueType.Enum)
                                    {
                                        // Enum values are stored as their integer code, so they
                                        // parse the same way as Int.
                                        VarParamEnum ve = vp as VarParamEnum;
                                        val = int.Parse(dr.value, System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        // A value type outside the five handled above stops the
                                        // whole refresh.
                                        throw new System.NotSupportedException();
                                    }
                                }
                                // Each row fills one slot; if two rows map to the same slot, the
                                // later row in the list is applied last.
                                vp.SetVarValue(val, index, localOffSet, valSource, dr.manual, dr.comment);
                            }
                        }
                    }
                    // Values are reset only after all rows are applied, and DataLoaded is then set
                    // so Save and SaveV2 accept the object.
                    genObj.ResetValues();
                    genObj.DataLoaded = true;
                }
            }
        }
        /// <summary>
        /// Returns dataWnd objects, one per consecutive day starting at date (default: the object's
        /// own date). Each is a clone of genObj filled with that day's stored data.
        /// </summary>
        public IGenObject[] RefreshObject(IGenObject genObj, int dataWnd, int sourceType, int idTask, System.Nullable<System.DateTime> date = default(System.Nullable<System.DateTime>), System.Nullable<int> idArea = default(System.Nullable<int>))
        {
            System.DateTime dt = date ?? genObj.TimeSlice.Date;
            int idAr = idArea ?? genObj.TimeSlice.IdArea;
            IGenObject[] objs = new IGenObject[dataWnd];
            System.DateTime end = Modes.TimeConverter.LocalHqToSystemEx(Modes.TimeConverter.SystemToLocalHqEx(dt).AddDays((dataWnd - 1)));
            // Keyed by parameter id; ToDictionary throws if genObj holds two parameters with the
            // same id.
            System.Collections.Generic.Dictionary<int, IVarParam> vpsDict =
                System.Linq.Enumerable.ToDictionary(((GenObject)genObj).AllVarParams, n => n.Id);
            for (int i = 0; i < dataWnd; i++)
            {
                // Each day gets its own clone, so filling one day never changes genObj or another
                // day's object.
                GenObject clone = (GenObject)((GenObject)genObj).Clone();
                objs[i] = clone;
                System.Collections.Generic.List<IVarParam> toDel = new System.Collections.Generic.List<IVarParam>();
                // Parameters on a clone whose ids are not on the source object are collected first
                // and removed afterwards, because removing them inside the foreach would break the
                // enumeration.
                foreach (IVarParam vp in clone.AllVarParams)
                {
                    if (!vpsDict.ContainsKey(vp.Id))
                    {
                        toDel.Add(vp);
                    }
                }
                foreach (IVarParam vp in toDel)
                {
                    clone.RemoveVarParam(vp);
                }
            }
            // Expects one dataset per day, in day order, indexed to match objs.
            System.Data.DataSet[] dsl = _dataManager.GetActualDataForObjectDataWnd(genObj.IdInner, dt, dataWnd,
                sourceType, idTask);
            for (int i = 0; i < dataWnd; i++)
            {
                System.Data.DataSet ds = dsl[i];
                // A day with no dataset keeps its clone unfilled, and that clone's DataLoaded flag
                // is left as Clone produced it.
                if (ds != null)
                {
                    // Merging into a typed ModesStorageDataSet exposes the rows as MODES_VarVal
                    // for RefreshObjects.
                    Modes.DataAccess.ModesStorageDataSet mds = new Modes.DataAccess.ModesStorageDataSet();
                    mds.Merge(ds);
                    System.Collections.Generic.List<IGenObject> lst = new System.Collections.Generic.List<IGenObject>();
                    lst.Add(objs[i]);
                    // Every day uses the same area, idAr, to map layers, even when the date
                    // changes.
                    RefreshObjects(lst, mds.MODES_VarVal, idAr);
                }
            }
            return objs;
        }
        /// <summary>
        /// Removes object rows that should not appear in the requested tree kind; with NotDefined
        /// the dataset is left untouched.
        /// </summary>
        private void FilterEquipmentDataset(
            Modes.DataAccess.EquipmentsDataSet equipmentDataset, int treeKind, GenObjectTypeCollection objTypes)
        {
            if (treeKind != (int)Modes.ModesTreeKind.NotDefined)
            {
                System.Collections.Generic.List<
                    Modes.DataAccess.EquipmentsDataSet.MODES_ObjectsRow> lst =
                        new System.Collections.Generic.List<Modes.DataAccess.EquipmentsDataSet.MODES_ObjectsRow>();
                foreach (Modes.DataAccess.EquipmentsDataSet.MODES_ObjectsRow dr in equipmentDataset.MODES_Objects)
                {
                    IGenObjectType ot;
                    if (objTypes.TryGetValue(dr.idObjectType, out ot))
                    {
                        // A row is kept when its type's UseInUI is All or equals treeKind. For
                        // example, with treeKind Export, a type marked Archive is removed and a
                        // type marked All stays.
                        if (ot.UseInUI != (int)Modes.ModesTreeKind.All && ot.UseInUI != treeKind)
                        {
                            lst.Add(dr);
                        }
                    }
                    else
                    {
                        // Rows whose object type is missing from the metadata are also removed.
                        lst.Add(dr);
                    }
                }
                // Removal happens after the scan, because deleting rows from MODES_Objects while
                // enumerating it would break the enumeration.
                foreach (Modes.DataAccess.EquipmentsDataSet.MODES_ObjectsRow dr in lst)
                {
                    equipmentDataset.MODES_Objects.RemoveMODES_ObjectsRow(dr);
                }
            }
        }
        /// <summary>
        /// Builds the whole object tree of an area for one day, optionally filled with that day's
        /// stored values.
        /// </summary>
        public System.Collections.Generic.IList<IGenObject> GetObjectTreeForDay(
            System.DateTime dt, int idArea, bool fillWithData = true, int treeKind = 0)
        {
            if (dt.Kind != System.DateTimeKind.Utc)
            {
                throw new System.ArgumentOutOfRangeException("dt", "параметр dt должен быть в формате UTC");
            }
            // Metadata, equipment and layers are each fetched for the given area and day, and the
            // equipment is filtered by tree kind before the merge.
            Modes.DataAccess.ModesStorageDataSet destinationDataSet = new Modes.DataAccess.ModesStorageDataSet();
            Modes.DataAccess.OptionsDataSet ovDs = _managerOptions.GetLayersByArea(idArea);
            Modes.DataAccess.MetadataDataSet metadataDataSet = _metadataManager.GetMetadataByDay(dt, idArea);
            Modes.DataAccess.EquipmentsDataSet equipmentDataSet = _equipmentManager.GetEquipmentsByDay(dt, idArea);
            GenObjectTypeCollection objTypes = GetObjectTypes(metadataDataSet);
            FilterEquipmentDataset(equipmentDataSet, treeKind, objTypes);
            // Constraints are turned off before merging, so rows that refer to data outside the
            // merged sets do not fail the merge.
            destinationDataSet.EnforceConstraints = false;
            // With MissingSchemaAction.Error, the destination schema must already hold every table
            // and column of the metadata and equipment sets. The options set uses Ignore, so its
            // extra tables are dropped.
            destinationDataSet.Merge(
                metadataDataSet, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(
                equipmentDataSet, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(ovDs, false, System.Data.MissingSchemaAction.Ignore);
            if (fillWithData)
            {
                // Values are fetched by date only, not by area.
                Modes.DataAccess.DataDataSet dvDs = _dataManager.GetActualDataForDay(dt);
                destinationDataSet.Merge(dvDs);
            }

            // InitializeAll runs before conversion so the extended storage is ready for
            // ConvertFromDataSetToGenObjects.
            ModesStorageExtended mds = new ModesStorageExtended(destinationDataSet);
            mds.InitializeAll();
            return ConvertFromDataSetToGenObjects(mds, objTypes, dt, fillWithData);
        }
        /// <summary>
        /// Same assembly as GetObjectTreeForDay, but with only the equipment for idInner and no
        /// values. It returns null when the result is empty, for example when the tree-kind filter
        /// removed the object.
        /// </summary>
        public IGenObject GetGenObjectForDay(int idInner, System.DateTime dt, int idArea, int treeKind = 0)
        {
            if (dt.Kind != System.DateTimeKind.Utc)
            {
                throw new System.ArgumentOutOfRangeException("dt", "параметр dt должен быть в формате UTC");
            }
            Modes.DataAccess.ModesStorageDataSet destinationDataSet = new Modes.DataAccess.ModesStorageDataSet();
            Modes.DataAccess.OptionsDataSet ovDs = _managerOptions.GetLayersByArea(idArea);
            Modes.DataAccess.MetadataDataSet metadataDataSet = _metadataManager.GetMetadataByDay(dt, idArea);
            Modes.DataAccess.EquipmentsDataSet equipmentDataSet = _equipmentManager.GetEquipmentByDay(dt, idInner, idArea);
            GenObjectTypeCollection objTypes = GetObjectTypes(metadataDataSet);
            FilterEquipmentDataset(equipmentDataSet, treeKind, objTypes);
            destinationDataSet.EnforceConstraints = false;
            destinationDataSet.Merge(
                metadataDataSet, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(
                equipmentDataSet, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(ovDs, false, System.Data.MissingSchemaAction.Ignore);
            ModesStorageExtended mds = new ModesStorageExtended(destinationDataSet);
            mds.InitializeAll();
            System.Collections.Generic.IList<IGenObject> res =
                ConvertFromDataSetToGenObjects(mds, objTypes, dt, false);
            return System.Linq.Enumerable.FirstOrDefault(res);
        }
        /// <summary>
        /// Returns the changed value rows for objList on the layer whose localOffSet equals
        /// layerOffset. It returns null when objList is empty or when nothing changed.
        /// </summary>
        public Modes.DataAccess.DataDataSet Save(
            System.Collections.Generic.IEnumerable<IGenObject> objList,
            int layerOffset, System.DateTime date, ValueSource modesSource, int idUser)
        {
            // The cutoff is the start of the current local day, converted back to system time. Any
            // date before it is refused, so only today and later can be saved.
            System.DateTime minDateTime = Modes.TimeConverter.LocalHqToSystemEx(
                Modes.TimeConverter.SystemToLocalHqEx(System.DateTime.UtcNow).Date);
            if (date.Kind != System.DateTimeKind.Utc)
            {
                throw new System.ArgumentException("Date cannot be in local time");
            }
            if (date < minDateTime)
            {
                throw new Modes.ModesCommonExeption("Редактирование данных задним числом не возможно.");
            }
            // Every object must have been loaded through RefreshObjects first; one unloaded object
            // rejects the whole list.
            foreach (IGenObject obj in objList)
            {
                if (!obj.DataLoaded)
                {
                    throw new Modes.ModesCommonExeption("Значения не загружены");
                }
            }
            if (objList != null && System.Linq.Enumerable.Count(objList) > 0)
            {
                // The first object's area selects the layers and metadata for all objects in the
                // list.
                int idArea = System.Linq.Enumerable.ElementAt(objList, 0).TimeSlice.IdArea;
                Modes.DataAccess.OptionsDataSet optionsDataset = _managerOptions.GetLayersByArea(idArea);
                Modes.DataAccess.MetadataDataSet metadataDataSet = _metadataManager.GetMetadataByDay(date, idArea);
                // Single throws if no layer, or more than one layer, has this local offset.
                Modes.DataAccess.OptionsDataSet.MODES_LayersRow layerRow = System.Linq.Enumerable.Single(
                            optionsDataset.MODES_Layers,
                            n => n.localOffSet == layerOffset);
                System.Collections.Generic.List<int> ids = System.Linq.Enumerable.ToList(
                            System.Linq.Enumerable.Select(objList, n => n.IdInner));
                // The currently stored values for these objects and date serve as the baseline.
                // GetChanges below then reports only the rows the fill step added or altered.
                Modes.DataAccess.DataDataSet dataValues =
                    _dataManager.GetActualDataForObjects(ids, date, 0, 0, null);
                Modes.DataAccess.ModesStorageDataSet mds = GetVarValDatasetForSavingGenObjects(
                            objList,
                            layerRow.id, layerRow.localOffSet, date, modesSource, metadataDataSet,
                            dataValues, optionsDataset, idUser);

                Modes.DataAccess.DataDataSet changes = new Modes.DataAccess.DataDataSet();
                // GetChanges returns null when no row was added, modified or deleted.
                System.Data.DataTable dt = mds.MODES_VarVal.GetChanges();
                if (dt != null)
                {
                    changes.Merge(dt, true, System.Data.MissingSchemaAction.Error);
                    return changes;
                }
            }
            return null;
        }
        /// <summary>
        /// Public entry point; back-dated edits are never allowed through it.
        /// </summary>
        public Modes.DataAccess.DataDataSet SaveV2(
        System.Collections.Generic.IEnumerable<IGenObject> objList,
        int layerOffset, System.DateTime dt, ValueSource modesSource, int idUser)
        {
            return SaveV2(objList, layerOffset, dt, modesSource, idUser, false);
        }
        /// <summary>
        /// Same contract as Save, with stricter date rules: dt must be UTC and also the exact start
        /// of a local day. When BackEditPermission is true, past days are allowed. It returns an
        /// empty DataDataSet, not null, when nothing changed.
        /// </summary>
        internal Modes.DataAccess.DataDataSet SaveV2(
            System.Collections.Generic.IEnumerable<IGenObject> objList,
            int layerOffset, System.DateTime dt, ValueSource modesSource, int idUser, bool BackEditPermission)
        {
            if (dt.Kind != System.DateTimeKind.Utc)
            {
                throw new System.ArgumentException("Date cannot be in local time");
            }
            // For example, a dt whose local time is 00:00 passes, while one whose local time is
            // 00:30 is rejected.
            System.DateTime localDt = Modes.TimeConverter.SystemToLocalHqEx(dt);
            if (localDt != localDt.Date)
            {
                throw new System.ArgumentOutOfRangeException("dt", "Параметр должен указывать на начало суток");
            }
            System.DateTime minDateTime = Modes.TimeConverter.LocalHqToSystemEx(
                Modes.TimeConverter.SystemToLocalHqEx(System.DateTime.UtcNow).Date);
            if (!BackEditPermission && dt < minDateTime)
            {
                throw new Modes.ModesCommonExeption("Редактирование данных задним числом не возможно.");
            }
            int cnt = System.Linq.Enumerable.Count(objList);
            System.Collections.Generic.List<IGenObject> genObjs = new System.Collections.Generic.List<IGenObject>();
            System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>(cnt);
            System.Collections.Generic.Dictionary<
                int, int> dict1 = new System.Collections.Generic.Dictionary<int, int>(cnt);
            System.Collections.Generic.Dictionary<
                int, IGenObject> dict2 = new System.Collections.Generic.Dictionary<int, IGenObject>(cnt);
            // Each object is checked and cloned. The clones carry the stored state, and dict2 maps
            // each id back to the caller's edited object. A duplicate IdInner in objList throws
            // ArgumentException on the dictionary Add.
            foreach (IGenObject genObj in objList)
            {
                if (!genObj.DataLoaded)
                {
                    throw new Modes.ModesCommonExeption("Значения не загружены");
                }
                IGenObject genObjClone = ((GenObject)genObj).Clone();
                genObjs.Add(genObjClone);
                ids.Add(genObj.IdInner);
                dict1.Add(genObj.IdInner, genObj.IdInner);
                dict2.Add(genObj.IdInner, genObj);
            }
            Modes.DataAccess.DataDataSet dataValues = new Modes.DataAccess.DataDataSet();
            if (objList != null && System.Linq.Enumerable.Count(objList) > 0)
            {
                int idArea = System.Linq.Enumerable.ElementAt(objList, 0).TimeSlice.IdArea;
                // Stored values are fetched and merged with the layers into a storage set. The
                // clones are then refreshed from it, so they hold the database state rather than
                // the caller's edits.
                Modes.DataAccess.DataDataSet dvSet =
                    _dataManager.GetActualDataForObjects(ids, dt, 0, 0, null);
                Modes.DataAccess.OptionsDataSet ovDataSet = _managerOptions.GetLayersByArea(idArea);
                Modes.DataAccess.OptionsDataSet.MODES_LayersRow Row = System.Linq.Enumerable.Single(
                    ovDataSet.MODES_Layers,
                    n => n.localOffSet == layerOffset);
                // The task of the target layer is applied to every clone through
                // SetParametersToTask.
                int idtask = Row.idTask;
                Modes.DataAccess.ModesStorageDataSet mds = new Modes.DataAccess.ModesStorageDataSet();
                mds.Merge(dvSet, false, System.Data.MissingSchemaAction.Error);
                mds.Merge(ovDataSet, false, System.Data.MissingSchemaAction.Ignore);
                ModesStorageExtended mse = new ModesStorageExtended(mds);
                mse.InitializeAll();
                this.RefreshObjects(genObjs, mds.MODES_VarVal, idArea);
                foreach (IGenObject obj in genObjs)
                {
                    // Each clone is reset to the target layer and source before comparison.
                    obj.ResetValuesToLayer(layerOffset, modesSource);
                }
                SetParametersToTask(idtask, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<GenObject>(genObjs)));
                foreach (GenObject genObjClone in genObjs)
                {
                    IGenObject topLevelObj;
                    // ProcessObject receives the caller's object and its refreshed clone, and
                    // writes the differences into mse as Client-sourced values on the target
                    // layer.
                    if (dict2.TryGetValue(genObjClone.IdInner, out topLevelObj))
                    {
                        this.ProcessObject(
                            topLevelObj, genObjClone, Row.id,
                            Row.id, true, mse, dt, idUser,
                            ValueSource.Client, false, false);
                    }
                }
                
                // Only rows changed by ProcessObject are returned; if there are none, dataValues
                // stays empty.
                System.Data.DataTable dt2 = mse.ModesStorage.MODES_VarVal.GetChanges();
                if (dt2 != null)
                {
                    dataValues.Merge(dt2);
                }
            }
            return dataValues;
        }
        /// <summary>
        /// Builds a storage set from metadata, current values and layers, writes every object's
        /// values into it through FillDataValues, and then calls DeleteRepetitionValues. Every
        /// object must be a GenObject, or the foreach cast throws InvalidCastException.
        /// </summary>
        internal Modes.DataAccess.ModesStorageDataSet GetVarValDatasetForSavingGenObjects(
            System.Collections.Generic.IEnumerable<IGenObject> objList,
            int idLayer,
            int layerOffset,
            System.DateTime date, 
            ValueSource modesSource,
            Modes.DataAccess.MetadataDataSet metadataDataSet,
            Modes.DataAccess.DataDataSet dataValues,
            Modes.DataAccess.OptionsDataSet optionsDataset, int idUser)
        {
            Modes.DataAccess.ModesStorageDataSet destinationDataSet = new Modes.DataAccess.ModesStorageDataSet();
            // Merge order matters: current values are present before FillDataValues runs, so the
            // caller's GetChanges sees only the new or altered rows.
            destinationDataSet.Merge(
                metadataDataSet, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(
                dataValues, false,
                System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(optionsDataset, false, System.Data.MissingSchemaAction.Ignore);
            ModesStorageExtended mds = new ModesStorageExtended(destinationDataSet);
            mds.InitializeAll();
            foreach (GenObject obj in objList)
            {
                this.FillDataValues(
                    obj, mds, date, idLayer, layerOffset, modesSource, idUser);
            }
            DeleteRepetitionValues(objList, idLayer, layerOffset, date, modesSource, mds);
            return destinationDataSet;
        }
        /// <summary>
        /// Builds an unsaved MaketListDataSet with one maket row, the value rows produced for the
        /// included objects, and one object row per included object. dt must be UTC and the start
        /// of a local day, and rootObjects must not be null.
        /// </summary>
        public Modes.DataAccess.MaketListDataSet CreateMaket(
            int idLayer, int idArea, System.DateTime dt, string sender, string idInnerControlCenter,
            string comment, System.Collections.Generic.IEnumerable<IGenObject> rootObjects,
            System.Nullable<bool> isCheckPassed,
            System.Nullable<bool> isSignatureValid, int idUser,
            ValueSource valueSource = ValueSource.Client,
            System.Nullable<bool> afterGateClosed = false)
        {
            if (dt.Kind != System.DateTimeKind.Utc)
            {
                throw new System.ArgumentOutOfRangeException("dt", "параметр должен быть в формате UTC");
            }
            System.DateTime tempDt = Modes.TimeConverter.SystemToLocalHqEx(dt);
            System.DateTime tempDt2 = tempDt.Date;
            if (tempDt2 != tempDt)
            {
                throw new System.ArgumentOutOfRangeException("dt", "Параметр dt должен указывать на начало суток");
            }
            if (rootObjects == null)
            {
                throw new System.ArgumentNullException("rootObjects");
            }
            Modes.DataAccess.MetadataDataSet metadataDataSet = _metadataManager.GetMetadataByDay(dt, idArea);
            Modes.DataAccess.OptionsDataSet optionsDataset = _managerOptions.GetLayersByArea(idArea);
            // The layer is chosen by id here, unlike Save, which selects it by local offset.
            // Single throws if the id is absent.
            Modes.DataAccess.OptionsDataSet.MODES_LayersRow layerRow = System.Linq.Enumerable.Single(
                        optionsDataset.MODES_Layers, n => n.id == idLayer);
            // список объектов автоматизации
            System.Collections.Generic.List<IGenObject> flat = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.SelectMany(
                        rootObjects, n => GenObjectsExtentions.GetFlatList(n)),
                    k => k.IncludeInMaket == true || k.IncludeInMaket == null));
            // Maps the included ids to themselves for membership tests. A repeated IdInner in the
            // flattened list throws ArgumentException.
            System.Collections.Generic.Dictionary<
                int, int> objInners = System.Linq.Enumerable.ToDictionary(
                System.Linq.Enumerable.Select(
                    flat, n => n.IdInner), n => n, n => n);
            int stationCount = 0;
            foreach (IGenObject gobj in flat)
            {
                // Counts objects whose type name is exactly "station".
                if (gobj.GenObjType.Name == "station")
                {
                    stationCount++;
                }
            }
            System.Guid mrid = System.Guid.NewGuid();
            Modes.DataAccess.MaketListDataSet mlDs = new Modes.DataAccess.MaketListDataSet();
            Modes.DataAccess.MaketListDataSet.MODES_MaketsRow mlRow =
                mlDs.MODES_Makets.NewMODES_MaketsRow();
            mlRow.mrid = mrid;
            // Client makets record a creation time; makets from any other source record a receive
            // time instead.
            if (valueSource == ValueSource.Client)
            {
                mlRow.dtCreated = System.DateTime.UtcNow;
            }
            else
            {
                mlRow.dtReceived = System.DateTime.UtcNow;
            }
            mlRow.dtTarget = dt;
            // The maket starts in the Creating state and takes its task from the chosen layer.
            mlRow.state = (int)MaketState.Creating;
            mlRow.idTask = layerRow.idTask;
            mlRow.sender = sender;
            // innerCC is assigned only when an id is given; the nullable flags below are likewise
            // set only when they have a value, so the other columns keep their defaults.
            if (idInnerControlCenter != null) mlRow.innerCC = idInnerControlCenter;
            mlRow.comment = comment;
            mlRow.stationCount = stationCount;
            mlRow.idLayer = idLayer;
            mlRow.idArea = idArea;
            if (afterGateClosed.HasValue)
            {
                mlRow.afterGateClosed = afterGateClosed.Value;
            }
            if (isSignatureValid.HasValue)
            {
                mlRow.sigValid = isSignatureValid.Value;
            }
            if (isCheckPassed.HasValue)
            {
                mlRow.checkPassed = isCheckPassed.Value;
            }
            // isStationMaket is true for every source except Client, while isStation below is true
            // only for Modes. The two differ when valueSource is some third source.
            if (valueSource == ValueSource.Client)
            {
                mlRow.isStationMaket = false;
            }
            else
            {
                mlRow.isStationMaket = true;
            }
            mlDs.MODES_Makets.AddMODES_MaketsRow(mlRow);
            Modes.DataAccess.ModesStorageDataSet destinationDataSet = new Modes.DataAccess.ModesStorageDataSet();
            Modes.DataAccess.DataDataSet dataValues = new Modes.DataAccess.DataDataSet();
            destinationDataSet.Merge(dataValues, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(optionsDataset, false, System.Data.MissingSchemaAction.Ignore);
            ModesStorageExtended mds = new ModesStorageExtended(destinationDataSet);
            mds.InitializeAll();
            Modes.DataAccess.EquipmentsDataSet equipmentDataset = _equipmentManager.GetEquipmentsByDay(dt, idArea);
            // Equipment rows for objects outside the included set are dropped before the source
            // tree is built, so dict1 holds only included objects.
            Modes.DataAccess.EquipmentsDataSet.MODES_ObjectsRow[] toDel = System.Linq.Enumerable.ToArray(
                System.Data.TypedTableBaseExtensions.Where(
                    equipmentDataset.MODES_Objects, n => !objInners.ContainsKey(n.inner)));
            foreach (Modes.DataAccess.EquipmentsDataSet.MODES_ObjectsRow dr in toDel)
            {
                equipmentDataset.MODES_Objects.RemoveMODES_ObjectsRow(dr);
            }
            // The source tree is built from an empty value set, so ProcessObject compares each
            // object against stored structure without stored values. ToDictionary throws if the
            // source tree repeats an IdInner.
            System.Collections.Generic.Dictionary<int, IGenObject>
            dict1 = System.Linq.Enumerable.ToDictionary(
                    System.Linq.Enumerable.SelectMany(
                        GetGenObjTreeForMaketCreation(
                            dt, metadataDataSet, equipmentDataset, dataValues, optionsDataset),
                        n => GenObjectsExtentions.GetFlatList(n)), n => n.IdInner);
            bool isStation;
            if (valueSource == ValueSource.Modes)
            {
                isStation = true;
            }
            else
            {
                isStation = false;
            }
            foreach (IGenObject genObj in flat)
            {
                IGenObject srcGenObj;
                if (dict1.TryGetValue(genObj.IdInner, out srcGenObj))
                {
                    bool HasVal;
                    // For Modes input every object counts as having data. Otherwise the object is
                    // asked whether it holds Modes-sourced data on the layer's offset.
                    // hasStationData turns true on the first object that does and then stays true.
                    if (valueSource == ValueSource.Modes)
                    {
                        HasVal = true;
                    }
                    else
                    {
                        HasVal = genObj.HasData(layerRow.localOffSet, ValueSource.Modes);
                    }
                    if (HasVal && !mlRow.hasStationData)
                    {
                        mlRow.hasStationData = true;
                    }
                    this.ProcessObject(genObj, (GenObject)srcGenObj, layerRow.id,
                                        layerRow.id, isStation, mds, dt, idUser, valueSource,
                                        HasVal, true);
                }
            }
            // Every value row written by ProcessObject is copied into the maket's value table and
            // tagged with the maket's mrid.
            foreach (Modes.DataAccess.ModesStorageDataSet.MODES_VarValRow dr in mds.ModesStorage.MODES_VarVal)
            {
                Modes.DataAccess.MaketListDataSet.MODES_MaketValuesRow dr2 =
                    mlDs.MODES_MaketValues.NewMODES_MaketValuesRow();
                dr2.idObject = dr.idObject;
                dr2.idParam = dr.idParam;
                dr2.idSource = dr.idSource;
                dr2.idLayer = dr.idLayer;
                dr2.value = dr.value;
                dr2.dt = dr.dt;
                dr2.maketMrid = mrid;
                dr2.manual = dr.manual;
                dr2.comment = dr.comment;
                mlDs.MODES_MaketValues.AddMODES_MaketValuesRow(dr2);
            }
            foreach (IGenObject genObj in flat)
            {
                Modes.DataAccess.MaketListDataSet.MODES_MaketObjectsRow moDr =
                     mlDs.MODES_MaketObjects.NewMODES_MaketObjectsRow();
                moDr.maketMrid = mlRow.mrid;
                moDr.idObject = genObj.IdInner;
                // In a station maket each object row points at the maket itself as its child
                // maket; Client makets leave childMaket unset.
                if (mlRow.isStationMaket)
                {
                    moDr.childMaket = mlRow.mrid;
                }
                mlDs.MODES_MaketObjects.AddMODES_MaketObjectsRow(moDr);
            }
            return mlDs;
        }
        /// <summary>
        /// Builds a full, unfiltered object tree from the given datasets. The NotDefined tree kind
        /// makes FilterEquipmentDataset keep every row, though the equipment set has already been
        /// trimmed by the caller.
        /// </summary>
        private System.Collections.Generic.IList<IGenObject> GetGenObjTreeForMaketCreation(
            System.DateTime dt, Modes.DataAccess.MetadataDataSet metadataDataset,
            Modes.DataAccess.EquipmentsDataSet equipmentDataset, Modes.DataAccess.DataDataSet valuesDataset,
            Modes.DataAccess.OptionsDataSet optionsDataSet)
        {
            Modes.DataAccess.ModesStorageDataSet destinationDataSet = new Modes.DataAccess.ModesStorageDataSet();
            GenObjectTypeCollection objTypes = GetObjectTypes(metadataDataset);
            destinationDataSet.EnforceConstraints = false;
            FilterEquipmentDataset(equipmentDataset, (int)ModesTreeKind.NotDefined, objTypes);
            destinationDataSet.Merge(
                metadataDataset, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(
                equipmentDataset, false, System.Data.MissingSchemaAction.Error);
            destinationDataSet.Merge(optionsDataSet, false, System.Data.MissingSchemaAction.Ignore);
            // Values are merged last, after constraints were disabled, and the conversion is asked
            // to fill objects with data.
            destinationDataSet.Merge(valuesDataset);
            ModesStorageExtended mds = new ModesStorageExtended(destinationDataSet);
            mds.InitializeAll();
            return ConvertFromDataSetToGenObjects(mds, objTypes, dt, true);
        }
    }
}
