/*
 * Covers the maket life cycle on the test database: building a maket from the day values of the
 * model's single station tree (objects 10 to 13), storing it, reading it back, accepting it into a
 * layer and rejecting it. SaveMaket is the shared starting point. Stored reads one P point of an
 * object with a layer offset, so tests can see whether an acceptance wrote into the layer. Further
 * tests cover supersession between acceptances, station makets, headers and rights, maket list
 * queries and updates, the offline cross-check and the service proxy.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Modes.BusinessLogic;
using Modes.DataAccess;
using Modes.NetAccess;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Макеты: создание из значений суток, хранение, чтение, акцепт в слой и отклонение
    /// </summary>
    [Collection("db")]
    public class MaketTests
    {
        /// <summary>
        /// A new TestDatabase per test instance. The db collection keeps tests from running against
        /// it at the same time.
        /// </summary>
        private readonly TestDatabase _db = new TestDatabase();
        private static readonly DateTime Day = TestDatabase.Day;

        /// <summary>
        /// Marks every object of the single root station for inclusion, builds one client maket for
        /// Day on the given layer, stores it and returns its uid.
        /// </summary>
        private Guid SaveMaket(int idLayer = 2)
        {
            IModesTimeSlice slice = _db.Model.GetModesTimeSlice(Day, 0);
            IGenObject station = slice.GenTree.Single();
            foreach (IGenObject obj in station.GetFlatList())
            {
                obj.IncludeInMaket = true;
            }
            List<Guid> uids;
            MaketListDataSet ds = _db.Model.CreateMaket53500(new[] { new QuerySaveMaket { date = Day, idArea = 0, idLayer = idLayer, rootObjects = new[] { station }, comment = "тест" } },
                out uids, ValueSource.Client, "ГЭС-1");
            _db.Model.UpdateMakets(ds);
            return uids.Single();
        }

        /// <summary>
        /// Reads point i of an object's P parameter from a fresh time slice of Day, passing offset
        /// on to GetPointInfo, so each call sees what is stored at that moment.
        /// </summary>
        private PointInfo Stored(int inner, int offset, int i)
        {
            IGenObject obj = _db.Model.GetModesTimeSlice(Day, 0).FindGenObjectByIdInner(inner);
            return obj.GetVarParam("P").GetPointInfo(i, ValueSource.Modes, offset);
        }

        [Fact]
        public void MaketFromDayValuesIsAcceptedIntoLayerAndRejected()
        {
            Guid mrid = SaveMaket();
            MaketListDataSet stored = _db.MaketList.GetMakets(new[] { mrid }, true);
            // ГА-1 (inner 12) has two stored P values, 50 then 70 by time, and all four objects of
            // the tree belong to the maket.
            Assert.Equal(new[] { "50", "70" }, stored.MODES_MaketValues.Where(n => n.idObject == 12 && n.idParam == 1).OrderBy(n => n.dt).Select(n => n.value));
            Assert.Equal(4, stored.MODES_MaketObjects.Count());

            // Before acceptance, point 0 is not a real point at offset 60.
            Assert.False(Stored(12, 60, 0).IsRealPoint && Stored(12, 60, 0).LayerOffset == 60);
            Guid[] affected;
            _db.Model.AcceptMaket53500(mrid, new[] { 10, 11, 12, 13 }, Day, 3, out affected, 7, true);
            // After acceptance into layer 3, point 6 shows the maket's 70 at offset 60, and the
            // header records layer 3.
            PointInfo accepted = Stored(12, 60, 6);
            Assert.Equal(60, accepted.LayerOffset);
            Assert.Equal(70.0, accepted.Value);
            IMaketHeader header = _db.Model.GetMaketHeaders(new[] { mrid }).Single();
            Assert.Equal(StateProceed.Accepted, header.StProceed);
            Assert.Equal(3, header.Id_AcceptLayer);
            // Accepting an already accepted maket again throws a plain Exception.
            Assert.Throws<Exception>(() => _db.Model.AcceptMaket53500(mrid, new[] { 10 }, Day, 3, out affected, 7, true));

            _db.Model.RejectMaket53500(mrid, 7);
            // Rejection takes the maket values back out of the layer and sets the state to
            // Rejected. A second rejection throws ModesCommonExeption.
            Assert.NotEqual(60, Stored(12, 60, 6).LayerOffset);
            Assert.Equal(StateProceed.Rejected, ManagerMaketList.ConvertMaketStateToStateProceed(_db.MaketList.GetMakets(new[] { mrid }, false).MODES_Makets[0].state));
            Assert.Throws<ModesCommonExeption>(() => _db.Model.RejectMaket53500(mrid, 7));
        }
        [Fact]
        public void Maket53101IsAcceptedAndRejectedFromItsDataSet()
        {
            Guid mrid = SaveMaket();
            MaketListDataSet maket = _db.MaketList.GetMakets(new[] { mrid }, true);
            Guid[] affected;
            // This acceptance works from the data set read above instead of from the maket uid.
            _db.Model.AcceptMaket53101(maket, new[] { 10, 11, 12, 13 }, new List<int>(), Day, 3, out affected, 7, true);
            Assert.Equal(50.0, Stored(12, 60, 0).Value);
            Assert.Equal(60, Stored(13, 60, 0).LayerOffset);

            maket = _db.MaketList.GetMakets(new[] { mrid }, true);
            // One MODES_MaketsAccept row exists per accepted object, four here. Rejecting all four
            // objects removes them.
            Assert.Equal(4, maket.MODES_MaketsAccept.Count);
            _db.Model.RejectMaket53101(maket, new List<int> { 10, 11, 12, 13 }, 7);
            Assert.NotEqual(60, Stored(12, 60, 0).LayerOffset);
            Assert.Equal(0, _db.MaketList.GetMakets(new[] { mrid }, false).MODES_MaketsAccept.Count);
        }

        [Fact]
        public void AcceptSupersedesOnlyTheMaketsAllOfWhoseAcceptedObjectsItTakes()
        {
            // A second ManagerModel of type Building over the same stores; the three acceptances
            // go through it.
            var building = new ManagerModel(_db.Metadata, _db.Equipment, _db.Data, _db.MaketList, _db.Options, _db.Model.ServiceClient, _db.Db, ModelType.Building);
            // a takes all four objects, then b takes 11 and 12, then c takes 10, 11 and 12. c
            // takes every object b held, so b is superseded. a still holds 13 and stays partially
            // accepted.
            Guid a = SaveMaket(), b = SaveMaket(), c = SaveMaket();
            Guid[] affected;
            building.AcceptMaket53500(a, new[] { 10, 11, 12, 13 }, Day, 3, out affected, 7, true);
            building.AcceptMaket53500(b, new[] { 11, 12 }, Day, 3, out affected, 7, true);
            building.AcceptMaket53500(c, new[] { 10, 11, 12 }, Day, 3, out affected, 7, true);
            Func<Guid, StateProceed> proceed = mrid => ManagerMaketList.ConvertMaketStateToStateProceed(_db.MaketList.GetMakets(new[] { mrid }, false).MODES_Makets[0].state);
            Assert.Equal(StateProceed.PartiallyAccepted, proceed(a));
            Assert.Equal(StateProceed.PrSuperseded, proceed(b));
        }

        [Fact]
        public void StationMaketTakesTheTaskLayerValues()
        {
            IGenObject station = _db.Model.GetModesTimeSlice(Day, 0).GenTree.Single();
            // A station maket for vsvgo is placed on layer 2 in the Creating state, is flagged as
            // a station maket, and takes ГА-1's 70 from that layer.
            MaketListDataSet ds = _db.Model.CreateStationMaket53500(ModesTaskType.Vsvgo, "ГЭС-1", new[] { station });
            MaketListDataSet.MODES_MaketsRow row = ds.MODES_Makets.Single();
            Assert.True(row.isStationMaket);
            Assert.Equal(2, row.idLayer);
            Assert.Equal((int)MaketState.Creating, row.state);
            Assert.Contains(ds.MODES_MaketValues, n => n.idObject == 12 && n.value == "70");
        }

        [Fact]
        public void MaketHeadersEquipmentAndRightsAreReadBack()
        {
            Guid mrid = SaveMaket();
            // The day's only header is posted and carries rights for the current user. Its station
            // inners are listed between semicolons.
            IMaketHeader header = _db.Model.GetMaketHeaders(Day, Day.AddDays(1)).Single();
            Assert.Equal(mrid, header.Mrid);
            Assert.Equal(StatePosted.posted, header.StPosted);
            Assert.True(header.HasUserRgt);
            Assert.Equal(";10;", header.StationInners);

            IMaketEquipment equipment = _db.Model.GetMaketEquipment(new[] { mrid }).Single();
            IGenObject ga1 = equipment.GenTree.Single().GetFlatList().Single(n => n.IdInner == 12);
            // After resetting to layer 0 from Modes, the maket equipment's ГА-1 reads 70 at point
            // 6.
            ga1.ResetValuesToLayer(0, ValueSource.Modes);
            Assert.Equal(70.0, ga1.GetVarParam("P").GetValue(6));

            Assert.Equal(new[] { 10, 11, 12, 13 }, _db.Model.GetMaketEquipmentInfo(new[] { mrid }).Single().EquipmentInfo.Select(n => n.IdInner).OrderBy(n => n));
            // Only the station, inner 10, is returned for the maket, and it is not accepted.
            IEquipmentInfo infrangible = _db.Model.GetMaketsInfragibleObjects(new[] { mrid })[mrid].EquipmentInfo.Single();
            Assert.Equal(10, infrangible.IdInner);
            Assert.False(infrangible.IsAccept);

            Assert.Equal(new[] { mrid }, _db.Model.GetGuidRgt(new[] { mrid }, true));
            // For the user guest, the maket shows up in GetGuidRgt only when the second argument
            // is false, and its URight flag is false.
            var guest = new ManagerMaketList(_db.Db, ModelType.So, "guest");
            Assert.Empty(guest.GetGuidRgt(new[] { mrid }, true));
            Assert.Equal(new[] { mrid }, guest.GetGuidRgt(new[] { mrid }, false));
            Assert.False(guest.GetMakets(new[] { mrid }, false).MODES_Makets[0].URight);
        }

        [Fact]
        public void MaketListQueriesAndUpdates()
        {
            Guid mrid = SaveMaket();
            Assert.Single(_db.MaketList.GetMaketHeaders(Day, 2).MODES_Makets);
            Assert.Empty(_db.MaketList.GetMaketHeaders(Day, 3).MODES_Makets);
            Assert.Single(_db.MaketList.GetMaketForSync(Day.AddDays(-1)).MODES_Makets);
            Assert.Equal(new[] { new KeyValuePair<string, string>("Станция 1", "ГЭС-1") },
                _db.MaketList.GetStationUnSendMaketByDate("operator", Day, ModesTaskType.Vsvgo, 0));

            MaketListDataSet maket = _db.MaketList.GetMakets(new[] { mrid }, false);
            maket.MODES_Makets[0].dtSent = DateTime.UtcNow;
            // UpdateMakets inside a rolled-back transaction leaves dtSent unset. The plain
            // overload then saves it, and after that the station no longer has an unsent maket.
            using (var connection = _db.Db.CreateConnection())
            {
                connection.Open();
                using (var transaction = connection.BeginTransaction())
                {
                    _db.MaketList.UpdateMakets(maket, connection, transaction);
                    transaction.Rollback();
                }
            }
            Assert.True(_db.MaketList.GetMakets(new[] { mrid }, false).MODES_Makets[0].IsdtSentNull());
            _db.MaketList.UpdateMakets(maket);
            Assert.Empty(_db.MaketList.GetStationUnSendMaketByDate("operator", Day, ModesTaskType.Vsvgo, 0));
            // The last maket for ГА-1 is found under posted but not under received.
            Assert.Equal(mrid, _db.MaketList.GetLastMaketByParam("ГА-1", ModesTaskType.Vsvgo, Day, StatePosted.posted));
            Assert.Null(_db.MaketList.GetLastMaketByParam("ГА-1", ModesTaskType.Vsvgo, Day, StatePosted.received));

            _db.MaketList.SetMaketGateAnswer(mrid, "принят шлюзом");
            Assert.Equal("принят шлюзом", _db.MaketList.GetMakets(new[] { mrid }, false).MODES_Makets[0].MPPMReply);

            Guid[] affected;
            _db.Model.AcceptMaket53500(mrid, new[] { 10, 11, 12, 13 }, Day, 3, out affected, 7, true);
            // After acceptance into layer 3, the maket is found by object 12 for layer 3 and not
            // for layer 4.
            Assert.Single(_db.MaketList.GetAcceptMaketByObjects(new List<int> { 12 }, Day, 3).MODES_Makets);
            Assert.Empty(_db.MaketList.GetAcceptMaketByObjects(new List<int> { 12 }, Day, 4).MODES_Makets);
        }

        [Fact]
        public void AutoMaketMatchingAnOffLineMaketIsFound()
        {
            Guid online = Guid.NewGuid(), offline = Guid.NewGuid();
            // Stores one maket in the online list and one in the offline list, with the same day,
            // object 11 and value 50. Only the comment differs: the online one begins with АВТ:.
            foreach (var pair in new[] { Tuple.Create(_db.MaketList, online, "АВТ: автомакет"), Tuple.Create(_db.MaketListOffLine, offline, "станция") })
            {
                var ds = new MaketListDataSet();
                var m = ds.MODES_Makets.NewMODES_MaketsRow();
                m.mrid = pair.Item2;
                m.dtTarget = Day;
                m.dtSent = Day.AddHours(-2);
                m.dtCreated = Day.AddHours(-3);
                m.state = (int)MaketState.Sended;
                m.idTask = 0;
                m.idArea = 0;
                m.comment = pair.Item3;
                m.stationCount = 1;
                m.isStationMaket = false;
                ds.MODES_Makets.AddMODES_MaketsRow(m);
                var o = ds.MODES_MaketObjects.NewMODES_MaketObjectsRow();
                o.maketMrid = pair.Item2;
                o.idObject = 11;
                ds.MODES_MaketObjects.AddMODES_MaketObjectsRow(o);
                var v = ds.MODES_MaketValues.NewMODES_MaketValuesRow();
                v.maketMrid = pair.Item2;
                v.idObject = 11;
                v.idParam = 1;
                v.idSource = 2;
                v.idLayer = 2;
                v.dt = Day;
                v.value = "50";
                ds.MODES_MaketValues.AddMODES_MaketValuesRow(v);
                pair.Item1.UpdateMakets(ds);
            }

            // The cross for the offline maket names the online maket, with object 11 as its last
            // object.
            MaketMaketOffLineCross cross = _db.MaketList.GetMaketMaketOffLineCross(new[] { offline }).Single();
            Assert.Equal(offline, cross.MridOffLine);
            Assert.Equal(online, cross.Crosses.Single().Mrid);
            Assert.Equal(11, cross.Crosses.Single().LastIdObject);
        }

        [Fact]
        public void ProxyServesOnlineAndOffLineMaketsThroughTheServiceClient()
        {
            Guid mrid = SaveMaket();
            IServiceClient client = _db.Model.ServiceClient;
            // Two proxies over one service client: the model list sees the saved maket and its
            // acceptance, the offline list sees neither. A proxy for So throws
            // NotSupportedException on its first call.
            var online = new ManagerMaketListProxy(client, ModelType.Model53500);
            var offline = new ManagerMaketListProxy(client, ModelType.OffLine);

            Assert.Single(online.GetMakets(new[] { mrid }, true).MODES_Makets);
            Assert.Empty(offline.GetMakets(new[] { mrid }, true).MODES_Makets);
            Assert.Single(online.GetMaketHeaders(Day, Day.AddDays(1)).MODES_Makets);
            Assert.Empty(offline.GetMaketHeaders(new[] { mrid }).MODES_Makets);
            Assert.Equal(new[] { mrid }, online.GetGuidRgt(new[] { mrid }, true));
            Assert.Empty(offline.GetGuidRgt(new[] { mrid }, true));
            Assert.Equal(1, online.GetMaketsInfragibleObjects(new[] { mrid }).Rows.Count);
            Guid[] affected;
            _db.Model.AcceptMaket53500(mrid, new[] { 10, 11, 12, 13 }, Day, 3, out affected, 7, true);
            Assert.Single(online.GetAcceptMaketByObjects(new List<int> { 12 }, Day, 3).MODES_Makets);
            Assert.Empty(offline.GetAcceptMaketByObjects(new List<int> { 12 }, Day, 3).MODES_Makets);
            Assert.Throws<NotSupportedException>(() => new ManagerMaketListProxy(client, ModelType.So).GetMakets(new[] { mrid }, true));
        }
    }
}
