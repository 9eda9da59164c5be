/*
 * Integration tests that run NSI synchronisation, news and gateway-configuration tasks through the
 * static connection pool, against a seeded PostgreSQL database and two in-process gateway stubs.
 * Each stub serves XML files from its own temp folder on a free loopback port. The stubs are
 * created once with the static fields and shared by every test. The constructor empties both
 * folders, copies the sample gateway XML into them, reseeds the modes_* tables with the stub
 * addresses, and then wires a ModesApi and the data managers into the pool. Each test edits stub
 * files or rows, runs a task inline with ExecuteOperation or queued with ExecuteAsync, and checks
 * the database through Text and Snapshot and the stub requests through Received.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using Modes.Api;
using Modes.BusinessLogic;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.BusinessLogic.SOInteraction;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;
using Modes.DataAccess.OriginalsArchive;
using Modes.DataAccess.GraphInitialization;
using Modes.DataAccess.News;
using Modes.GatewayStub;
using Modes.NetAccess;
using Xunit;
using Pool = Modes.BusinessLogic.SOInteraction.AGW_ConnectionPoolManager;

namespace Modes.Tests
{
    /// <summary>
    /// Задачи НСИ, новостей и конфигурация шлюзов через пул; шлюз 1 - зона 0 (stubs/Gateway/data), шлюз 2 - без зоны (data/zone1)
    /// </summary>
    [Collection("db")]
    public class NsiTests
    {
        /// <summary>
        /// RESTART IDENTITY makes generated keys start again from 1 in every test, which the
        /// expected ids in the assertions rely on. setval moves the objects sequence past the five
        /// explicit ids so objects created by a sync do not collide. generate_series yields nine
        /// rows: for i from 1 to 9, (i + 2) / 3 runs 1,1,1,2,2,2,3,3,3 and (i + 2) % 3 runs 0,1,2
        /// within each group. The placeholders {a}, {b}, {today} and {d} are filled in by the
        /// constructor.
        /// </summary>
        private const string Seed = @"
TRUNCATE modes_objects, modes_constval, modes_objecttypes, modes_objecttypes_params, modes_objecttypesparams_task, modes_objecttypesparams_area,
    modes_params, modes_valuetypes, modes_enumvalues, modes_metadataversion, modes_planfactors, modes_schedule, modes_scheduleversion, modes_modules,
    modes_moduleversion, modes_options, modes_equipmentversion, modes_powerplan, modes_powerplanobj, modes_powerplanvalue, modes_news, modes_newsversion,
    modes_gateway, modes_gatewayconnect, modes_certificates, modes_gwobjectusercertificate, modes_maketabonents, modes_gateinfrmember, modes_autoupdategw,
    modes_eventparams, modes_event RESTART IDENTITY;
INSERT INTO modes_objecttypes VALUES (0,'oes','Энергосистема','oes',NULL,1,NULL), (1,'station','Станция','station',true,1,NULL),
    (2,'section','Секция','section',NULL,1,NULL), (3,'gen','Генератор','gen',NULL,1,NULL);
INSERT INTO modes_valuetypes VALUES (1,'Число','Число'), (101,'Состояние','Состояние');
INSERT INTO modes_enumvalues VALUES (1,101,'Р','Работа',{d},NULL), (2,101,'Рм','Ремонт',{d},NULL);
INSERT INTO modes_params VALUES (1,'P','p',1), (3,'Pmax','pmax',1);
INSERT INTO modes_objecttypes_params VALUES (1,3,1,false,'Мощность',0,{d},NULL,true,false,1,NULL,NULL,false,NULL),
    (2,3,3,true,'Макс. мощность',2,{d},NULL,false,false,1,NULL,NULL,false,NULL),
    (3,1,1,false,'Мощность станции',0,{d},NULL,false,false,1,NULL,NULL,false,NULL);
INSERT INTO modes_objecttypesparams_task SELECT i, (i + 2) / 3, (i + 2) % 3, false FROM generate_series(1, 9) i;
INSERT INTO modes_objecttypesparams_area VALUES (1,1,0,3600), (2,3,0,3600);
INSERT INTO modes_metadataversion VALUES (0,'2026-11-01');
INSERT INTO modes_objects (id, ""inner"", ""order"", name, description, idobjecttype, higher, idarea, dtlive1) VALUES
    (1,1,1,'ОЭС','ОЭС',0,NULL,NULL,{d}), (2,10,1,'ГЭС-1','Станция 1',1,1,0,{d}),
    (3,11,1,'Секция 1','Секция 1',2,10,0,{d}), (4,12,1,'ГА-1','Агрегат 1',3,11,0,{d}),
    (5,13,2,'ГА-2','Агрегат 2',3,11,0,{d});
INSERT INTO modes_constval (idobject, idparam, value, dt) VALUES (4,3,'120',{d}), (5,3,'80',{d});
SELECT setval(pg_get_serial_sequence('modes_objects','id'), 5);
INSERT INTO modes_schedule VALUES (1,0,1,600,1,'pg_0',NULL,0), (2,0,2,720,1,'pg_1',NULL,0);
INSERT INTO modes_scheduleversion VALUES (0,'2026-11-01'), (1,'2026-12-02');
INSERT INTO modes_options VALUES ('LastNSISyncDate','{today}');
INSERT INTO modes_gateway (idgate, gateurl, description, idarea) VALUES (1,'{a}','Шлюз СО 1',0), (2,'{b}','Шлюз СО 2',NULL);
INSERT INTO modes_gatewayconnect (clientid, idgate, idgateuri, abonentto, abonentfrom, abonentack, certnsi)
    VALUES ('ГЭС-2',2,2,'SO2','GES2',NULL,1), ('ГЭС-1',1,1,'SO','GES1','SO_ACK',1);
INSERT INTO modes_gwobjectusercertificate VALUES (1,'operator',0,1), (2,'operator',0,1);
INSERT INTO modes_maketabonents (idgate, date, name) VALUES (1,'2020-01-01','SO_MAKET');
INSERT INTO modes_gateinfrmember VALUES ('ГЭС-1',1);";

        /// <summary>
        /// These folders are static, so they and their contents outlive each test instance, which
        /// is why the constructor has to clear them before every test.
        /// </summary>
        private static readonly string[] Folders = { Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "modes_nsi_" + Guid.NewGuid())).FullName,
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "modes_nsi_" + Guid.NewGuid())).FullName };
        /// <summary>
        /// Static fields initialise in text order, so Folders already exists when Start runs on
        /// each folder. Urls[i] is the address the seed stores for gateway i + 1.
        /// </summary>
        private static readonly string[] Urls = Folders.Select(Start).ToArray();
        /// <summary>
        /// This is midnight of the current day in headquarters local time, converted back to system
        /// time. The sync is expected to write this value as LastNSISyncDate and as the closing
        /// time of retired rows.
        /// </summary>
        private static readonly DateTime Today = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);

        /// <summary>
        /// xUnit builds a new class instance for every test, so the constructor and this field run
        /// per test. The "db" collection keeps these classes from running in parallel on the shared
        /// database.
        /// </summary>
        private readonly TestDatabase _db = new TestDatabase();

        public NsiTests()
        {
            // Folder 0 receives the top-level sample files and folder 1 receives those of the
            // zone1 subfolder. Only *.xml files are copied, and no subfolders are copied.
            string examples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway");
            for (int i = 0; i < 2; i++)
            {
                // This also removes the received subfolder files left by the previous test, so
                // Received sees only the current test's requests.
                foreach (string file in Directory.GetFiles(Folders[i], "*", SearchOption.AllDirectories))
                    File.Delete(file);
                foreach (string file in Directory.GetFiles(i == 0 ? examples : Path.Combine(examples, "zone1"), "*.xml"))
                    File.Copy(file, Path.Combine(Folders[i], Path.GetFileName(file)));
            }
            // {d} becomes the common start of validity for the seeded rows, and {today} is written
            // in the sortable "s" format that the options table holds.
            Exec(Seed.Replace("{a}", Urls[0]).Replace("{b}", Urls[1]).Replace("{today}", Today.ToString("s")).Replace("{d}", "'1999-12-31 21:00'"));
            // This runs after the seed's truncate, so the certificate's key comes from a freshly
            // restarted sequence.
            Exec("INSERT INTO modes_certificates (name, serial) VALUES ('CN=Modes test', '" + GatewayServiceTests.Serial + "')");

            // AdapterSecurity needs the catalog name, so it is read from the Database key of the
            // connection string.
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.Db.ConnectionString }["Database"];
            AdapterSecurity security = new AdapterSecurity(_db.Db.ConnectionString, _db.Db, catalog, "Modes.Tests", 30);
            // The API acts as the seeded operator login, the same login the seeded certificate
            // rights belong to.
            ModesUserInfo user = new ModesUserInfo(security.GetUserByLogin("operator"));
            GateWayManager gates = new GateWayManager(_db.Db);
            ManagerBack53500 versions = new ManagerBack53500(_db.Db);
            ManagerModulesSql modules = new ManagerModulesSql(_db.Db);
            ManagerPlan plan = new ManagerPlan(_db.Db);
            ModesApi api = new ModesApi(user, _db.Model, _db.MaketList, new AdapterEvents(new ManagerEventsSql(_db.Db)), security,
                new AdapterModules(modules), new AdapterPlan(plan), gates, versions, new ManagerOriginalsArchiveSQL(_db.Db),
                new AdapterOptions(_db.Options), new AdapterBusinessProcesses(new BusinessProcessesManagerSql(_db.Db), security,
                    new AdapterOptions(_db.Options), _db.MaketList, null));
            // The pool's API factory, managers, local parameters and cache are global, so every
            // test reassigns them. ClearCache drops connections cached for the previous test's
            // rows and gateways.
            Pool.GetMODESApi = () => api;
            Pool.SetManagers(new ManagerNews(_db.Db), gates, _db.Equipment, _db.Metadata, modules, plan, _db.Options, versions, new ManagerGI(_db.Db));
            Pool.SetLocalParam(new LocalParams { UI = user });
            Pool.SetQueueLength(2);
            Pool.ClearCache(null);
        }

        [Fact]
        public void VersionCheckReportsUpdatesPerStationAndSubsystemAndTheSoError()
        {
            // Gateway 2 answers the version request with an error message instead of versions.
            File.WriteAllText(Path.Combine(Folders[1], "version.xml"), "<message iserror=\"1\" text=\"Шлюз на обслуживании\"/>");

            // The task is queued rather than run inline, so the test has to poll the event table.
            // With getData false only versions are compared, so no model is fetched, as the last
            // assertion checks.
            Pool.ExecuteAsync(Task(false));

            // Reaching seven events is the only signal that the background task has finished.
            WaitFor(() => Text("SELECT count(*) FROM modes_event") == "7");
            // Events with evid 758 carry their subsystem name in parameter 1. There is one event
            // per subsystem of gateway 1, including the station ГЭС-1.
            Assert.Equal("AutoFill,Calc,Check,Model_sz0,Schedule_sz0,ГЭС-1", Text(@"SELECT P.value FROM modes_event E
                JOIN modes_eventparams P ON P.idevent = E.id AND P.idparam = 1 WHERE E.evid = 758 ORDER BY 1"));
            // The error text of gateway 2 arrives in the evid 757 event.
            Assert.Contains("Шлюз на обслуживании", Text("SELECT message FROM modes_event WHERE evid = 757"));
            Assert.Empty(Received(0, "db_model"));
        }

        [Fact]
        public void SyncAppliesNsiThenASecondRunFindsNothingNewAndAForcedOneRefetches()
        {
            // The task runs synchronously, and getData true downloads the data and applies it.
            Pool.ResultTaskOperate result = Task(true).ExecuteOperation();

            Assert.True(result.IsComplete, result.Comment);
            // метаданные обеих зон: новая версия, значение перечисления и характеристика; отброшенное СО значение закрыто
            Assert.Equal("0 2026-12-05 09:00:00,1 2026-12-05 09:00:00", Text("SELECT idarea || ' ' || version FROM modes_metadataversion ORDER BY 1"));
            // The value dropped by the gateway keeps its row and gets Today as its end of
            // validity. The other values keep a null end, shown as "-".
            Assert.Equal("Работа -,Ремонт " + Today.ToString("yyyy-MM-dd HH:mm:ss") + ",Консервация -",
                Text("SELECT description || ' ' || COALESCE(dtlive2::text, '-') FROM modes_enumvalues ORDER BY id"));
            Assert.Equal("0,1", Text("SELECT idtask FROM modes_objecttypesparams_task WHERE idotp = 1 ORDER BY 1"));
            Assert.Equal("1 status 101", Text("SELECT O.defval || ' ' || xmltag || ' ' || idvaluetype FROM modes_params P JOIN modes_objecttypes_params O ON idparam = P.id WHERE P.id = 2"));
            Assert.Equal("0 1,1 1,0 3,1 3,0 4,1 4", Text("SELECT idarea || ' ' || idotp FROM modes_objecttypesparams_area ORDER BY idotp, idarea"));
            // Gateway 2, seeded with a null zone, ends up in zone 1 after the sync.
            Assert.Equal("1", Text("SELECT idarea FROM modes_gateway WHERE id = 2"));
            // расписание первой зоны, модули, графики разворота, версии станций
            Assert.Equal("pg_0 600 ПГ на следующие сутки,vsvgo 1110 Результаты ВСВГО", Text(
                "SELECT uidquery || ' ' || timequery || ' ' || description FROM modes_schedule WHERE idarea = 0 ORDER BY id"));
            Assert.Equal("autofill,calc,check", Text("SELECT name FROM modes_modules WHERE dt = '2026-12-01' AND module IS NOT NULL ORDER BY 1"));
            Assert.Equal("12 0 0,12 60 50,12 120 120", Text(@"SELECT V.""inner"" || ' ' || time || ' ' || value
                FROM modes_powerplan P JOIN modes_powerplanvalue V ON V.idplan = P.id WHERE P.mainobj = 10 ORDER BY time"));
            Assert.Equal("ГЭС-1 2026-12-05 10:00:00", Text("SELECT name || ' ' || version FROM modes_equipmentversion"));
            Assert.Equal("ГЭС-1 1,ГЭС-2 2", Text("SELECT name || ' ' || gate FROM modes_gateinfrmember ORDER BY 1"));
            // реестр: новое значение ГА-1 записано; лицензии нет - прежнее оборудование закрыто, новое отброшено
            Assert.Equal("120,130", Text("SELECT value FROM modes_constval WHERE idobject = 4 ORDER BY dt"));
            // Every seeded object is closed at Today, which Text binds as @day.
            Assert.Equal("ОЭС,ГЭС-1,Секция 1,ГА-1,ГА-2", Text("SELECT name FROM modes_objects WHERE dtlive2 = @day ORDER BY id", Today));
            // Exactly one 757 message is expected, the one reporting equipment outside the
            // licence.
            MEventNSIInfoGW licence = result.ResultMessages.OfType<MEventNSIInfoGW>().Single(n => n.Id == 757);
            Assert.Equal("WrongEQ", licence.SubSystem);
            Assert.EndsWith("не определённое в лицензии: Станция 2;", licence.Message);
            Assert.Equal(Today.ToString("s"), Text("SELECT value FROM modes_options WHERE name = 'LastNSISyncDate'"));
            // Subsystems removes duplicates and sorts them ordinally, so the order is stable for
            // comparison.
            Assert.Equal("AutoFill,Calc,Check,Model_sz0,Model_sz1,Schedule_sz0,ГЭС-1", Subsystems(result, 756));
            Assert.Contains(result.ResultMessages.OfType<MEventNSIInfo>(), n => n.Type == NSIType.NSI && n.DTTarget == Today);

            // вторая синхронизация: версии на шлюзах те же - в базе ничего не меняется
            string before = Snapshot();
            result = Task(true).ExecuteOperation();
            Assert.Equal(before, Snapshot());
            // On the repeat run both gateways' subsystems are reported under 755 instead of 756,
            // and the snapshot is unchanged.
            Assert.Equal("AutoFill,Calc,Check,Model_sz0,Model_sz1,Schedule_sz0,Schedule_sz1,ГЭС-1,ГЭС-2", Subsystems(result, 755));
            // There is still only the schedule request from the first run, because an unchanged
            // version is not fetched again.
            Assert.Single(Received(0, "schedulequery"));

            // принудительная: всё запрашивается заново и записывается то же; расписание второй зоны (её шлюз был без зоны) - впервые
            result = Task(true, true).ExecuteOperation();
            Assert.True(result.IsComplete, result.Comment);
            Assert.StartsWith("AutoFill,Calc,Check,Model_sz0,Model_sz1,Schedule_sz0,Schedule_sz1", Subsystems(result, 756));
            // The calc module has been requested twice, once by the first run and once by the
            // forced run. The unchanged second run requested it zero times.
            Assert.Equal(2, Received(0, "calc").Length);
            Assert.Equal("pg_0 540", Text("SELECT uidquery || ' ' || timequery FROM modes_schedule WHERE idarea = 1"));
            // The zone 1 schedule is the only new row. Deleting it must give back the exact
            // earlier snapshot, which shows the forced rewrite stored identical data.
            Exec("DELETE FROM modes_schedule WHERE idarea = 1");
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void ObjectTypeWithoutXmlTagIsTakenIntoTheMetadata()
        {
            string model = Path.Combine(Folders[0], "db_model.xml");
            // This inserts an object type without an xmltag attribute before the first abonent
            // element. The Replace depends on the sample file having that exact two-space
            // indentation.
            File.WriteAllText(model, File.ReadAllText(model).Replace("  <abonent", "  <objecttype id=\"4\" useInUI=\"1\" name=\"Прочее\" dtlive1=\"1999-12-31T21:00:00\"/>\n  <abonent"));

            Pool.ResultTaskOperate result = Task(true).ExecuteOperation();

            Assert.True(result.IsComplete, result.Comment);
            Assert.Equal("Прочее", Text("SELECT description FROM modes_objecttypes WHERE id = 4"));
            // Parameters must still load after the untagged type has been stored.
            Assert.NotEmpty(new AdapterMetadata(_db.Metadata).GetAllParams());
        }

        [Fact]
        public void ScheduleIsFetchedFromTheGatewayWithTheNewestScheduleVersion()
        {
            // шлюз 2 той же зоны: новее метаданные, старше расписание
            Exec("UPDATE modes_gateway SET idarea = 0 WHERE id = 2");
            File.Copy(Path.Combine(Folders[0], "db_model.xml"), Path.Combine(Folders[1], "db_model.xml"), true);
            // Gateway 2 now reports a later model version and an earlier schedule version than
            // gateway 1.
            File.WriteAllText(Path.Combine(Folders[1], "version.xml"), File.ReadAllText(Path.Combine(Folders[1], "version.xml"))
                .Replace("db_model=\"2026-12-05", "db_model=\"2026-12-06").Replace("schedulequery=\"2026-12-02", "schedulequery=\"2026-11-20"));

            Task(true).ExecuteOperation();

            // The schedule is requested only from gateway 1, the one with the newer schedule
            // version, even though gateway 2 has the newer model.
            Assert.Single(Received(0, "schedulequery"));
            Assert.Empty(Received(1, "schedulequery"));
        }

        [Fact]
        public void StartUpGraphsOfAStationAreKeptAndRefetchedWhenTheGatewayFails()
        {
            // This stores a start-up graph for the station with inner 10 before the sync runs.
            Exec("INSERT INTO modes_powerplan (mainobj, \"order\", type, comment, statecontrolfrom, analyzeparam) VALUES (10, 1, 1, 'прежний', 0, 2)");
            // The psps request to gateway 1 now returns an error.
            File.WriteAllText(Path.Combine(Folders[0], "pspsquery.xml"), "<message iserror=\"1\" text=\"Нет данных\"/>");

            Task(true).ExecuteOperation();

            Assert.Equal("прежний", Text("SELECT comment FROM modes_powerplan"));
            // The start-up graph version stays empty after the failed fetch.
            Assert.Equal("", Text("SELECT COALESCE(versiongi::text, '') FROM modes_equipmentversion"));
        }

        [Fact]
        public void StartUpGraphVersionNotGivenByTheGatewayIsStoredAsNone()
        {
            string version = Path.Combine(Folders[0], "version.xml");
            // This removes the psps version from gateway 1's version answer.
            File.WriteAllText(version, File.ReadAllText(version).Replace(" psps=\"2026-12-05T10:00:00\"", ""));

            Task(true).ExecuteOperation();

            // A version the gateway did not report is stored as a fixed early date, not as the
            // null left after a failed fetch.
            Assert.Equal("1900-02-02 00:00:00", Text("SELECT versiongi::text FROM modes_equipmentversion"));
        }

        [Fact]
        public void NewsErrorIsReportedAndNothingIsSaved()
        {
            // The news item has a uid but no caption, body or other fields.
            File.WriteAllText(Path.Combine(Folders[0], "newsquery.xml"), "<data><newsitem uid=\"5b0e7a52-6a4f-4f7e-9c1e-2f0d1b2c3a41\"/></data>");

            Pool.ResultTaskOperate result = News(true).ExecuteOperation();

            Assert.False(result.IsComplete);
            Assert.Equal(759, result.ResultMessages.Single().Id);
            // Both counts are zero: neither a news version nor LastNewsSyncDate is saved after the
            // error.
            Assert.Equal("0,0", Text("SELECT count(*) FROM modes_newsversion UNION ALL SELECT count(*) FROM modes_options WHERE name = 'LastNewsSyncDate'"));
        }

        [Fact]
        public void NewsVersionsThenDownloadedIntoTheNewsTable()
        {
            // With getData false the task only compares versions and reports one 764 event.
            Pool.ResultTaskOperate result = News(false).ExecuteOperation();
            Assert.Equal("764 Шлюз СО 1 2026-12-08T12:00:00 На шлюзе 'Шлюз СО 1' доступны обновления новостей", Single(result));

            // With getData true the news is downloaded and saved, and one 763 event is reported.
            result = News(true).ExecuteOperation();
            Assert.Equal("763 Шлюз СО 1 2026-12-08T12:00:00 Со шлюза 'Шлюз СО 1' получены новости", Single(result));
            Assert.Equal("Ремонт ВЛ|Плановый ремонт ВЛ 500 кВ 15.12|СО ЕЭС|1|2026-12-08 10:00:00", Text(
                "SELECT caption || '|' || body || '|' || author || '|' || idgate || '|' || published FROM modes_news"));
            Assert.Equal("1 2026-12-08 12:00:00", Text("SELECT idgate || ' ' || version FROM modes_newsversion"));
            Assert.Equal(Today.ToString("s"), Text("SELECT value FROM modes_options WHERE name = 'LastNewsSyncDate'"));
            // запрошены новости за три месяца, шлюз без зоны не опрашивается
            Assert.Contains("datetime=\"" + DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd"), File.ReadAllText(Received(0, "newsquery").Single()));
            // Gateway 2 has no zone, so it gets no version request at all.
            Assert.Empty(Received(1, "version"));

            // The third run reports the news as current and downloads nothing, so newsquery still
            // has one file.
            Assert.Equal("763 Шлюз СО 1 2026-12-08T12:00:00 Новости актуальны", Single(News(true).ExecuteOperation()));
            Assert.Single(Received(0, "newsquery"));
        }

        [Fact]
        public void GatewayConfigurationIsReadAndWrittenThroughThePool()
        {
            // These are the connections visible to operator on Today. The ГЭС-1 client has a
            // single gate.
            GateConnectionParam ges1 = Pool.GetGateWayConnect("operator", null, true, Today).Single(n => n.clientId == "ГЭС-1").Gates.Single();
            Assert.Equal(new[] { "ГЭС-1" }, ges1.SubInfr.Select(n => n.name));
            Assert.True(ges1.CanGroupOperate == true && ges1.IsUseable == true);
            Assert.Equal(GatewayServiceTests.Serial, ges1.CertNSI.Serial);
            // The seeded maket abonent date of gateway 1 is before Today, so it applies and
            // replaces abonentTo.
            Assert.True(ges1.SetMaketAbonetByDate(Today) && ges1.abonentTo == "SO_MAKET");
            Assert.Equal(new[] { "ГЭС-1", "ГЭС-2" }, Pool.GetAllClientId("operator"));
            // This version request sets the baseline before the connection is changed.
            Task(false).ExecuteOperation();

            // подключение меняется, новое - с новым сертификатом; пул сбрасывает кэш подключений
            ges1.abonentTo = "SO_NEW";
            TC cert = new TC("CN=New", "05", "новый") { Task = GateTasks.None };
            GateConnectionParam ges3 = new GateConnectionParam("SO3", "GES3", null, null, ges1.Gate, "u3", "p3", cert, "ГЭС-3", 0);
            ges3.SetCertificateByUser("operator", cert);
            Pool.UpdateGateWayConnect(new[] { ges1, ges3 }, "operator");
            // ГЭС-3 is stored on gateway 1 with the new certificate, whose key is 2.
            Assert.Equal("ГЭС-1 1 SO_NEW 1,ГЭС-2 2 SO2 1,ГЭС-3 1 SO3 2", Text(
                "SELECT clientid || ' ' || idgate || ' ' || abonentto || ' ' || certnsi FROM modes_gatewayconnect ORDER BY clientid"));
            Task(false).ExecuteOperation();
            // The latest version request is addressed to SO_NEW, so the pool did not reuse the
            // connection cached before the update.
            Assert.Contains("To: SO_NEW", File.ReadAllText(Received(0, "version").Last()));

            // права пользователей подключения заменяются целиком
            User_Task_Certificates dispatcher = new User_Task_Certificates("dispatcher");
            dispatcher.SetCertificate(new TC("CN=Modes test", GatewayServiceTests.Serial, null) { Task = GateTasks.Backup });
            AGW_Model model = new AGW_Model(new GateWayManager(_db.Db));
            // The rights of connection 2 are replaced by the single dispatcher entry. Row 3 is
            // operator's right for ГЭС-3, added earlier with its certificate.
            Assert.True(model.UpdateUserRight(new[] { new GateUserUpdater { Id = 2, UsersSertificate = new[] { dispatcher } } }, "operator").Completed);
            Assert.Equal("1 operator 0 1,2 dispatcher 2 1,3 operator 0 2", Text(
                "SELECT gatewaycp || ' ' || \"user\" || ' ' || task || ' ' || certificate FROM modes_gwobjectusercertificate ORDER BY 1"));

            // шлюзы: изменённый и новый (без своего idGate - id адреса)
            List<GateWay> gates = Pool.GetAllGatesLocal();
            gates[1].gateName = "Шлюз второй зоны";
            gates[1].State = DBObjectState.modify;
            Assert.True(Pool.SetAllGates(new[] { gates[1], new GateWay("http://so3/", 1, "Шлюз СО 3", 0, -1, null, null) { State = DBObjectState.New } }).Completed);
            Assert.Equal("1 Шлюз СО 1,2 Шлюз второй зоны,3 Шлюз СО 3", Text("SELECT idgate || ' ' || description FROM modes_gateway ORDER BY id"));

            // сертификаты: описание известного, новый; описания - в запрошенные
            Assert.True(model.SetCertificate(new[] { new TC("CN=Modes test", GatewayServiceTests.Serial, "тестовый"), new TC("CN=Other", "09", "другой") }).Completed);
            // Three certificates remain: the seeded one with its description updated and no
            // duplicate, CN=New from ges3, and CN=Other.
            Assert.Equal("3", Text("SELECT count(*) FROM modes_certificates"));
            SertificatePM[] meta = model.FillCertificateMeta(new[] { new SertificatePM("CN=Modes test", GatewayServiceTests.Serial) });
            // Only one certificate is requested, yet the result carries all three stored
            // certificates with their descriptions.
            Assert.Equal(new[] { "CN=Modes test тестовый", "CN=New новый", "CN=Other другой" }, meta.Select(n => n.Subject + " " + n.description).OrderBy(n => n));

            // подключения на новом шлюзе и на шлюзе, найденном по адресу, - в группе своего шлюза
            Pool.UpdateGateWayConnect(new[] { new GateConnectionParam("SO4", "GES4", null, null, new GateWay("http://so4/", 0, "Шлюз СО 4", 0, -1, null, null), "u4", "p4", cert, "ГЭС-4", 0),
                new GateConnectionParam("SO5", "GES5", null, null, new GateWay(Urls[1], null, "Шлюз СО 2", 0, 0, null, null), "u5", "p5", cert, "ГЭС-5", 0) }, "operator");
            // ГЭС-4 names an unknown address, so gateway row 4 is created with idgate 4. ГЭС-5
            // uses Urls[1] and joins the existing gateway 2.
            Assert.Equal("ГЭС-4 4 4,ГЭС-5 2 2", Text(@"SELECT clientid || ' ' || C.idgate || ' ' || G.idgate FROM modes_gatewayconnect C
                JOIN modes_gateway G ON G.id = C.idgateuri WHERE clientid IN ('ГЭС-4', 'ГЭС-5') ORDER BY 1"));

            // набор шлюзов передаётся между процессами
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, new GateWayManager(_db.Db).GetGateWayData("operator", null, true));
            stream.Position = 0;
            Assert.Equal(4, ((GateWayDataSet)formatter.Deserialize(stream)).MODES_GateWay.Rows.Count);
        }

        [Fact]
        public void StartUpGraphSavedAgainAfterAFailedSaveIsStoredUnderItsNewId()
        {
            var gi = new ManagerGI(_db.Db);
            var plan = new PowerPlanMod(10, 1, 0, "разворот", 0, null, null, 1, null);
            var obj = new PowerPlanObjMod(12);
            obj.AddParam(new PowerPlanObjParamValueMod(60, 50, 1));
            plan.AddObject(obj);
            // второй график не записывается (символ NUL в тексте): запись откатывается целиком
            var plans = new List<PowerPlanMod> { plan, new PowerPlanMod(13, 2, 0, "ошибка\0", 0, null, null, 1, null) };
            // The second plan fails, so the whole call reports failure and nothing is written.
            Assert.False(gi.SetData(plans).Completed);
            plans.RemoveAt(1);
            // After the retry only the first plan is stored, and plan.id equals the id of that
            // stored row.
            Assert.True(gi.SetData(plans).Completed);
            Assert.Equal("12 60 50", Text(@"SELECT V.""inner"" || ' ' || time || ' ' || value FROM modes_powerplan P JOIN modes_powerplanvalue V ON V.idplan = P.id"));
            Assert.Equal(plan.id, gi.GetData().Single().id);
        }

        private void Exec(string sql)
        {
            _db.Db.ExecuteNonQuery(_db.Db.GetSqlStringCommand(sql));
        }

        // значения первого столбца через запятую
        private string Text(string sql, DateTime? day = null)
        {
            // @day is bound only when a day is passed. An empty result yields "", and a null cell
            // also contributes "" because DBNull converts to an empty string.
            DbCommand cmd = _db.Db.GetSqlStringCommand(sql);
            if (day != null)
                _db.Db.AddInParameter(cmd, "@day", DbType.DateTime, day.Value);
            return string.Join(",", _db.Db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>().Select(n => n[0]));
        }

        // содержимое всех таблиц modes_*
        private string Snapshot()
        {
            // Each modes_ table is rendered as XML of its rows cast to text and sorted, and all
            // tables are concatenated in name order. Two snapshots are therefore equal only if
            // every row of every table is equal. The underscore is escaped because LIKE treats a
            // bare _ as any character.
            return Text(@"SELECT string_agg(query_to_xml('SELECT t::text FROM ' || table_name || ' t ORDER BY 1', false, false, '')::text, '' ORDER BY table_name)
                FROM information_schema.tables WHERE table_schema = 'public' AND table_name LIKE 'modes\_%'");
        }

        private static Pool.AGW_NewsTask News(bool getData)
        {
            // Priority is Forced and the login is operator. getData false only checks versions.
            return new Pool.AGW_NewsTask(getData, false, Priority.Forced, 0, 0, -1, -1, "operator");
        }

        private static string Single(Pool.ResultTaskOperate result)
        {
            // The result must hold exactly one message of type MEventNSIInfoGW, or the test fails
            // here. The version is formatted in "s" style.
            MEventNSIInfoGW e = (MEventNSIInfoGW)result.ResultMessages.Single();
            return e.Id + " " + e.SubSystem + " " + e.Version.ToString("s") + " " + e.Message;
        }

        private static Pool.AGW_NSITask Task(bool getData, bool allForced = false)
        {
            // getData chooses between downloading and a version check only. allForced makes every
            // subsystem refetch regardless of its version.
            return new Pool.AGW_NSITask(getData, allForced, Priority.Forced, 0, 0, -1, -1, "operator");
        }

        private static string Subsystems(Pool.ResultTaskOperate result, int id)
        {
            // This keeps the subsystems of gateway messages with the given event id, deduplicated
            // and ordinally sorted so that Cyrillic names come after Latin ones.
            return string.Join(",", result.ResultMessages.OfType<MEventNSIInfoGW>().Where(n => n.Id == id).Select(n => n.SubSystem).Distinct().OrderBy(n => n, StringComparer.Ordinal));
        }

        private static string[] Received(int gate, string name)
        {
            string folder = Path.Combine(Folders[gate], "received");
            // Request files are matched by the suffix "_" + name + ".xml" and sorted by file name.
            // Before any request arrives the folder may not exist, which yields an empty array.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*_" + name + ".xml").OrderBy(n => n).ToArray() : new string[0];
        }

        private static void WaitFor(Func<bool> done)
        {
            // The loop polls every 50 ms and fails the test once 20 seconds have passed.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "задача не завершилась за 20 с");
                System.Threading.Thread.Sleep(50);
            }
        }

        private static string Start(string folder)
        {
            // Binding port 0 makes the OS pick a free loopback port. The listener is stopped at
            // once so the stub can bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new Gateway(port, folder).Start();
            return "http://127.0.0.1:" + port + "/";
        }
    }
}
