/*
 * Exercises the import of documents and abonents through AdapterImportSO, and the maket and
 * repair-request analytics of AdapterMaketsAnalitic, on the shared test database. The constructor
 * clears the originals, abonent and plan tables and adds three loads and a second station to the
 * model. It binds abonent A1 to station inner 10 and A2 to inner 20, so each abonent's documents
 * keep only that station's equipment. Documents are passed as UTF-16 XML compressed with GZip.
 * Results are read back with SQL or through the maket list. The db collection keeps these tests
 * from running alongside other database tests.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using Modes.Api;
using Modes.BusinessLogic;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.DataAccess;
using Modes.DataAccess.OriginalsArchive;
using Modes.InterLevel;
using Modes.MdModules;
using Modes.NetAccess;
using Xunit;

namespace Modes.Tests
{
    /// <summary>
    /// Импорт документов СО и абонентов (AdapterImportSO) и аналитика макетов и заявок (AdapterMaketsAnalitic). К модели
    /// TestDatabase добавлены нагрузки Н-1 (15), Н-3 (16) ГЭС-1 и станция ГЭС-2 (20) с нагрузкой Н-2 (21);
    /// абонент 1 присылает документы ГЭС-1, абонент 2 - ГЭС-2
    /// </summary>
    [Collection("db")]
    public class ImportAnalyticsTests
    {
        private static readonly DateTime Day = TestDatabase.Day;
        /// <summary>
        /// Receive time passed to every import. The original archive is later looked up by this
        /// same value.
        /// </summary>
        private static readonly DateTime Received = Day.AddHours(-6);
        /// <summary>
        /// Fixed abonent uids, so the seeded rows and the author arguments agree: A1 is abonent 1
        /// and A2 is abonent 2.
        /// </summary>
        private static readonly Guid A1 = new Guid("00000000-0000-0000-0000-0000000000a1");
        private static readonly Guid A2 = new Guid("00000000-0000-0000-0000-0000000000a2");
        private readonly TestDatabase _db = new TestDatabase();
        private readonly AdapterImportSO _import;
        private readonly ModesApi _api;
        private readonly AdapterMaketsAnalitic _analitic;

        public ImportAnalyticsTests()
        {
            // RESTART IDENTITY resets the sequences, so original and plan version ids start fresh
            // in each test. Object type 3 is added for the loads. Н-1 and Н-3 hang under inner 11
            // inside ГЭС-1, and Н-2 hangs under the new station 20.
            Sql(@"TRUNCATE modes_originals, modes_interlevelabonents, modes_interlevelobjects, modes_planversions, modes_planvalues RESTART IDENTITY;
INSERT INTO modes_objecttypes VALUES (3,'load','Нагрузка','load',false,1,NULL);
INSERT INTO modes_objects (id, ""inner"", ""order"", name, description, idobjecttype, higher, idarea, dtlive1, dtlive2) VALUES
    (6,15,4,'Н-1','Нагрузка 1',3,11,0,'2000-01-01',NULL), (7,16,5,'Н-3','Нагрузка 3',3,11,0,'2000-01-01',NULL),
    (8,20,2,'ГЭС-2','Станция 2',0,NULL,0,'2000-01-01',NULL), (9,21,1,'Н-2','Нагрузка 2',3,20,0,'2000-01-01',NULL);
INSERT INTO modes_interlevelabonents VALUES (1,'" + A1 + "'), (2,'" + A2 + @"');
INSERT INTO modes_interlevelobjects VALUES (1,10), (2,20)");
            // The import adapter gets SQL managers over the test database for modules, the
            // originals archive, abonents and plans, so imports write into the tables cleared
            // above.
            _import = new AdapterImportSO(null, _db.MaketList, _db.Options, new AdapterModules(new ManagerModulesSql(_db.Db)),
                new ManagerOriginalsArchiveSQL(_db.Db), new ManagerInterLevelSql(_db.Db), _db.Equipment, _db.Metadata, new ManagerPlan(_db.Db));
            // Only the model, maket list and options are supplied to the API; the other services
            // are null in these tests.
            _api = new ModesApi(null, _db.Model, _db.MaketList, null, null, null, null, null, null, null, new AdapterOptions(_db.Options), null);
            _analitic = new AdapterMaketsAnalitic(_api, _api);
        }

        /// <summary>
        /// Every statement passes through TestDatabase.At before it runs. The scalar result is
        /// returned for the checks that read a single value.
        /// </summary>
        private object Sql(string sql)
        {
            return _db.Db.ExecuteScalar(_db.Db.GetSqlStringCommand(TestDatabase.At(sql)));
        }

        /// <summary>
        /// Encodes the document as UTF-16 and compresses it with GZip. These are the bytes the
        /// import methods receive, and the archive returns them unchanged.
        /// </summary>
        private static byte[] Doc(string xml)
        {
            return GZipCompressor.Compress(Encoding.Unicode.GetBytes(TestDatabase.At(xml)));
        }

        /// <summary>
        /// Imports a plan document for Day with storage type PG. The version hour becomes the
        /// document's version time on 2026-12-09, and PlanValues finds the stored version by that
        /// same hour. The author decides which equipment is kept, and idSource identifies the
        /// original.
        /// </summary>
        private ResultOperationSaveOriginal Pbr(Guid? author, int idSource, string version, string items)
        {
            PlanType type;
            return _import.importPBR(Day, OriginalStorageType.PG, 5, Received, Doc("<pg synczone=\"first\" plantype=\"0\" version=\"2026-12-09T"
                + version + ":00:00\">" + items + "</pg>"), null, author, idSource, out type, true);
        }

        /// <summary>
        /// One plan item on 2026-12-09 at the given hour. The tests use type 2 with ГА-1 and type 3
        /// with the loads.
        /// </summary>
        private static string Item(string name, int type, int hour, double value)
        {
            return string.Format("<pg_dataitem objectid=\"{0}\" objecttype=\"{1}\" factorid=\"1\" dt=\"2026-12-09T{2}:00:00\" value=\"{3}\"/>", name, type, hour, value);
        }

        /// <summary>
        /// Lists the stored values of the version received at the given hour, each as 'objtype name
        /// hour value'. The list is sorted as text, so assertions compare whole arrays.
        /// </summary>
        private string[] PlanValues(string version)
        {
            DbCommand cmd = _db.Db.GetSqlStringCommand(TestDatabase.At(@"SELECT objtype || ' ' || objname || ' ' || extract(hour FROM dt) || ' ' || value FROM modes_planvalues
                WHERE idversion = (SELECT id FROM modes_planversions WHERE dtrecived = '2026-12-09 " + version + ":00') ORDER BY 1"));
            return _db.Db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]).ToArray();
        }

        [Fact]
        public void PlanImportKeepsOnlyTheAbonentsEquipmentAddsStationLoadAndSkipsRepeats()
        {
            string items = Item("ГА-1", 2, 22, 50) + Item("Н-1", 3, 22, 10) + Item("Н-3", 3, 22, 5) + Item("Н-1", 3, 23, 12) + Item("Н-2", 3, 22, 7);
            ResultOperationSaveOriginal result = Pbr(A1, 7, "12", items);
            Assert.True(result.Completed, result.CompletedMessage);
            Assert.Equal(new[] { "ГЭС-1" }, result.Statinos);
            Assert.Equal(TestDatabase.LocalDay.AddHours(-12), result.Version);
            // Н-2 belongs to ГЭС-2 and is dropped for abonent A1. A station row of type 1 is added
            // as the sum of its loads per hour: 10 + 5 = 15 at hour 22 and 12 at hour 23. ГА-1's
            // 50 is not part of that sum.
            Assert.Equal(new[] { "1 ГЭС-1 22 15", "1 ГЭС-1 23 12", "2 ГА-1 22 50", "3 Н-1 22 10", "3 Н-1 23 12", "3 Н-3 22 5" }, PlanValues("12"));
            // The author is stored as text, so it is compared with A1.ToString().
            Assert.Equal(A1.ToString(), Sql("SELECT author FROM modes_originals WHERE idsource = 7"));

            // тот же документ абонента повторно не записывается; документ без автора - всё оборудование
            Assert.True(Pbr(A1, 7, "13", items).Completed);
            // The same items from the same abonent complete again but store nothing under version
            // 13.
            Assert.Empty(PlanValues("13"));
            // Without an author every station is kept, so both stations are reported and Н-2 is
            // stored.
            Assert.Equal(new[] { "ГЭС-1", "ГЭС-2" }, Pbr(null, 8, "14", items).Statinos.OrderBy(n => n));
            Assert.Contains("3 Н-2 22 7", PlanValues("14"));
            // An author uid that is not a seeded abonent ends with a not-registered message
            // instead of an exception.
            Assert.Contains("не зарегистрирован", Pbr(Guid.NewGuid(), 9, "15", items).CompletedMessage);

            // новое оборудование абонента видно после сброса кэша
            Sql(@"INSERT INTO modes_objects (id, ""inner"", ""order"", name, description, idobjecttype, higher, idarea, dtlive1) VALUES (10,17,6,'Н-4','Нагрузка 4',3,11,0,'2000-01-01')");
            // Н-4 is inserted after the import has cached the abonent's equipment, so this import
            // keeps nothing. After ResetCash the same item is stored, with a station sum of 4.
            Pbr(A1, 10, "16", Item("Н-4", 3, 22, 4));
            Assert.Empty(PlanValues("16"));
            _import.ResetCash();
            Pbr(A1, 11, "17", Item("Н-4", 3, 22, 4));
            Assert.Equal(new[] { "1 ГЭС-1 22 4", "3 Н-4 22 4" }, PlanValues("17"));

            // документ с XML-декларацией
            PlanType type;
            Assert.True(_import.importPBR(Day, OriginalStorageType.PG, 5, Received, Doc("<?xml version=\"1.0\" encoding=\"utf-16\"?><pg synczone=\"first\" plantype=\"0\" version=\"2026-12-09T18:00:00\">"
                + Item("ГА-1", 2, 22, 60) + "</pg>"), null, A1, 12, out type, true).Completed);
            // Only the generator row is stored: with no loads in the document, no station row is
            // added.
            Assert.Equal(new[] { "2 ГА-1 22 60" }, PlanValues("18"));
        }

        [Fact]
        public void AbonentsAreReadAndReplaced()
        {
            // GetAbonents(null) returns every abonent, and an id list narrows it. An abonent's
            // objects are the station inners seeded above, and an unknown uid gives null.
            Assert.Equal(new[] { 1, 2 }, _import.GetAbonents(null).Select(n => n.id).OrderBy(n => n));
            InterLevelAbonent second = Assert.Single(_import.GetAbonents(new[] { 2 }));
            Assert.Equal(A2, second.Sql_uid);
            Assert.Equal(new[] { 10 }, _import.GetAbonent(A1).Objects);
            Assert.Null(_import.GetAbonent(Guid.NewGuid()));

            // SetAbonents replaces the object list of abonent 2, which now covers both stations.
            Assert.True(_import.SetAbonents(new[] { new InterLevelAbonent { id = 2, Sql_uid = A2, Objects = new List<int> { 10, 20 } } }).Completed);
            Assert.Equal(new[] { 10, 20 }, _import.GetAbonent(A2).Objects);
        }

        [Fact]
        public void BackMaketIsParsedIntoStationMaketAndItsOriginalIsKept()
        {
            // ГА-7 is not in the model and only produces a warning. The value '33;р' is stored as
            // 33, as the check on object 13 shows.
            byte[] data = Doc(@"<back clientid=""ГЭС-1"" type=""vsvgo"" synczone=""first"" version=""2026-12-09T14:00:00"">
<station id=""ГЭС-1"" dt=""2026-12-09T22:00:00""/><gen id=""ГА-1"" dt=""2026-12-09T22:00:00"" p=""55""/>
<gen id=""ГА-2"" dt=""2026-12-10T00:00:00"" p=""33;р""/><gen id=""ГА-7"" dt=""2026-12-09T22:00:00"" p=""1""/></back>");
            Guid mrid;
            ModesTaskType task;
            int layer;
            // Besides the result, importMaket returns the new maket uid, the task taken from the
            // type attribute and the layer; vsvgo gives layer 2 here.
            ResultOperationSaveOriginal result = _import.importMaket(Day, OriginalStorageType.MAKET_TOCELL, 3, Received, data, null, A1, 21, "ГЭС-1",
                out mrid, out task, out layer, true);
            Assert.True(result.Completed, result.CompletedMessage);
            Assert.Equal(new[] { "ГЭС-1" }, result.Statinos);
            Assert.Contains("ГА-7", result.Warning);
            Assert.Equal(ModesTaskType.Vsvgo, task);
            Assert.Equal(2, layer);

            MaketListDataSet maket = _db.MaketList.GetMakets(new[] { mrid }, true);
            // The maket's receive time is checked against the document's 14:00 version time.
            Assert.Equal(TestDatabase.LocalDay.AddHours(-10), maket.MODES_Makets[0].dtReceived);
            Assert.Equal("55", maket.MODES_MaketValues.First(n => n.idObject == 12 && n.idParam == 1).value);
            // The last point by time for ГА-2 carries 33 from the semicolon value.
            Assert.Equal("33", maket.MODES_MaketValues.Where(n => n.idObject == 13 && n.idParam == 1).OrderBy(n => n.dt).Last().value);

            // повтор того же документа - без работы; оригинал - в архиве
            Assert.True(_import.importMaket(Day, OriginalStorageType.MAKET_TOCELL, 3, Received, data, null, A1, 21, "ГЭС-1", out mrid, out task, out layer, true).Completed);
            // Repeating the document completes without adding a maket, so one row remains.
            // count(*) comes back as a long.
            Assert.Equal(1L, Sql("SELECT count(*) FROM modes_makets"));
            Assert.Equal(data, _import.GetMaketOriginal(Day, OriginalStorageType.MAKET_TOCELL, Received));
            // The period list returns originals without their bytes. Reading by id with the data
            // flag set returns the stored bytes exactly.
            DataModel original = Assert.Single(_import.GetOriginals(Day, Day.AddDays(1), false, false));
            Assert.Null(original.Data);
            Assert.Equal(21, original.IdSource);
            Assert.Equal(data, _import.GetOriginals(new[] { original.Id }, true, false).Single().Data);
            // A second original with no author brings the unfiltered list to two.
            Assert.True(_import.SaveOriginal(Day, (int)OriginalStorageType.PG, 1, Received, data, null, null, null).Completed);
            Assert.Equal(2, _import.GetOriginals(null, null, false, false).Length);
        }

        [Fact]
        public void ObjectDataIsCheckedAgainstRepairRequest()
        {
            // ГА-1's day values are checked against a repair request for hours 3 to 6, whose user
            // state maps to the Статус parameter.
            IGenObject ga1 = _api.GetGenObjectsForDay(Day, 0, true).FindGenObjectByIdInner(12);
            ZVKHeader zvk = new ZVKHeader { SelfNumber = 5, PlanDateBegin = Day.AddHours(3), PlanDateEnd = Day.AddHours(6), UserState = "Работа" };
            List<IZVKParamsMapItem> map = new List<IZVKParamsMapItem> { new ZVKParamsMapItem { AttrZVK = "UserState", NameParam = "Статус" } };
            List<CheckResult> results = _analitic.CheckObjectDataByZVK(ga1, zvk, map);
            // With the state Работа, four points (indices 2 to 5) are reported, the first as
            // NonValid. With Ремонт nothing is reported.
            Assert.Equal(new[] { 2, 3, 4, 5 }, results.Select(n => n.Index));
            Assert.Equal(CheckResultType.NonValid, results[0].CheckResultType);
            zvk.UserState = "Ремонт";
            Assert.Empty(_analitic.CheckObjectDataByZVK(ga1, zvk, map));
        }

        /// <summary>
        /// Marks every object under ГЭС-1 (inner 10) for inclusion, builds a client maket for Day
        /// on the given layer, stores it and returns its uid.
        /// </summary>
        private Guid SaveMaket(int idLayer = 2)
        {
            IGenObject station = _db.Model.GetModesTimeSlice(Day, 0).FindGenObjectByIdInner(10);
            foreach (IGenObject obj in station.GetFlatList())
                obj.IncludeInMaket = true;
            List<Guid> uids;
            _db.Model.UpdateMakets(_db.Model.CreateMaket53500(new[] { new QuerySaveMaket { date = Day, idArea = 0, idLayer = idLayer, rootObjects = new[] { station } } },
                out uids, ValueSource.Client, "ГЭС-1"));
            return uids.Single();
        }

        /// <summary>
        /// Requires a single root, then walks the tree depth-first and returns the first node with
        /// that name that is not a parameter entry.
        /// </summary>
        private static IChangedGenObject Node(IList<IChangedGenObject> tree, string name)
        {
            Assert.Single(tree);
            Func<IChangedGenObject, IEnumerable<IChangedGenObject>> flat = null;
            // flat is declared before it is assigned so that the lambda can call itself.
            flat = n => new[] { n }.Concat(n.Children.SelectMany(flat));
            return flat(tree[0]).First(n => n.Name == name && !(n is VarParamChanged));
        }

        private static VarParamChanged Param(IChangedGenObject node, string name)
        {
            return node.Children.OfType<VarParamChanged>().Single(n => n.Name == name);
        }

        /// <summary>
        /// Stores 40 for object 13, parameter 1, at 2026-12-10 00:00. The tests below expect this
        /// to differ from ГА-2's maket value from point 3 on.
        /// </summary>
        private void ChangeGa2Power()
        {
            Sql("INSERT INTO modes_varval VALUES (13,1,2,1,'2026-12-10 00:00','40',false,1,NULL)");
        }

        [Fact]
        public void ReceivedMaketChangesAreComparedWithTheDay()
        {
            Guid mrid = SaveMaket();
            ChangeGa2Power();
            // все характеристики объектов с парами значений; изменена - только мощность ГА-2 с точки 3
            IList<IChangedGenObject> tree = _analitic.GetMaketReceivedChanges(new List<string> { "ГЭС-1" }, Day, mrid, 0);
            // ГА-1's P has one pair per hour, 24 in all, and none of them differ.
            Assert.Equal(24, Param(Node(tree, "ГА-1"), "P").Count);
            Assert.False(Param(Node(tree, "ГА-1"), "P").IsChanged);
            VarParamChanged p = Param(Node(tree, "ГА-2"), "P");
            Assert.True(p.IsChanged);
            // Points 3 to 23 differ: Range(3, 21) yields 21 indices. At point 3 the day holds 40
            // against 30 in the maket.
            Assert.Equal(Enumerable.Range(3, 21), p.Values.Where(n => !Equals(n.BaseValue, n.MaketValue)).Select(n => n.Index));
            Assert.Equal(new object[] { 40.0, 30.0 }, new[] { p.Values[3].BaseValue, p.Values[3].MaketValue });
        }

        [Fact]
        public void UnsentChangesAreCountedFromTheLastSentMaket()
        {
            List<string> stations = new List<string> { "ГЭС-1" };
            // нет отправленного макета: все значения станции - неотправленные (созданный макет не в счёт)
            SaveMaket();
            // With nothing sent, ГА-1 counts as changed, and its first P base value is the day's
            // 50.
            IChangedGenObject ga1 = Node(_analitic.GetNotSendedChangesForStationList(stations, Day, 2, 0, 0), "ГА-1");
            Assert.True(ga1.IsChanged);
            Assert.Equal(50.0, Param(ga1, "P").Values[0].BaseValue);

            // отправленный макет с теми же значениями: изменений нет; после правки - только изменённая характеристика
            Sql("UPDATE modes_makets SET state = 20, dtsent = '2026-12-09 10:00'");
            IList<IChangedGenObject> tree = _analitic.GetNotSendedChangesForStationList(stations, Day, 2, 0, 0);
            Assert.False(tree[0].IsChanged);
            ChangeGa2Power();
            tree = _analitic.GetNotSendedChangesForStationList(stations, Day, 2, 0, 0);
            Assert.False(Node(tree, "ГА-1").IsChanged);
            // After the edit only ГА-2 is changed, and P is its only child, so unchanged
            // parameters are left out.
            Assert.Equal("P", Assert.Single(Node(tree, "ГА-2").Children).Name);
        }

        [Fact]
        public void UnsentChangesHoldTheParametersTheSentMaketLacks()
        {
            // отправленный макет РСВ несёт только мощность: состояние агрегата - неотправленное
            SaveMaket(3);
            Sql("UPDATE modes_makets SET state = 20, dtsent = '2026-12-09 10:00'");
            IChangedGenObject ga1 = Node(_analitic.GetNotSendedChangesForStationList(new List<string> { "ГЭС-1" }, Day, 3, 60, 0), "ГА-1");
            // Статус counts as changed even though nothing was edited, because the sent layer-3
            // maket holds no value to compare it with.
            Assert.True(Param(ga1, "Статус").IsChanged);
        }

        [Fact]
        public void EventsReachBusinessProcessesAfterLayerCacheReset()
        {
            // The catalog for AdapterSecurity is the Database key of the connection string.
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.Db.ConnectionString }["Database"];
            AdapterSecurity security = new AdapterSecurity(_db.Db.ConnectionString, _db.Db, catalog, "Modes.Tests", 30);
            AdapterOptions options = new AdapterOptions(_db.Options);
            AdapterBusinessProcesses bp = new AdapterBusinessProcesses(new BusinessProcessesManagerSql(_db.Db), security, options, _db.MaketList, null);
            ModesApi api = new ModesApi(new ModesUserInfo(security.GetUserByLogin("operator")), _db.Model, _db.MaketList,
                new AdapterEvents(new ManagerEventsSql(_db.Db)), security, null, null, null, null, null, options, bp);
            // Layers are cached: a row inserted directly stays unseen until an NSI save event for
            // Layers is generated, after which the count goes from 3 to 4.
            Assert.Equal(3, api.GetLayersByArea(0).Count());
            Sql("INSERT INTO modes_layers VALUES (5,1,'РСВ-2',90,90,0,2,NULL,NULL)");
            Assert.Equal(3, api.GetLayersByArea(0).Count());
            api.GenerateEvent(new MEventNSIInfo(EventType.DataBaseNSI_SaveNSI) { Type = NSIType.Layers, Tables = new string[0] });
            Assert.Equal(4, api.GetLayersByArea(0).Count());
            bp.Stop();
        }
    }
}
