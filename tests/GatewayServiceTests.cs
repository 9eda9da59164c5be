/*
 * Runs the gateway connection pool the way the server does, against a stub gateway on a free
 * loopback port. The stub serves reply files from a temporary directory and writes each request it
 * receives into its "received" subdirectory. Static initialisers create that directory, start the
 * stub and install a self-signed certificate once per run. Each test's constructor wipes the
 * directory, reseeds the database and points the pool's static managers, API and local parameters
 * at the fresh database. Tests queue work with Pool.ExecuteAsync, then poll events, tables and
 * received files through WaitFor; private queue and tree-cache types are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using Modes.Api;
using Modes.BusinessLogic;
using Modes.BusinessLogic.SOInteraction;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.DataAccess;
using Modes.DataAccess.OriginalsArchive;
using Modes.GatewayStub;
using Xunit;
using Pool = Modes.BusinessLogic.SOInteraction.AGW_ConnectionPoolManager;

namespace Modes.Tests
{
    /// <summary>
    /// Пул соединений со шлюзом СО, как его запускает сервер, против заглушки шлюза на свободном порту
    /// </summary>
    [Collection("db")]
    public class GatewayServiceTests
    {
        /// <summary>
        /// Seeds one gateway, one connection of station ГЭС-1 to it and the maket addressee
        /// SO_MAKET; the constructor replaces {url} with the stub's address. RESTART IDENTITY
        /// resets the tables' sequences, so every test starts from the same ids. The mail test
        /// expects the first of the two mail addressees as the recipient and the second as
        /// Reply-To.
        /// </summary>
        private const string Seed = @"
TRUNCATE modes_gateway, modes_gatewayconnect, modes_certificates, modes_gwobjectusercertificate, modes_maketabonents,
    modes_gateinfrmember, modes_autoupdategw, modes_gatetaskversion, modes_originals, modes_schedule, modes_planversions, modes_planvalues, modes_modules,
    modes_eventparams, modes_event RESTART IDENTITY;
INSERT INTO modes_gateway (idgate, gateurl, description, idarea, mailabonents) VALUES (1, '{url}', 'Шлюз СО', 0, 'maket@so.test;copy@so.test');
INSERT INTO modes_gatewayconnect (clientid, idgate, idgateuri, abonentto, abonentfrom, abonentack, gateusername, gatepassword)
    VALUES ('ГЭС-1', 1, 1, 'SO_DATA', 'GES1', 'SO_ACK', 'ges1', 'secret');
INSERT INTO modes_maketabonents (idgate, date, name) VALUES (1, '2020-01-01', 'SO_MAKET');
INSERT INTO aspnet_usersinroles SELECT '00000000-0000-0000-0000-000000000001', roleid FROM aspnet_roles WHERE rolename IN ('planppd', 'plancontrolps');";

        private static readonly DateTime Day = TestDatabase.Day;
        /// <summary>
        /// Unique per run, so separate runs never share reply or received files; the stub and every
        /// test of the class use this one directory.
        /// </summary>
        private static readonly string Data = Path.Combine(Path.GetTempPath(), "modes_gws_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Bound to port 0 only so the system picks a free port for the stub.
        /// </summary>
        private static readonly TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Static initialisers run in textual order, so Data and Free exist before Start uses them,
        /// and Start has created Data before InstallCertificate writes its files there.
        /// </summary>
        private static readonly string Url = Start();
        /// <summary>
        /// Serial number of the installed certificate, in the form X509Certificate2.SerialNumber
        /// gives it; the constructor grants it to the user for tasks.
        /// </summary>
        internal static readonly string Serial = InstallCertificate();
        // пул создаёт AGW_Model с первым менеджером шлюзов и держит его
        private static GateWayManager Gates;

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own TestDatabase.
        /// </summary>
        private readonly TestDatabase _db = new TestDatabase();

        /// <summary>
        /// The pool's state is static and outlives each test, so every test resets its API,
        /// managers, local parameters, queue length and cache against this instance's database.
        /// Tests in the "db" collection do not run in parallel with each other.
        /// </summary>
        public GatewayServiceTests()
        {
            // Removes the reply files and received requests left by earlier tests; only files are
            // deleted and directories stay.
            foreach (string file in Directory.GetFiles(Data, "*", SearchOption.AllDirectories))
                File.Delete(file);
            Exec(Seed.Replace("{url}", Url));
            // Stores the stub module assembly from the test output folder as module 'calc', bound
            // as the binary @data parameter.
            Exec("INSERT INTO modes_modules (name, dt, module) VALUES ('calc', '2026-01-01', @data)",
                File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Modes.StubModules.dll")));

            // Database name taken from the connection string, passed to AdapterSecurity as its
            // catalog.
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.Db.ConnectionString }["Database"];
            AdapterSecurity security = new AdapterSecurity(_db.Db.ConnectionString, _db.Db, catalog, "Modes.Tests", 30);
            ModesUserInfo user = new ModesUserInfo(security.GetUserByLogin("operator"));
            Gates = Gates ?? new GateWayManager(_db.Db);
            // НСИ, ПГ, обратный ход и макеты ВСВГО; макетов ОУ и РСВ - нет
            Certificate(Serial, 0, 1, 2, 5);
            ManagerBack53500 versions = new ManagerBack53500(_db.Db);
            AdapterOptions options = new AdapterOptions(_db.Options);
            // The API that the pool gets through GetMODESApi is built over the same database and
            // the same GateWayManager as the pool itself.
            ModesApi api = new ModesApi(user, _db.Model, _db.MaketList, new AdapterEvents(new ManagerEventsSql(_db.Db)), security,
                new AdapterModules(new ManagerModulesSql(_db.Db)), new AdapterPlan(new ManagerPlan(_db.Db)), Gates, versions, new ManagerOriginalsArchiveSQL(_db.Db),
                options, new AdapterBusinessProcesses(new BusinessProcessesManagerSql(_db.Db), security, options, _db.MaketList, null));
            Pool.GetMODESApi = () => api;
            Pool.SetManagers(null, Gates, null, null, new ManagerModulesSql(_db.Db), new ManagerPlan(_db.Db), _db.Options, versions, null);
            Pool.SetLocalParam(new LocalParams { UI = user });
            Pool.SetQueueLength(2);
            // Drops data cached from the previous test; the certificate test calls it again after
            // changing rights, so the pool sees the change.
            Pool.ClearCache(null);
        }

        /// <summary>
        /// Fills the private SQueue with 300 tasks of random priority, starting 10 to 14 minutes
        /// ahead. It checks that the list is ordered by ExecuteOff and, within equal ExecuteOff, by
        /// Priority; the fixed seed 5 makes the sequence repeatable.
        /// </summary>
        [Fact]
        public void QueueOrdersByStartThenPriorityAndDropsOverdueScheduleTasks()
        {
            Type type = typeof(Pool).GetNestedType("SQueue", BindingFlags.NonPublic);
            object queue = Activator.CreateInstance(type, true);
            long now = Offset(DateTime.UtcNow);
            Random random = new Random(5);
            for (int i = 0; i < 300; i++)
            {
                Priority priority = (Priority)random.Next(3);
                long start = now + 10 + random.Next(5);
                type.GetMethod("Insert").Invoke(queue, new object[] { Task(priority, start, start + 100) });
            }
            var list = (List<Pool.AGW_TaskItem>)type.GetField("Lst", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue);
            // Each task becomes the key ExecuteOff * 10 + priority. Priorities run from 0 to 2, so
            // the key orders exactly like the pair: ExecuteOff 7 with priority 2 gives 72, below
            // 80 for ExecuteOff 8 with priority 0.
            Assert.Equal(list.OrderBy(n => n.ExecuteOff).ThenBy(n => n.Priority).Select(n => n.ExecuteOff * 10 + (int)n.Priority),
                list.Select(n => n.ExecuteOff * 10 + (int)n.Priority));

            // просроченная по расписанию - на следующий период, разовая снимается
            list.Clear();
            Pool.AGW_TaskItem overdue = Task(Priority.Schedule, now - 100, now - 50);
            list.Add(overdue);
            // GetCurrent has two out parameters, which reflection writes back into this array:
            // args[0] gets the task and args[1] the long value. The array is reused for the second
            // call.
            object[] args = { null, 0L };
            type.GetMethod("GetCurrent").Invoke(queue, args);
            Assert.Same(overdue, args[0]);
            // Task gave this schedule task period 10080, so it is moved forward by that many
            // minutes, from now - 100 to now + 9980, and is still returned.
            Assert.Equal(now - 100 + 10080, overdue.ExecuteOff);
            list.Clear();
            // A one-off ReInit whose time has passed is removed instead; the queue ends up empty
            // and the long out value is -1.
            list.Add(new Pool.AGW_ReInit(now - 100, 120, 30, "operator"));
            type.GetMethod("GetCurrent").Invoke(queue, args);
            Assert.Empty(list);
            Assert.Equal(-1L, args[1]);
        }

        /// <summary>
        /// Takes five trees for a day a month back, and all five are different objects, so a tree
        /// lent to one taker is not given to another. After they are released, a tree for Day must
        /// arrive within 20 s on a worker task. The cache therefore has to replace an idle tree of
        /// another day rather than wait.
        /// </summary>
        [Fact]
        public void TreeCacheLendsATreeToOneTakerAndReplacesIdleTreesOfOtherDays()
        {
            Type type = typeof(Pool).GetNestedType("TreeSource", BindingFlags.NonPublic);
            object trees = Activator.CreateInstance(type, 0);
            // GetIGO takes a day and a station name; Release takes the tree's TimeSlice.
            Func<DateTime, IGenObject> take = day => (IGenObject)type.GetMethod("GetIGO").Invoke(trees, new object[] { day, "ГЭС-1" });
            // месяц назад - до выбытия ГА-3: состав оборудования того дня ограничен с обеих сторон
            IGenObject[] taken = Enumerable.Range(0, 5).Select(n => take(Day.AddMonths(-1))).ToArray();
            Assert.Equal(5, taken.Distinct().Count());
            foreach (IGenObject station in taken)
                type.GetMethod("Release").Invoke(trees, new object[] { station.TimeSlice });

            // пять свободных деревьев, ни одно не на этот день
            var today = System.Threading.Tasks.Task.Run(() => take(Day));
            // Wait returns false on timeout instead of hanging, so a blocked GetIGO fails the
            // test.
            Assert.True(today.Wait(20000), "древо на день не выдано за 20 с");
            Assert.Equal("ГЭС-1", today.Result.Name);
        }

        /// <summary>
        /// Inserts three schedule rows for tomorrow's weekday: two 'pg_0' rows at minutes 600 and
        /// 720 and one 'vsvgo' row at 660, then lets a ReInit rebuild the queue. The plan tasks
        /// start a minute after their slots, at 601 and 721. The first ends where the second
        /// starts, the second at minute 2879 (the end of the day after tomorrow), and both name the
        /// day after tomorrow. The back task runs from 661 to 1439 and names tomorrow.
        /// </summary>
        [Fact]
        public void PeriodicRebuildSchedulesPlanAndBackTasksInTheirWeeklyWindows()
        {
            // Schedules are kept in local HQ time, so tomorrow is taken in that zone and every
            // expected time is converted back to system time.
            DateTime tomorrow = TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date.AddDays(1);
            int day = (int)tomorrow.DayOfWeek;
            Exec(string.Format(@"INSERT INTO modes_schedule VALUES (1, 0, {0}, 600, 1, 'pg_0', NULL, 0), (2, 0, {0}, 720, 1, 'pg_0', NULL, 0),
                (3, 1, {0}, 660, 0, 'vsvgo', NULL, 0)", day));

            Pool.ExecuteAsync(new Pool.AGW_ReInit(Offset(DateTime.UtcNow), 120, 30, "operator"));

            WaitFor(() => Queued().OfType<Pool.AGW_BackTask>().Any());
            var plan = Queued().OfType<Pool.AGW_PlanGTask>().OrderBy(n => n.TimeStart).ToArray();
            // local(m) is the queue time, in Offset minutes, of minute m after tomorrow's local
            // midnight.
            Func<double, long> local = minutes => Offset(TimeConverter.LocalHqToSystemEx(tomorrow.AddMinutes(minutes)));
            Assert.Equal(new[] { local(601), local(721) }, plan.Select(n => n.TimeStart));
            Assert.Equal(new[] { local(721), local(2 * 1440 - 1) }, plan.Select(n => n.TimeAbsolutelyEnd));
            Assert.All(plan, n => Assert.Contains(tomorrow.AddDays(1).ToShortDateString(), n.ToString()));
            Pool.AGW_BackTask back = Queued().OfType<Pool.AGW_BackTask>().Single();
            Assert.Equal(local(661), back.TimeStart);
            Assert.Equal(local(1439), back.TimeAbsolutelyEnd);
            Assert.Contains(tomorrow.ToShortDateString(), back.ToString());
            // Besides the scheduled tasks, the rebuild leaves exactly two NSI or ReInit tasks in
            // the queue.
            Assert.Equal(2, Queued().Count(n => n is Pool.AGW_NSITask || n is Pool.AGW_ReInit));
            // A GateWayManager given an address reports it as the gateway URL in place of the
            // seeded stub address.
            Assert.Equal("http://10.1.1.1/", new GateWayManager(_db.Db, "http://10.1.1.1/").GetGates().MODES_GateWay.First().gateURL);
        }

        /// <summary>
        /// A version-only query reports plan version 18:00 in event 854's Version parameter. The
        /// data fetch stores a version row with acclevel 0 for gate task 1, the value 55 under a
        /// version received at 18:00, originals of types 1 and 100, a signed request and an
        /// acknowledgement. Once a stored version equals the gateway's, the data request is
        /// skipped.
        /// </summary>
        [Fact]
        public void PlanGraphVersionsThenFetchedStoredAndAcknowledged()
        {
            Reply("pg_info.xml", "<pg_info><pg_date date=\"{datetime}\" plan0=\"2026-12-09T18:00:00\"/></pg_info>");
            Reply("pg_data_0.xml", "<pg_data synczone=\"first\" plantype=\"0\" version=\"2026-12-09T18:00:00\">" +
                "<pg_dataitem objectid=\"ГА-1\" objecttype=\"2\" factorid=\"1\" dt=\"2026-12-10T01:00:00\" value=\"55\"/></pg_data>");

            Pool.ExecuteAsync(PlanTask(false));
            WaitFor(() => Messages(854).Count == 1);
            Assert.StartsWith(TestDatabase.At("2026-12-09T18:00:00"), Param(854, "Version"));

            Pool.ExecuteAsync(PlanTask(true));
            WaitFor(() => Count("SELECT count(*) FROM modes_gatetaskversion WHERE gatetask = 1 AND acclevel = 0") == 1);
            Assert.Equal(1, Count("SELECT count(*) FROM modes_planvalues JOIN modes_planversions P ON P.id = idversion WHERE dtrecived = '2026-12-09 18:00' AND value = 55"));
            Assert.Equal(new[] { 1, 100 }, Column<int>("SELECT type FROM modes_originals ORDER BY type"));
            XmlDocument data = Received("pg_data_0").Single();
            Assert.Equal(TestDatabase.At("2026-12-10T00:00:00"), data.DocumentElement.GetAttribute("datetime"));
            // CheckSignature with no arguments verifies with the key carried in the Signature
            // element itself.
            SignedXml signed = new SignedXml(data);
            signed.LoadXml((XmlElement)data.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            Assert.True(signed.CheckSignature());
            // The first child node's text holds the addressee line; the acknowledgement goes to
            // SO_ACK, the connection's abonentack in the seed.
            Assert.Contains("To: SO_ACK", Received("acknowledge_pg").Single().FirstChild.Value);

            // версия станции совпадает с версией на шлюзе: график не запрашивается
            PlanVersion("0");
            Pool.ExecuteAsync(PlanTask(true));
            WaitFor(() => Messages(856).Count == 1);
            Assert.Contains("актуальны", Messages(856).Single());
            // Still only the one pg_data request from the earlier fetch.
            Assert.Single(Received("pg_data_0"));
        }

        /// <summary>
        /// The version query reports version 20:00 in event 954. The fetch raises event 951 for
        /// client ГЭС-1, stores one original of type 4 and two of type 200, and sends two
        /// acknowledgements. It leaves version rows for gate task 2 as inner/acclevel pairs "0 0",
        /// "10 0" and "10 -", the last with acclevel NULL. Afterwards GetTargetAcc returns nothing
        /// for ГЭС-1.
        /// </summary>
        [Fact]
        public void BackDataVersionsThenFetchedStoredAndAcknowledgedPerConnectionAndStation()
        {
            Reply("back_info.xml", "<back_info><back_infoitem date=\"{datetime}\" type=\"0\" version=\"2026-12-09T20:00:00\"/></back_info>");
            Reply("back_data_0.xml", "<m53500 clientid=\"ГЭС-1\" type=\"vsvgo\" version=\"2026-12-09T20:00:00\"><station id=\"ГЭС-1\" dt=\"2026-12-10T01:00:00\"/></m53500>");

            Pool.ExecuteAsync(BackTask(false));
            WaitFor(() => Messages(954).Count == 1);
            Assert.StartsWith(TestDatabase.At("2026-12-09T20:00:00"), Param(954, "Version"));

            Pool.ExecuteAsync(BackTask(true));
            WaitFor(() => Messages(951).Count == 1);
            Assert.Equal("ГЭС-1", Param(951, "clientId"));
            Assert.Equal(new[] { 4, 200, 200 }, Column<int>("SELECT type FROM modes_originals ORDER BY type"));
            Assert.Equal(2, Received("acknowledge_back").Count);
            Assert.Equal(new[] { "0 0", "10 0", "10 -" }, Column<string>(
                "SELECT \"inner\" || ' ' || COALESCE(acclevel::text, '-') FROM modes_gatetaskversion WHERE gatetask = 2 ORDER BY \"inner\", acclevel"));
            Assert.Empty(new ManagerBack53500(_db.Db).GetTargetAcc("ГЭС-1;"));
        }

        /// <summary>
        /// An error message in place of back data gives event 955 with its text; nothing goes to
        /// originals and no acknowledgement is sent.
        /// </summary>
        [Fact]
        public void BackSoErrorReplyIsReportedAndNotStored()
        {
            Reply("back_data_0.xml", "<message iserror=\"1\" text=\"Данные не готовы\"/>");

            Pool.ExecuteAsync(BackTask(true, true));

            WaitFor(() => Messages(955).Count == 1);
            Assert.Contains("Данные не готовы", Messages(955).Single());
            Assert.Equal(0, Count("SELECT count(*) FROM modes_originals"));
            Assert.Empty(Received("acknowledge_back"));
        }

        /// <summary>
        /// On acceptance, a signed request goes to SO_MAKET, the state becomes sent, the gateway's
        /// text is saved as MPPMReply and one SO_SendVsvgo original is kept.
        /// </summary>
        [Fact]
        public void MaketIsSentByGatewayWithItsStateAndGateAnswer()
        {
            Reply("m53500.xml", "<reply text=\"Макет принят\"/>");
            // SaveMaket builds a fresh maket of the whole station for Day and returns its id.
            Guid mrid = SaveMaket();

            SendMaket(mrid, SendType.SO);

            // Waits on the originals count, then reloads the maket to read its state and reply.
            WaitFor(() => Count("SELECT count(*) FROM modes_originals") == 1);
            MaketListDataSet.MODES_MaketsRow maket = Maket(mrid);
            Assert.Equal(StatePosted.sent, ManagerMaketList.ConvertMaketStateToStatePosted(maket.state));
            Assert.Equal("Макет принят", maket.MPPMReply);
            Assert.Equal((int)OriginalStorageType.SO_SendVsvgo, Column<int>("SELECT type FROM modes_originals").Single());
            XmlDocument sent = Received("m53500").Single();
            Assert.Contains("To: SO_MAKET", sent.FirstChild.Value);
            Assert.NotNull(sent.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);

            // отказ СО: состояние - ошибка, ошибки объектов (без характеристики) - в ответе, отказ - в оригиналах
            Reply("m53500.xml", "<message iserror=\"1\" text=\"Макет отклонён\"><inputerror objid=\"ГА-1\" dt=\"2026-12-10T01:00:00\" message=\"нет значения\"/></message>");
            mrid = SaveMaket();
            SendMaket(mrid, SendType.SO);
            WaitFor(() => Count("SELECT count(*) FROM modes_originals") == 2);
            maket = Maket(mrid);
            Assert.Equal(StatePosted.needAdjust, ManagerMaketList.ConvertMaketStateToStatePosted(maket.state));
            Assert.Contains("Макет отклонён", maket.MPPMReply);
            Assert.Contains("объект 'ГА-1'(pId=) за", maket.MPPMReply);
            Assert.Contains((int)OriginalStorageType.SO_RefusedSent, Column<int>("SELECT type FROM modes_originals"));
        }

        /// <summary>
        /// A local SMTP sink receives the maket: recipient and Reply-To come from the seeded
        /// addressees and the body carries an attachment. The maket ends as sent with the reply
        /// "Отправлено по почте" and one SendVsvgoMail original.
        /// </summary>
        [Fact]
        public void MaketIsSentByMailToTheSmtpServer()
        {
            using (SmtpSink smtp = new SmtpSink())
            {
                // The SMTP server, port and sender are read from modes_autoupdategw, so this row
                // points mail at the sink's port.
                Exec("INSERT INTO modes_autoupdategw (maketmailsmtpserver, maketmailsmtpport, maketmailfrom) VALUES ('127.0.0.1', " + smtp.Port + ", 'modes@test.ru')");
                Guid mrid = SaveMaket();

                SendMaket(mrid, SendType.MAIL);

                WaitFor(() => Count("SELECT count(*) FROM modes_originals") == 1);
                // Sessions is filled by the sink's own thread, so it is read under the same lock.
                WaitFor(() => { lock (smtp.Sessions) return smtp.Sessions.Count == 1; });
                string mail = smtp.Sessions[0];
                Assert.Contains("RCPT TO:<maket@so.test>", mail);
                Assert.Contains("Reply-To: copy@so.test", mail);
                Assert.Contains("content-disposition: attachment", mail, StringComparison.OrdinalIgnoreCase);
                Assert.Equal(StatePosted.sent, ManagerMaketList.ConvertMaketStateToStatePosted(Maket(mrid).state));
                Assert.Equal("Отправлено по почте", Maket(mrid).MPPMReply);
                Assert.Equal((int)OriginalStorageType.SendVsvgoMail, Column<int>("SELECT type FROM modes_originals").Single());
            }
        }

        /// <summary>
        /// A direct SendAccTask stores an original of type 200 and sends a back acknowledgement
        /// with subdatatype 0. A plan version with acclevel NULL then makes GetTargetAcc return one
        /// pending entry. After the receipt loop starts, a plan task fails at the gateway; the
        /// pending receipt is then sent, its row gets acclevel 0 and GetTargetAcc is empty.
        /// </summary>
        [Fact]
        public void ReceiptIsSentAndPendingOnesByTheLoopThatAFailedPlanTaskWakes()
        {
            Pool.ExecuteAsync(new Pool.AGW_SendAccTask(Day, 0, GateTasks.Backup, "ГЭС-1", "operator", 1));
            WaitFor(() => Count("SELECT count(*) FROM modes_originals WHERE type = 200") == 1);
            Assert.Equal("0", Received("acknowledge_back").Single().DocumentElement.GetAttribute("subdatatype"));

            PlanVersion("NULL");
            Assert.Single(new ManagerBack53500(_db.Db).GetTargetAcc("ГЭС-1;"));
            // The loop is started before the plan task, so that task's end can wake it.
            Pool.StartSendAcc();
            // цикл квитанций будит завершение задачи ПГ, здесь - с ошибкой шлюза
            Reply("pg_data.fault", "Очередь шлюза недоступна");
            // With this fault reply in place, the forced data fetch ends in event 856 carrying the
            // text, and no plan version is stored.
            Pool.ExecuteAsync(PlanTask(true, true));
            WaitFor(() => Messages(856).Count == 1);
            Assert.Contains("Очередь шлюза недоступна", Messages(856).Single());
            Assert.Equal(0, Count("SELECT count(*) FROM modes_planversions"));

            WaitFor(() => Count("SELECT count(*) FROM modes_gatetaskversion WHERE acclevel = 0 AND \"inner\" = 10") == 1);
            Assert.Empty(new ManagerBack53500(_db.Db).GetTargetAcc("ГЭС-1;"));
            Assert.Equal(TestDatabase.At("2026-12-10T00:00:00"), Received("acknowledge_pg").Single().DocumentElement.GetAttribute("datetime"));
        }

        // Отмена - Thread.Abort потока. Задача ждёт без своих catch: под Mono прерывание, пойманное catch задачи шлюза, не
        // возобновляется, если поток уже ловил исключение не глубже (порог прерывания Mono)
        [Fact]
        public void OnDemandTaskReportsProgressAndIsCancelled()
        {
            // The list is written from the pool's thread, so every access locks it.
            List<string> progress = new List<string>();
            Action<int, string> notify = (stage, text) => { lock (progress) progress.Add(stage + " " + text); };
            // The task holds the callback only through a WeakReference, so GC.KeepAlive below
            // keeps notify alive until the progress has been checked.
            WaitingTask task = new WaitingTask { Notify = new WeakReference(notify) };

            Pool.ExecuteAsync(task);
            WaitFor(() => { lock (progress) return progress.Count > 0; });
            // Cancels only after the first progress report, so the task is already inside its
            // endless sleep.
            task.CancelAsync();

            // The cancellation reaches the database through GetExternalError, which WaitingTask
            // turns into event 856.
            WaitFor(() => Messages(856).Contains("отмена выполнения"));
            Assert.Equal("50 ожидание отмены", progress.Single());
            GC.KeepAlive(notify);
            // A following version query that ends in event 855 shows the pool runs tasks again
            // after the cancelled one.
            Reply("pg_info.xml", "<pg_info/>");
            Pool.ExecuteAsync(PlanTask(false));
            WaitFor(() => Messages(855).Count == 1);
        }

        /// <summary>
        /// The plan task's right now names serial 0BADC0DE, which no certificate in the store has.
        /// After the cache is cleared, the task ends in event 856 naming the user and the stub gets
        /// no pg_info request.
        /// </summary>
        [Fact]
        public void RequestOfAUserWithoutHisCertificateInTheStoreIsRefused()
        {
            Certificate("0BADC0DE", 1);
            Pool.ClearCache(null);

            Pool.ExecuteAsync(PlanTask(false));

            WaitFor(() => Messages(856).Count == 1);
            Assert.Contains("Нет сертификата пользователя 'operator'", Messages(856).Single());
            Assert.Empty(Received("pg_info"));
        }

        /// <summary>
        /// Binding ГЭС-1 to gateway 2 makes connection 1 unusable, so the query ends in event 855
        /// about missing rights and no request reaches the stub.
        /// </summary>
        [Fact]
        public void ConnectionMarkedUnusableIsNotUsedThoughItHasTheTaskCertificate()
        {
            // станция закреплена за другим шлюзом: подключение через шлюз 1 непригодно
            Exec("INSERT INTO modes_gateinfrmember (name, gate) VALUES ('ГЭС-1', 2)");

            Pool.ExecuteAsync(PlanTask(false));

            WaitFor(() => Messages(855).Count == 1);
            Assert.Contains("нет прав на получение ПГ", Messages(855).Single());
            Assert.Empty(Received("pg_info"));
        }

        // сертификат CN=Modes test с номером serial - пользователю operator подключения ГЭС-1 на задачи tasks, как в конфигурации шлюзов
        private void Certificate(string serial, params int[] tasks)
        {
            // Works through AGW_Model on the shared Gates: registers the certificate, then gives
            // user operator that certificate for each listed task of connection 1. Both calls must
            // report Completed, and task numbers are cast to GateTasks.
            AGW_Model model = new AGW_Model(Gates);
            Assert.True(model.SetCertificate(new[] { new TC("CN=Modes test", serial, "тестовый") }).Completed);
            User_Task_Certificates rights = new User_Task_Certificates("operator");
            foreach (int task in tasks)
                rights.SetCertificate(new TC("CN=Modes test", serial, null) { Task = (GateTasks)task });
            Assert.True(model.UpdateUserRight(new[] { new GateUserUpdater { Id = 1, UsersSertificate = new[] { rights } } }, "operator").Completed);
        }

        private static Pool.AGW_PlanGTask PlanTask(bool getData, bool allForced = false)
        {
            // Forced-priority plan task of type R for Day; with getData false it only asks
            // versions (event 854), with true it also fetches data.
            return new Pool.AGW_PlanGTask(getData, allForced, Day, PlanType.R, 1, null, Priority.Forced, 0, 0, -1, -1, "operator");
        }

        private static Pool.AGW_BackTask BackTask(bool getData, bool allForced = false)
        {
            // Same shape for back data of the Vsvgo task type; events 954 and 951 mark the two
            // modes.
            return new Pool.AGW_BackTask(getData, allForced, Day, ModesTaskType.Vsvgo, 1, null, Priority.Forced, 0, 0, -1, -1, "operator");
        }

        private static Pool.AGW_TaskItem Task(Priority priority, long start, long end)
        {
            // Queue-test task with the given priority and window: schedule tasks get period 10080
            // and the rest -1, which decides whether GetCurrent reschedules or drops them when
            // overdue.
            return new Pool.AGW_PlanGTask(true, false, Day, PlanType.R, 1, null, priority, start, end, 20, priority == Priority.Schedule ? 10080 : -1, "operator");
        }

        private void PlanVersion(string accLevel)
        {
            // Version row for gate task 1 and ГЭС-1 equal to the stub's 18:00 version, with inner
            // 10. accLevel goes in as SQL text, so both "0" and "NULL" fit: "0" makes the plan
            // data current, "NULL" leaves a receipt pending.
            Exec("INSERT INTO modes_gatetaskversion (gatetask, xtask, clientid, dttarget, version, idgate, \"inner\", acclevel) VALUES (1, 0, 'ГЭС-1', '2026-12-09 21:00', '2026-12-09 18:00', 1, 10, " + accLevel + ")");
        }

        private MaketListDataSet.MODES_MaketsRow Maket(Guid mrid)
        {
            // Reloads the maket row by id so state and reply written by the pool are seen.
            return _db.MaketList.GetMakets(new[] { mrid }, false).MODES_Makets[0];
        }

        private static void SendMaket(Guid mrid, SendType type)
        {
            Pool.ExecuteAsync(new Pool.AGW_MaketSendTask(mrid, type, true, "operator", true));
        }

        private Guid SaveMaket()
        {
            // Marks every object of the Day station tree as included, so the maket covers the
            // whole station.
            IGenObject station = _db.Model.GetModesTimeSlice(Day, 0).GenTree.Single();
            foreach (IGenObject obj in station.GetFlatList())
                obj.IncludeInMaket = true;
            List<Guid> uids;
            _db.Model.UpdateMakets(_db.Model.CreateMaket53500(new[] { new QuerySaveMaket { date = Day, idArea = 0, idLayer = 2, rootObjects = new[] { station } } },
                out uids, ValueSource.Client, "ГЭС-1"));
            // Single fails unless exactly one maket id came back.
            return uids.Single();
        }

        private static List<Pool.AGW_TaskItem> Queued()
        {
            // The pool's static queue and lock object are private, so both are reached by
            // reflection. The list is copied under the lock, giving the test a snapshot while the
            // pool keeps changing it.
            object queue = typeof(Pool).GetField("TaskQueue", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (typeof(Pool).GetField("TaskLocker", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                return ((List<Pool.AGW_TaskItem>)queue.GetType().GetField("Lst", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(queue)).ToList();
        }

        private static long Offset(DateTime utc)
        {
            // Whole minutes since 2011-01-01, truncated by the cast: 2011-01-01 01:30:59 gives 90.
            // The tests compare task times in these units.
            return (long)(utc - new DateTime(2011, 1, 1)).TotalMinutes;
        }

        private static void WaitFor(Func<bool> done)
        {
            // Polls every 50 ms; the assertion fails the test once 20 s pass without done()
            // turning true.
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 20000, "задача не завершилась за 20 с");
                Thread.Sleep(50);
            }
        }

        private void Exec(string sql, byte[] data = null)
        {
            // SQL passes through TestDatabase.At like the reply texts; data, when given, binds as
            // the binary parameter @data.
            DbCommand cmd = _db.Db.GetSqlStringCommand(TestDatabase.At(sql));
            if (data != null)
                _db.Db.AddInParameter(cmd, "@data", DbType.Binary, data);
            _db.Db.ExecuteNonQuery(cmd);
        }

        private long Count(string sql)
        {
            // Convert.ToInt64 takes whatever integer type count(*) comes back as.
            return Convert.ToInt64(_db.Db.ExecuteScalar(_db.Db.GetSqlStringCommand(TestDatabase.At(sql))));
        }

        private List<T> Column<T>(string sql)
        {
            // Unlike Exec and Count, no At here. The cast unboxes, so T must be the column's exact
            // runtime type, such as int for an integer column and string for text.
            return _db.Db.ExecuteDataSet(_db.Db.GetSqlStringCommand(sql)).Tables[0].Rows.Cast<DataRow>().Select(n => (T)n[0]).ToList();
        }

        private List<string> Messages(int evid)
        {
            // No ORDER BY, so messages of several events come in no fixed order.
            return Column<string>("SELECT message FROM modes_event WHERE evid = " + evid);
        }

        private string Param(int evid, string name)
        {
            // Maps parameter names to values through modes_eventtypeparams; Single needs exactly
            // one matching value.
            return Column<string>(string.Format(@"SELECT P.value FROM modes_eventparams P JOIN modes_event E ON E.id = P.idevent
                JOIN modes_eventtypeparams T ON T.idevent = E.evid AND T.id = P.idparam WHERE E.evid = {0} AND T.name = '{1}'", evid, name)).Single();
        }

        private static void Reply(string name, string text)
        {
            // Writes the reply file that the stub serves for that name; the text passes through At
            // first, like the SQL.
            File.WriteAllText(Path.Combine(Data, name), TestDatabase.At(text));
        }

        private static List<XmlDocument> Received(string name)
        {
            // Each received request of that name is loaded as XML, sorted by file name.
            return Directory.GetFiles(Path.Combine(Data, "received"), "*_" + name + ".xml").OrderBy(n => n).Select(n =>
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(n);
                return doc;
            }).ToList();
        }

        private static string Start()
        {
            Directory.CreateDirectory(Data);
            Free.Start();
            int port = ((IPEndPoint)Free.LocalEndpoint).Port;
            // Stopping the listener frees the chosen port for the stub, which then gets it along
            // with the data directory.
            Free.Stop();
            new Gateway(port, Data).Start();
            return "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Reports stage 50, then sleeps until its thread is cancelled; its error becomes event
        /// 856, so the cancellation can be awaited.
        /// </summary>
        private sealed class WaitingTask : Pool.AGW_TaskItem
        {
            public WaitingTask() : base(Priority.Forced, Day, 0, 0, -1, -1, "operator") { }

            public override Pool.ResultTaskOperate ExecuteOperation()
            {
                SendNotify("ожидание отмены", 50);
                Thread.Sleep(Timeout.Infinite);
                return null;
            }

            internal override List<Modes.NetAccess.MEvent> GetExternalError(string ErrorText)
            {
                return new List<Modes.NetAccess.MEvent> { new Modes.NetAccess.MEventPG(856) { Day = Day, Message = ErrorText } };
            }
        }

        // самоподписанный сертификат с закрытым ключом и новым номером - в хранилище My, как сертификат сервера (certmgr, README);
        // HOME хоста тестов - tests/obj/home (mono.runsettings); возвращает серийный номер
        private static string InstallCertificate()
        {
            // This 2048-bit key both signs the certificate and goes into the PKCS#12 file with it.
            RSA rsa = new RSACryptoServiceProvider(2048);
            byte[] serial = Guid.NewGuid().ToByteArray().Take(8).ToArray();
            // Clearing the top bit keeps the DER integer serial positive.
            serial[0] &= 0x7f;
            // Issuer equals subject and the same key signs, so the certificate is self-signed.
            var builder = new Mono.Security.X509.X509CertificateBuilder(3) { SerialNumber = serial, IssuerName = "CN=Modes test",
                SubjectName = "CN=Modes test", NotBefore = DateTime.UtcNow.AddDays(-1), NotAfter = DateTime.UtcNow.AddYears(1), SubjectPublicKey = rsa, Hash = "SHA256" };
            byte[] cer = builder.Sign(rsa);
            var p12 = new Mono.Security.X509.PKCS12 { Password = string.Empty };
            p12.AddCertificate(new Mono.Security.X509.X509Certificate(cer));
            p12.AddPkcs8ShroudedKeyBag(rsa);
            string cerFile = Path.Combine(Data, "modes.cer"), p12File = Path.Combine(Data, "modes.p12");
            File.WriteAllBytes(cerFile, cer);
            File.WriteAllBytes(p12File, p12.GetBytes());
            // certmgr first adds the certificate to store My, then imports its private key from
            // the PKCS#12 file.
            foreach (string args in new[] { "-add -c My " + cerFile, "-importKey -c -p \"\" My " + p12File })
                using (Process certmgr = Process.Start(new ProcessStartInfo("certmgr", args) { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    // Output is read to the end before waiting, so a full pipe cannot stall
                    // certmgr.
                    certmgr.StandardOutput.ReadToEnd();
                    certmgr.WaitForExit();
                }
            // Serial number in the form X509Certificate2 reports it, which Certificate grants to
            // the user.
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(cer).SerialNumber;
        }

        // сервер SMTP на свободном порту: принимает всё и записывает сеансы
        private sealed class SmtpSink : IDisposable
        {
            /// <summary>
            /// Port 0 picks a free port; Port reads it back after Start.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Sessions = new List<string>();

            public SmtpSink()
            {
                listener.Start();
                // A background thread does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

            /// <summary>
            /// Serves one client at a time. In command mode each line gets 250, or 354 for DATA,
            /// which switches to data mode; in data mode lines get no answer until ".", which gets
            /// 250 and returns to command mode. Example: MAIL FROM gets 250, DATA gets 354, body
            /// lines are silent, "." gets 250 and QUIT gets 221 before the session text is stored.
            /// </summary>
            private void Serve()
            {
                try
                {
                    while (true)
                        using (TcpClient client = listener.AcceptTcpClient())
                        {
                            StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                            StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                            StringBuilder session = new StringBuilder();
                            bool data = false;
                            writer.WriteLine("220 modes-test");
                            // QUIT or a closed connection ends the session; the QUIT line itself
                            // is not recorded.
                            for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                            {
                                session.AppendLine(line);
                                if (!data || line == ".")
                                    writer.WriteLine(line.StartsWith("DATA") ? "354 end with ." : "250 OK");
                                data = data ? line != "." : line.StartsWith("DATA");
                            }
                            writer.WriteLine("221 bye");
                            lock (Sessions)
                                Sessions.Add(session.ToString());
                        }
                }
                catch (Exception)
                {
                    // остановлен
                }
            }

            public void Dispose()
            {
                // Stopping the listener makes AcceptTcpClient throw, and Serve's catch ends the
                // thread.
                listener.Stop();
            }
        }
    }
}
