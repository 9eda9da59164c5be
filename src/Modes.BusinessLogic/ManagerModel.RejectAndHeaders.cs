/*
 * Rejects accepted makets, recomputes the state of makets that depend on newly accepted objects,
 * and builds lists and a per-day tree of equipment headers from equipment data. Maket state is an
 * int that packs a posted part and a proceed part: each state change keeps the posted part and
 * replaces the proceed part through ManagerMaketList. Both reject methods mark the maket's accept
 * rows deleted, then delete the matching values in one transaction before saving values and then
 * makets. The header methods read MODES_Objects versions, filter them by their live interval, and
 * build HeaderEquipments entries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

using Modes.Common;
using Modes.DataAccess;

namespace Modes.BusinessLogic
{
    public partial class ManagerModel : IManagerModel
    {
        /// <summary>
        /// Finds the makets accepted for dt and idLayer that the objects being accepted make
        /// dependent, and shrinks their accepted object sets. It returns the mrid of every maket
        /// found, and merges the resulting row changes into maketDataSet.
        /// </summary>
        private Guid[] RefreshDependantMakets(IEnumerable<IGenObject> flatObjList2Accept, MaketListDataSet maketDataSet, DateTime dt, int idLayer)
        {
            // Only objects whose type is infrangible contribute, each with every inner id of its
            // flat list; other objects add nothing to ids.
            var ids = (from n in flatObjList2Accept where n.GenObjType.IsInfrangible from nn in n.GetFlatList() select nn.IdInner).ToList();

            // In Building mode makets are looked up by object ids; otherwise they are looked up by
            // the sender taken from the first maket row, so maketDataSet must have at least one
            // row.
            MaketListDataSet depMakets;
            if (this._modelType == ModelType.Building)
            {
                // Выбрать  макеты на указанную дату в указанном слое нужно - для последующего удаления из этого множества
                // объектов, которые добавляет в макет пользователь.
                depMakets = this._maketListManager.GetAcceptMaketByObjects(ids, dt, idLayer);
            }
            else
            {
                // Выбрать  макеты на указанную дату в указанном слое нужно - для последующего удаления из этого множества
                // объектов, которые добавляет в макет пользователь.
                depMakets = this._maketListManager.GetAcceptMaketBySender(maketDataSet.MODES_Makets[0].innerCC, dt, idLayer);
            }

            // Captured before any accept row is deleted, so this holds every maket found,
            // including ones that keep some objects.
            var retUid = (from m in depMakets.MODES_Makets select m.mrid).ToArray();

            // ToDictionary throws if two objects share an IdInner.
            var flatObjDict = flatObjList2Accept.ToDictionary(n => n.IdInner);
            // Удалить из этого множества объекты, которые добавляет в макет пользователь.
            foreach (var d in depMakets.MODES_MaketsAccept)
            {
                // Building mode drops only the accept rows for objects now being accepted; any
                // other mode drops every accept row of every dependent maket.
                if (this._modelType == ModelType.Building)
                {
                    if (flatObjDict.ContainsKey(d.idObject))
                    {
                        d.Delete();
                    }
                }
                else
                {
                    d.Delete();
                }
            }

            // В таблице MaketsAccept множество объектов сокращено.
            // Привести к нему содержимое таблицы Makets.    
            foreach (var m in depMakets.MODES_Makets)
            {
                // The Original version is read because a row already marked deleted has no current
                // version to read mridMaket from.
                var maketRows = (from row in depMakets.MODES_MaketsAccept where (Guid)row["mridMaket", DataRowVersion.Original] == m.mrid select row).ToList();
                // Number of this maket's accept rows marked deleted above, compared with its total
                // to pick the new proceed state.
                var c = (from row in maketRows where row.RowState == DataRowState.Deleted select row).Count();
                var commonCount = maketRows.Count;
                var prevState = ManagerMaketList.ConvertMaketStateToStatePosted(m.state);
                // Example: 3 rows, 3 deleted gives PrSuperseded; 3 rows, 1 deleted gives
                // PartiallyAccepted. A maket with no accept rows counts 0 of 0 and becomes
                // PrSuperseded; 0 of 3 deleted still becomes PartiallyAccepted.
                if (commonCount == c)
                {
                    m.state = ManagerMaketList.ConvertMaketStateToInt(prevState, StateProceed.PrSuperseded);
                }
                else
                {
                    m.state = ManagerMaketList.ConvertMaketStateToInt(prevState, StateProceed.PartiallyAccepted);
                }
            }

            // Внести изменения в таблицы MaketsAccept и Makets текущего экземпляра макетного  DataSet
            var depMaketsChildChanges = depMakets.GetChanges();
            // GetChanges returns null when nothing changed, for example when no dependent makets
            // were found.
            if (depMaketsChildChanges != null)
            {
                // preserveChanges is true, so rows in maketDataSet keep their own pending edits.
                // MissingSchemaAction.Error makes the merge throw if a table carries columns that
                // maketDataSet lacks.
                maketDataSet.Merge(depMaketsChildChanges.Tables["MODES_MaketsAccept"], true, MissingSchemaAction.Error);
                maketDataSet.Merge(depMaketsChildChanges.Tables["MODES_Makets"], true, MissingSchemaAction.Error);
            }

            // The caller gets all dependent maket ids, whether they ended superseded or partially
            // accepted.
            return retUid;
        }

        /// <summary>
        /// Joins ids with ", " using invariant formatting; for example 3, 17, 42 gives "3, 17, 42",
        /// and an empty list gives an empty string.
        /// </summary>
        private static string IdsToString(IList<int> ids)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < ids.Count; i++)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}", ids[i]);
                if (i < ids.Count - 1)
                {
                    sb.Append(", ");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rejects the first maket row of maketDataSet and removes its values for the objects the
        /// caller lists, not for the objects in its accept rows. Only an Accepted or
        /// PartiallyAccepted maket can be rejected; any other state throws ModesCommonExeption and
        /// changes nothing.
        /// </summary>
        public void RejectMaket53101(MaketListDataSet maketDataSet, IList<int> objInnersToDeleteLst, int idUser)
        {
            var maketRow = maketDataSet.MODES_Makets[0];
            var lastAcceptedlayer = maketRow.idLayerAccepted;
            var proceed = ManagerMaketList.ConvertMaketStateToStateProceed(maketRow.state);
            if ((proceed == StateProceed.Accepted) || (proceed == StateProceed.PartiallyAccepted))
            {
                var postState = ManagerMaketList.ConvertMaketStateToStatePosted(maketRow.state);
                // The posted part of the state is kept and only the proceed part becomes Rejected.
                maketRow.state = ManagerMaketList.ConvertMaketStateToInt(postState, StateProceed.Rejected);

                // Keeps the same ticks and only marks the Kind as UTC; no time zone conversion
                // happens.
                var dtHere = new DateTime(maketRow.dtTarget.Ticks, DateTimeKind.Utc);
                // Отклонить состояние объекта, соответствующее макету
                foreach (var row in maketDataSet.MODES_MaketsAccept)
                {
                    // Accept rows are only marked deleted here; UpdateMakets inside the
                    // transaction below writes that deletion.
                    row.Delete();
                }

                using (var connection = this._db.CreateConnection())
                {
                    connection.Open();

                    // Values and maket rows are saved in this one transaction, and Commit is
                    // reached only if both updates succeed.
                    var dbTran = connection.BeginTransaction(IsolationLevel.ReadCommitted);

                    var dbValues = this._dataManager.GetActualDataForObjects(objInnersToDeleteLst, dtHere, 0, 0, dbTran);
                    // A station maket removes only Station layer values; any other maket always
                    // removes Operational values, and also Station values when it has station
                    // data.
                    if (maketRow.isStationMaket)
                    {
                        dbValues.MODES_VarVal.DeleteData(objInnersToDeleteLst, lastAcceptedlayer, (int) Layers.Station);
                    }
                    else
                    {
                        if (maketRow.hasStationData)
                        {
                            dbValues.MODES_VarVal.DeleteData(objInnersToDeleteLst, lastAcceptedlayer, (int) Layers.Station);
                        }
                        dbValues.MODES_VarVal.DeleteData(objInnersToDeleteLst, lastAcceptedlayer, (int) Layers.Operational);
                    }

                    // Values are saved before the maket rows, both on the same connection and
                    // transaction.
                    this._dataManager.Update(dbValues, idUser, false, connection, dbTran);
                    this._maketListManager.UpdateMakets(maketDataSet, connection, dbTran);

                    dbTran.Commit();
                }
            }
            else
            {
                // Макет не акцептован
                throw new ModesCommonExeption("Макет не акцептован");
            }
        }

        // отклонить (удалить) макет из maketlist
        public void RejectMaket53500(Guid maketUid, int idUser)
        {
            // установить состояние макета Predeleted

            var mds = this._maketListManager.GetMakets(new[] {maketUid}, true);

            // Indexing row 0 throws when no maket exists for maketUid.
            var maketRow = mds.MODES_Makets[0];
            var lastAcceptedlayer = maketRow.idLayerAccepted;
            var proceed = ManagerMaketList.ConvertMaketStateToStateProceed(maketRow.state);
            // Same flow as RejectMaket53101, except that the objects whose values are deleted come
            // from the maket's own accept rows.
            if ((proceed == StateProceed.Accepted) || (proceed == StateProceed.PartiallyAccepted))
            {
                var postState = ManagerMaketList.ConvertMaketStateToStatePosted(maketRow.state);
                maketRow.state = ManagerMaketList.ConvertMaketStateToInt(postState, StateProceed.Rejected);

                var objToDelList = new List<int>();
                // Отклонить состояние объекта, соответствующее макету
                foreach (var row in mds.MODES_MaketsAccept)
                {
                    // idObject is read before Delete, because a deleted row's current values can
                    // no longer be read.
                    objToDelList.Add(row.idObject);
                    row.Delete();
                }

                var dtHere = new DateTime(maketRow.dtTarget.Ticks, DateTimeKind.Utc);
                using (var connection = this._db.CreateConnection())
                {
                    connection.Open();

                    var dbTran = connection.BeginTransaction(IsolationLevel.ReadCommitted);
                    var dbValues = this._dataManager.GetActualDataForObjects(objToDelList, dtHere, 0, 0, dbTran);
                    if (maketRow.isStationMaket)
                    {
                        dbValues.MODES_VarVal.DeleteData(objToDelList, lastAcceptedlayer, (int) Layers.Station);
                    }
                    else
                    {
                        if (maketRow.hasStationData)
                        {
                            dbValues.MODES_VarVal.DeleteData(objToDelList, lastAcceptedlayer, (int) Layers.Station);
                        }
                        dbValues.MODES_VarVal.DeleteData(objToDelList, lastAcceptedlayer, (int) Layers.Operational);
                    }
                    this._dataManager.Update(dbValues, idUser, false, connection, dbTran);
                    this._maketListManager.UpdateMakets(mds, connection, dbTran);

                    dbTran.Commit();
                }
            }
            else
            {
                throw new ModesCommonExeption("Макет не акцептован");
            }
        }

        /// <summary>
        /// Sets all varparam values of the found object to nulls, keeping their manual-edit flags.
        /// </summary>
        /// <param name="foundObj"></param>
        private void SetNullValues(IGenObject foundObj)
        {
            foreach (var vp in foundObj.VarParams)
            {
                for (var i = 0; i < vp.PointCount; i++)
                {
                    // The flag is read first and passed back, so clearing the value leaves each
                    // point's manual-edit mark as it was.
                    var manualyEdited = vp.IsManualyEdited(i);
                    vp.SetValue(i, null, manualyEdited);
                }
            }
        }

        /// <summary>
        /// Returns the offset and task of the layer just below idLayer in localOffSet order.
        /// Example: offsets 30, 20, 10 with idLayer at 20 give 10 and that layer's idTask; idLayer
        /// at 10, or an unknown idLayer, gives nulls for both.
        /// </summary>
        private void GetPrevLayerOffset(ModesStorageDataSet storageDsForDbObjects, int idLayer, out int? prevLayerOffset, out int? idTask)
        {
            var lst =
            (
                from n in storageDsForDbObjects.MODES_Layers orderby n.localOffSet descending select n
            ).ToList();

            // SingleOrDefault throws if two layers share the id.
            var modesLayersRow = (from n in lst where n.id == idLayer select n).SingleOrDefault();
            if (modesLayersRow == null)
            {
                prevLayerOffset = null;
                idTask = null;
                return;
            }

            var i = lst.IndexOf(modesLayersRow);
            // смотрим на предыдыдущий слой
            i++;
            if (i < lst.Count)
            {
                prevLayerOffset = lst[i].localOffSet;
                idTask = lst[i].idTask;
            }
            else
            {
                prevLayerOffset = null;
                idTask = null;
            }
        }

        /// <summary>
        /// Returns one header per inner for object types 0 and 1, chosen by live interval. When
        /// several versions of an inner qualify, the one with the latest dtLive1 is kept.
        /// </summary>
        public IList<HeaderEquipments> GetHederEquipments(int? idArea, DateTime? dtTarget = null, DateTime? dtStart = null, DateTime? dtEnd = null)
        {
            EquipmentsDataSet source = idArea != null ? this._equipmentManager.GetEquipmentsByArea(idArea.Value) : this._equipmentManager.GetEquipments();
            var list =
            (
                from n in source.MODES_Objects
                where (n.idObjectType == 0) || (n.idObjectType == 1)
                select n).ToList();

            var a = new Dictionary<int, EquipmentsDataSet.MODES_ObjectsRow>();
            // With dtStart, a version qualifies if it overlaps the window from dtStart to dtEnd,
            // so it starts before dtEnd (or dtEnd is absent) and has no end or ends after dtStart.
            if (dtStart.HasValue)
            {
                foreach (var p in list)
                {
                    if ((!dtEnd.HasValue || (p.dtLive1 < dtEnd.Value)) && (p.IsdtLive2Null() || (p.dtLive2 > dtStart.Value)))
                    {
                        // Example: versions of inner 7 starting at times 2 and 5 both qualify; the
                        // one starting at 5 is kept, whatever their order in the list.
                        if (!a.ContainsKey(p.inner))
                        {
                            a.Add(p.inner, p);
                        }
                        else if (p.dtLive1 > a[p.inner].dtLive1)
                        {
                            a[p.inner] = p;
                        }
                    }
                }
            }
            else
            {
                foreach (var p in list)
                {
                    // Without dtStart, a version qualifies if it is alive at dtTarget, starting on
                    // or before it and ending after it; with no dtTarget every version qualifies
                    // and the latest-starting one wins.
                    if (!dtTarget.HasValue || ((p.dtLive1 <= dtTarget) && (p.IsdtLive2Null() || (p.dtLive2 > dtTarget))))
                    {
                        if (!a.ContainsKey(p.inner))
                        {
                            a.Add(p.inner, p);
                        }
                        else if (p.dtLive1 > a[p.inner].dtLive1)
                        {
                            a[p.inner] = p;
                        }
                    }
                }
            }

            // The seventh constructor argument is true only for type 1. Nullable columns map to
            // null. No sorting is applied to the result.
            var list3 =
            (
                from n in a
                select new HeaderEquipments(
                    n.Value.id,
                    n.Value.order,
                    n.Value.inner,
                    n.Value.name,
                    n.Value.idObjectType,
                    n.Value.description,
                    n.Value.idObjectType == 1,
                    n.Value.IshigherNull() ? (int?) null : n.Value.higher,
                    n.Value.IsidAreaNull() ? (int?) null : n.Value.idArea,
                    n.Value.dtLive1,
                    n.Value.IsdtLive2Null() ? (DateTime?) null : n.Value.dtLive2
                )).ToList();
            return list3;
        }

        /// <summary>
        /// Unlike the overload above, versions are not merged by inner, so each qualifying version
        /// yields its own header. idType narrows the result further, but only types 0 and 1 can
        /// pass.
        /// </summary>
        public IList<HeaderEquipments> GetHederEquipments(int? idArea, int? idType = null, DateTime? dtStart = null, DateTime? dtEnd = null)
        {
            EquipmentsDataSet source = idArea != null ? this._equipmentManager.GetEquipmentsByArea(idArea.Value) : this._equipmentManager.GetEquipments();
            var list =
            (
                from n in source.MODES_Objects
                where ((n.idObjectType == 0) || (n.idObjectType == 1)) && ((idType == null) || ((n.idObjectType == idType)))
                select n).ToList();
                var list2 = new List<HeaderEquipments>();
            // The window test matches the other overload; without dtStart only dtEnd is checked,
            // so dtLive2 is ignored, and a null dtEnd keeps every version.
            if (dtStart.HasValue)
            {
                foreach (var p in list)
                {
                    if ((!dtEnd.HasValue || (p.dtLive1 < dtEnd.Value)) && (p.IsdtLive2Null() || (p.dtLive2 > dtStart.Value)))
                    {
                        list2.Add(new HeaderEquipments(p.id, p.order, p.inner, p.name, p.idObjectType, p.description, p.idObjectType == 1, p.IshigherNull() ? (int?) null : p.higher, p.IsidAreaNull() ? (int?) null : p.idArea, p.dtLive1, p.IsdtLive2Null() ? (DateTime?) null : p.dtLive2));
                    }
                }
            }
            else
            {
                foreach (var p in list)
                {
                    if (!dtEnd.HasValue || (p.dtLive1 < dtEnd.Value))
                    {
                        list2.Add(new HeaderEquipments(p.id, p.order, p.inner, p.name, p.idObjectType, p.description, p.idObjectType == 1, p.IshigherNull() ? (int?) null : p.higher, p.IsidAreaNull() ? (int?) null : p.idArea, p.dtLive1, p.IsdtLive2Null() ? (DateTime?) null : p.dtLive2));
                    }
                }
            }

            return list2;
        }

        /// <summary>
        /// Builds the object tree alive at dtStart, sorted at every level. It also returns, through
        /// dtFrom and dtTo, the latest DtFrom and earliest non-null DtTo among the loaded entries.
        /// With no entries, dtFrom is DateTime.MinValue and dtTo is null.
        /// </summary>
        public IList<HeaderEquipments> GetObjectsTreeForDay(DateTime dtStart, int? idArea, out DateTime dtFrom, out DateTime? dtTo, int treeKind)
        {
            EquipmentsDataSet objects;
            if (idArea != null)
            {
                objects = this._equipmentManager.GetEquipmentsByDay(dtStart, idArea.Value);
            }
            else
            {
                // Without idArea, the sets for areas 1 and 0 are loaded and merged into one.
                objects = this._equipmentManager.GetEquipmentsByDay(dtStart, 1);
                objects.Merge(this._equipmentManager.GetEquipmentsByDay(dtStart, 0));
            }

            var metadataByDay = this._metadataManager.GetMetadataByDay(dtStart, 0);

            var objTypes = metadataByDay.MODES_ObjectTypes.ToDictionary(n => n.id);
            var dictEquipment = new Dictionary<int, HeaderEquipments>();

            foreach (var p in objects.MODES_Objects)
            {
                if ((p.dtLive1 <= dtStart) && (p.IsdtLive2Null() || (p.dtLive2 > dtStart)))
                {
                    MetadataDataSet.MODES_ObjectTypesRow objType = null;
                    if (!objTypes.TryGetValue(p.idObjectType, out objType))
                    {
                        objType = null;
                    }
                    // The first alive version of an inner wins, with no dtLive1 comparison. With
                    // treeKind 2 an object is kept only if its type is known and useInUI is 0 or
                    // 2; any other treeKind keeps every type.
                    if ((!dictEquipment.ContainsKey(p.inner)) && (!(treeKind == 2) || ((objType != null) && ((objType.useInUI == 0) || (objType.useInUI == 2)))))
                    {
                        var a = new HeaderEquipments(p.id, p.order, p.inner, p.name, p.idObjectType, p.description, p.idObjectType == 1, p.IshigherNull() ? (int?) null : p.higher, p.IsidAreaNull() ? (int?) null : p.idArea, p.dtLive1, p.IsdtLive2Null() ? (DateTime?) null : p.dtLive2);
                        a.Children = new List<HeaderEquipments>();
                        if (objType != null)
                        {
                            a.Image = objType.icon;
                            a.TypeName = objType.name;
                            a.TypeTypeDescription = objType.description;
                            a.useInUI = objType.useInUI;
                            // A null infrangible column counts as false.
                            a.Infrangible = !objType.IsinfrangibleNull() && objType.infrangible;
                        }
                        dictEquipment.Add(p.inner, a);
                    }
                }
            }

            dtFrom = DateTime.MinValue;
            dtTo = null;
            var it = new List<HeaderEquipments>();
            foreach (var p in dictEquipment)
            {
                if (p.Value.DtFrom > dtFrom)
                {
                    dtFrom = p.Value.DtFrom;
                }
                if ((p.Value.DtTo != null) && ((dtTo == null) || (p.Value.DtTo < dtTo)))
                {
                    dtTo = p.Value.DtTo;
                }
                // Entries with a HigherInner are attached under their parent; if the parent is not
                // among the kept entries, the entry appears neither as a root nor as a child.
                if (p.Value.HigherInner != null)
                {
                    HeaderEquipments equipments = null;
                    if (dictEquipment.TryGetValue(p.Value.HigherInner.Value, out equipments))
                    {
                        p.Value.Owner = equipments;
                        equipments.Children.Add(p.Value);
                    }
                }
                else
                {
                    it.Add(p.Value);
                }
            }
            // Roots are sorted first; the loop below sorts every deeper level without recursion.
            it.Sort(HeaderEquipments.Comparison);
            IEnumerator<HeaderEquipments> pRetEnumerator = it.GetEnumerator();
            var stack = new Stack<IEnumerator<HeaderEquipments>>();
            // Walks the tree depth-first with a stack of enumerators: each entry visited has its
            // children sorted, then its children's enumerator pushed. When the current level runs
            // out, the next pending level is popped, and the loop ends when none remain.
            while (true)
            {
                while (pRetEnumerator.MoveNext())
                {
                    if (pRetEnumerator.Current.Children.Count > 1)
                    {
                        // A Children collection of another type is copied into a List so that it
                        // can be sorted in place.
                        if (!(pRetEnumerator.Current.Children is List<HeaderEquipments>))
                        {
                            pRetEnumerator.Current.Children = new List<HeaderEquipments>(pRetEnumerator.Current.Children);
                        }
                        ((List<HeaderEquipments>) pRetEnumerator.Current.Children).Sort(HeaderEquipments.Comparison);
                    }
                    stack.Push(pRetEnumerator.Current.Children.GetEnumerator());
                }
                if (stack.Count == 0)
                {
                    break;
                }
                pRetEnumerator = stack.Pop();
            }

            return it;
        }
    }
}
