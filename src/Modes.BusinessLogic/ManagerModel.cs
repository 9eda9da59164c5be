/*
 * Turns maket, metadata, equipment and option data from the injected managers into model objects:
 * per-maket equipment summaries, full maket equipment sets, maket headers and time slices of the
 * object tree. Maket methods read a MaketListDataSet, group its object and accept rows by maket
 * mrid in dictionaries, then walk the maket rows and build one result per row. Header methods turn
 * nullable typed-row columns into nullable values and decode the integer state bit mask into a
 * posted state and a proceed state. All data access goes through the managers and the database
 * handed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modes.DataAccess;
using Modes.MdModules;
using Modes.NetAccess;
using Renteza.Modes.Component.NSI.Private;
namespace Modes.BusinessLogic
{
    public partial class ManagerModel : IManagerModel
    {
        /// <summary>
        /// Collaborators are stored by the constructor; the methods here only read them.
        /// </summary>
        IManagerData _dataManager;
        IManagerEquipment _equipmentManager;
        IManagerMetadata _metadataManager;
        IManagerMaketList _maketListManager;
        IServiceClient _serviceClient;
        Microsoft.Practices.EnterpriseLibrary.Data.Database _db;
        IManagerOptions _managerOptions;
        ModelType _modelType;
        /// <summary>
        /// Each argument is kept as given; data53500Manager is stored in _dataManager.
        /// </summary>
        public ManagerModel(IManagerMetadata metadataManager, IManagerEquipment equipmentManager, IManagerData data53500Manager, IManagerMaketList maketListManager, IManagerOptions managerOptions, IServiceClient serviceClient, Microsoft.Practices.EnterpriseLibrary.Data.Database db, ModelType modelType)
        {
            _metadataManager = metadataManager;
            _equipmentManager = equipmentManager;
            _dataManager = data53500Manager;
            _maketListManager = maketListManager;
            _managerOptions = managerOptions;
            _serviceClient = serviceClient;
            _db = db;
            _modelType = modelType;
        }
        public IServiceClient ServiceClient
        {
            get { return _serviceClient; }
        }
        /// <summary>
        /// Loads the metadata for that day and area, then hands it to the overload that takes a
        /// metadata dataset.
        /// </summary>
        public IGenObjectTypeCollection GetObjectTypes(DateTime dt, int idArea)
        {
            return GetObjectTypes(_metadataManager.GetMetadataByDay(dt, idArea));
        }
        public DateTime GetActualVersionMetadata(int idArea)
        {
            return _metadataManager.GetMetaDataVersion(idArea);
        }
        /// <summary>
        /// Makets are loaded with the flag false. Object rows and accept rows are grouped by maket
        /// mrid first, so each maket row needs only dictionary lookups. Results follow the order of
        /// MODES_Makets, and an mrid with no maket row yields no entry.
        /// </summary>
        public IList<IMaketEquipmentInfo> GetMaketEquipmentInfo(IList<Guid> mrid)
        {
            var result = new List<IMaketEquipmentInfo>();
            MaketListDataSet mds = _maketListManager.GetMakets(mrid.ToArray(), false);
            var dictMaketObjects = new Dictionary<Guid, List<MaketListDataSet.MODES_MaketObjectsRow>>();
            var dictMaketsAccept = new Dictionary<Guid, List<MaketListDataSet.MODES_MaketsAcceptRow>>();
            foreach (MaketListDataSet.MODES_MaketObjectsRow row in mds.MODES_MaketObjects)
            {
                if (!dictMaketObjects.ContainsKey(row.maketMrid))
                    dictMaketObjects.Add(row.maketMrid, new List<MaketListDataSet.MODES_MaketObjectsRow>());
                dictMaketObjects[row.maketMrid].Add(row);
            }
            foreach (MaketListDataSet.MODES_MaketsAcceptRow row in mds.MODES_MaketsAccept)
            {
                if (!dictMaketsAccept.ContainsKey(row.mridMaket))
                    dictMaketsAccept.Add(row.mridMaket, new List<MaketListDataSet.MODES_MaketsAcceptRow>());
                dictMaketsAccept[row.mridMaket].Add(row);
            }
            foreach (MaketListDataSet.MODES_MaketsRow row in mds.MODES_Makets)
            {
                MaketEquipmentInfo mei = new MaketEquipmentInfo(row.mrid);
                // A maket with no object rows is still returned, with no stations.
                if (!dictMaketObjects.ContainsKey(row.mrid))
                {
                    result.Add(mei);
                    continue;
                }
                List<MaketListDataSet.MODES_MaketObjectsRow> list_Obj = dictMaketObjects[row.mrid];
                // ToDictionary throws ArgumentException if one maket has two object rows with the
                // same idObject, and likewise for accept rows.
                Dictionary<int, MaketListDataSet.MODES_MaketObjectsRow> dict_Obj = list_Obj.ToDictionary(n => n.idObject);
                Dictionary<int, MaketListDataSet.MODES_MaketsAcceptRow> dict_Acc = dictMaketsAccept.ContainsKey(row.mrid) ? dictMaketsAccept[row.mrid].ToDictionary(n => n.idObject) : new Dictionary<int, MaketListDataSet.MODES_MaketsAcceptRow>();
                foreach (KeyValuePair<int, MaketListDataSet.MODES_MaketObjectsRow> pair in dict_Obj)
                {
                    // The flag is true when an accept row exists for the same object. Example:
                    // objects 5 and 7 with an accept row only for 7 give EquipmentInfo(5, false)
                    // and EquipmentInfo(7, true).
                    EquipmentInfo ei = new EquipmentInfo(pair.Key, dict_Acc.ContainsKey(pair.Key));
                    mei.AddStation(ei);
                }
                result.Add(mei);
            }
            return result;
        }
        /// <summary>
        /// An empty array returns an empty dictionary without querying the maket list manager. Rows
        /// for the same maket mrid add stations to one MaketEquipmentInfo.
        /// </summary>
        public Dictionary<Guid, IMaketEquipmentInfo> GetMaketsInfragibleObjects(Guid[] mridMakets)
        {
            Dictionary<Guid, IMaketEquipmentInfo> dict = new Dictionary<Guid, IMaketEquipmentInfo>();
            if (mridMakets.Length > 0)
            {
                foreach (DataRow row in _maketListManager.GetMaketsInfragibleObjects(mridMakets).Rows)
                {
                    // Columns are read by position: 0 maket mrid, 1 station id, 2 station name, 3
                    // task type, 4 optional text. A DBNull in columns 0 to 2 makes the cast throw
                    // InvalidCastException.
                    Guid mrid = (Guid)row[0];
                    IMaketEquipmentInfo item = null;
                    if (!dict.TryGetValue(mrid, out item))
                        dict.Add(mrid, item = new MaketEquipmentInfo(mrid));
                    MaketEquipmentInfo mei = (MaketEquipmentInfo)item;
                    int stationID = (int)row[1];
                    string statName = (string)row[2];
                    // DBNull gives a null task type; any other value is cast to ModesTaskType.
                    ModesTaskType? taskType = (row[3] is DBNull) ? (ModesTaskType?)null : (ModesTaskType)row[3];
                    // The "as string" cast turns DBNull in column 4 into null rather than
                    // throwing.
                    mei.AddStation(new EquipmentExtendInfo(stationID, statName, taskType, row[4] as string));
                }
            }
            return dict;
        }
        public HashSet<Guid> GetGuidRgt(Guid[] mridMakets,bool WhichHas)
        {
           return _maketListManager.GetGuidRgt(mridMakets, WhichHas);
        }
        /// <summary>
        /// Unlike GetMaketEquipmentInfo, makets are loaded with the flag true. Metadata, layers and
        /// equipment are fetched once per maket row, so the number of manager calls grows with the
        /// number of makets.
        /// </summary>
        public IList<IMaketEquipment> GetMaketEquipment(IList<Guid> mrid)
        {
            var result = new List<IMaketEquipment>();
            MaketListDataSet mds = _maketListManager.GetMakets(mrid.ToArray(), true);
            var dictMaketsToObjects = mds.MODES_MaketObjects.GroupBy(n => n.maketMrid)
                .ToDictionary(n => n.Key);
            foreach (MaketListDataSet.MODES_MaketsRow row in mds.MODES_Makets)
            {
                MetadataDataSet md = _metadataManager.GetMetadataByDay(row.dtTarget, row.idArea);
                OptionsDataSet layerDataSet = _managerOptions.GetLayersByArea(row.idArea);
                // SpecifyKind only relabels dtTarget as UTC. The ticks stay the same, so no time
                // zone shift happens.
                DateTime dtLocal = DateTime.SpecifyKind(row.dtTarget, DateTimeKind.Utc);
                List<int> listIdObjects = new List<int>();
                // A maket without object rows passes an empty id list to the equipment query.
                if (dictMaketsToObjects.ContainsKey(row.mrid))
                {
                    IEnumerable<int> list = dictMaketsToObjects[row.mrid].Select(n => n.idObject);
                    listIdObjects.AddRange(list);
                }
                EquipmentsDataSet dataSet = _equipmentManager.GetEquipmentsByDayForObjs(dtLocal, listIdObjects, row.idArea);
                // The equipment dataset is filtered with level 1 and the object types from the
                // maket's day metadata before the maket object is built from it.
                FilterEquipmentDataset(dataSet, 1, GetObjectTypes(md));
                IMaketEquipment maket = CreateMaketObjectFromDataset(mds, md, dataSet, layerDataSet, row.mrid);
                result.Add(maket);
            }
            return result;
        }
        /// <summary>
        /// The typed row getters for nullable columns are only read after their Is...Null check,
        /// because a typed DataSet getter throws StrongTypingException on DBNull.
        /// </summary>
        public IList<IMaketHeader> GetMaketHeaders(DateTime dt1, DateTime dt2)
        {
            List<IMaketHeader> result = new List<IMaketHeader>();
            MaketListDataSet mlDataSet = _maketListManager.GetMaketHeaders(dt1, dt2);
            foreach (MaketListDataSet.MODES_MaketsRow row in mlDataSet.MODES_Makets)
            {
                DateTime? dtCreated = null;
                if (!row.IsdtCreatedNull())
                {
                    dtCreated = row.dtCreated;
                }
                DateTime? dtReceived = null;
                if (!row.IsdtReceivedNull())
                {
                    dtReceived = row.dtReceived;
                }
                DateTime? dtSent = null;
                if (!row.IsdtSentNull())
                {
                    dtSent = row.dtSent;
                }
                bool? afterGateClosed = null;
                if (!row.IsafterGateClosedNull())
                {
                    afterGateClosed = row.afterGateClosed;
                }
                bool? checkPassed = null;
                if (!row.IscheckPassedNull())
                {
                    checkPassed = row.checkPassed;
                }
                bool? sigValid = null;
                if (!row.IssigValidNull())
                {
                    sigValid = row.sigValid;
                }
                int? idLayer = null;
                if (!row.IsidLayerNull())
                {
                    idLayer = row.idLayer;
                }
                int? idLayerAccepted = null;
                if (!row.IsidLayerAcceptedNull())
                {
                    idLayerAccepted = row.idLayerAccepted;
                }
                // Flags are tested in a fixed order, and each match overwrites the value before
                // it, so the last matching flag wins. Example: with both received and sent bits
                // set, statePosted ends as sent. With no matching bits the values stay None and
                // Start. The raw state is passed on as well.
                StatePosted statePosted = StatePosted.None;
                StateProceed stateState = StateProceed.Start;
                if ((row.state & (int)StatePosted.received) != 0)
                {
                    statePosted = StatePosted.received;
                }
                if ((row.state & (int)StatePosted.posted) != 0)
                {
                    statePosted = StatePosted.posted;
                }
                if ((row.state & (int)StatePosted.sent) != 0)
                {
                    statePosted = StatePosted.sent;
                }
                if ((row.state & (int)StatePosted.needAdjust) != 0)
                {
                    statePosted = StatePosted.needAdjust;
                }
                // Proceed flags are read from the same state integer. Rejected, tested last, takes
                // precedence over every other proceed flag.
                if ((row.state & (int)StateProceed.normal) != 0)
                {
                    stateState = StateProceed.normal;
                }
                if ((row.state & (int)StateProceed.PartiallyAccepted) != 0)
                {
                    stateState = StateProceed.PartiallyAccepted;
                }
                if ((row.state & (int)StateProceed.Accepted) != 0)
                {
                    stateState = StateProceed.Accepted;
                }
                if ((row.state & (int)StateProceed.AcceptedIgnoreOUT) != 0)
                {
                    stateState = StateProceed.AcceptedIgnoreOUT;
                }
                if ((row.state & (int)StateProceed.Rejected) != 0)
                {
                    stateState = StateProceed.Rejected;
                }
                // MPPMReply is checked for null. The other columns passed here (sender, comment,
                // URight, StationInners) are read directly from the row.
                MaketHeader mh = new MaketHeader(row.mrid, dtCreated, dtReceived, dtSent, row.dtTarget, row.state,
                                                    row.idTask, afterGateClosed, row.sender, row.comment, checkPassed,
                                                    sigValid, idLayer, idLayerAccepted, row.idArea, row.isStationMaket,
                                                    statePosted, stateState, row.IsMPPMReplyNull() ? null : row.MPPMReply, row.URight,row.StationInners);
                result.Add(mh);
            }
            return result;
        }
        /// <summary>
        /// Builds headers for the given maket ids with the same mapping as the date-range overload,
        /// so a change to one mapping needs the same change in the other.
        /// </summary>
        public IList<IMaketHeader> GetMaketHeaders(Guid[] maketsUid)
        {
            List<IMaketHeader> result = new List<IMaketHeader>();
            MaketListDataSet mlDataSet = _maketListManager.GetMaketHeaders(maketsUid);
            foreach (MaketListDataSet.MODES_MaketsRow row in mlDataSet.MODES_Makets)
            {
                DateTime? dtCreated = null;
                if (!row.IsdtCreatedNull())
                {
                    dtCreated = row.dtCreated;
                }
                DateTime? dtReceived = null;
                if (!row.IsdtReceivedNull())
                {
                    dtReceived = row.dtReceived;
                }
                DateTime? dtSent = null;
                if (!row.IsdtSentNull())
                {
                    dtSent = row.dtSent;
                }
                bool? afterGateClosed = null;
                if (!row.IsafterGateClosedNull())
                {
                    afterGateClosed = row.afterGateClosed;
                }
                bool? checkPassed = null;
                if (!row.IscheckPassedNull())
                {
                    checkPassed = row.checkPassed;
                }
                bool? sigValid = null;
                if (!row.IssigValidNull())
                {
                    sigValid = row.sigValid;
                }
                int? idLayer = null;
                if (!row.IsidLayerNull())
                {
                    idLayer = row.idLayer;
                }
                int? idLayerAccepted = null;
                if (!row.IsidLayerAcceptedNull())
                {
                    idLayerAccepted = row.idLayerAccepted;
                }
                StatePosted statePosted = StatePosted.None;
                StateProceed stateState = StateProceed.Start;
                // Same precedence as above: needAdjust, tested last, wins over sent, posted and
                // received.
                if ((row.state & (int)StatePosted.received) != 0)
                {
                    statePosted = StatePosted.received;
                }
                if ((row.state & (int)StatePosted.posted) != 0)
                {
                    statePosted = StatePosted.posted;
                }
                if ((row.state & (int)StatePosted.sent) != 0)
                {
                    statePosted = StatePosted.sent;
                }
                if ((row.state & (int)StatePosted.needAdjust) != 0)
                {
                    statePosted = StatePosted.needAdjust;
                }
                if ((row.state & (int)StateProceed.normal) != 0)
                {
                    stateState = StateProceed.normal;
                }
                if ((row.state & (int)StateProceed.PartiallyAccepted) != 0)
                {
                    stateState = StateProceed.PartiallyAccepted;
                }
                if ((row.state & (int)StateProceed.Accepted) != 0)
                {
                    stateState = StateProceed.Accepted;
                }
                if ((row.state & (int)StateProceed.AcceptedIgnoreOUT) != 0)
                {
                    stateState = StateProceed.AcceptedIgnoreOUT;
                }
                if ((row.state & (int)StateProceed.Rejected) != 0)
                {
                    stateState = StateProceed.Rejected;
                }
                MaketHeader mh = new MaketHeader(row.mrid, dtCreated, dtReceived, dtSent, row.dtTarget, row.state,
                                                    row.idTask, afterGateClosed, row.sender, row.comment, checkPassed,
                                                    sigValid, idLayer, idLayerAccepted, row.idArea, row.isStationMaket,
                                                    statePosted, stateState, row.IsMPPMReplyNull() ? null : row.MPPMReply, row.URight,row.StationInners);
                result.Add(mh);
            }
            return result;
        }
        /// <summary>
        /// The slice takes the model type from the equipment manager and is marked as sourced from
        /// the database. fillValues and treeKind are passed unchanged to the tree query.
        /// </summary>
        public IModesTimeSlice GetModesTimeSlice(DateTime date, int idArea, bool fillValues = true, int treeKind = 0)
        {
            ModesTimeSlice result = new ModesTimeSlice(date, idArea, _equipmentManager.ManagerModelType, ValueSource.Database);
            IEnumerable<IGenObject> list = GetObjectTreeForDay(date, idArea, fillValues, treeKind);
            // Element 0 of the permanent range becomes DtFrom and element 1 becomes DtTo. Either
            // can be null.
            DateTime?[] range = _equipmentManager.GetPermanentRangeFromDay(date);
            result.DtFrom = range[0];
            result.DtTo = range[1];
            // The foreach casts each tree element to GenObject, so an element of any other
            // IGenObject type throws InvalidCastException.
            foreach (GenObject obj in list)
            {
                result.AddRootObject(obj);
            }
            return result;
        }
        /// <summary>
        /// Items that are not GenObject are skipped. Only objects whose data is not yet loaded get
        /// the data holder for variable parameters. Already loaded objects are left as they are, so
        /// calling this twice is harmless.
        /// </summary>
        public void PrepareForEdit(IList<IGenObject> genObjs)
        {
            foreach (IGenObject obj in genObjs)
            {
                GenObject gens = obj as GenObject;
                if (gens != null)
                {
                    if (!gens.DataLoaded)
                    {
                        gens.SetDataHolderForVarParams();
                    }
                }
            }
        }
    }
}
