/*
 * Exercises AdapterBusinessProcesses against a real database that is reseeded before every test:
 * one process for station 10 on task 0 with three stages whose participants are operator and
 * chief, plus an admin who holds only the bpconfig role. Each test builds its own engine through
 * Start after any extra seeding, and Dispose stops it. One test drives BusinessProcessesManagerSql
 * directly, without an engine. The helpers Block, Lock and Move all target station 10 on Day, and
 * Move takes the user's lock before calling SetBPStationStage. Direct SQL through Sql prepares
 * states such as a process already at a given stage, and it also checks what was persisted.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Modes.BusinessLogic;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.Common;
using Modes.DataAccess;
using Modes.DataAccess.DataSets;
using Modes.NetAccess;
using Xunit;
using RefreshBP = Modes.BusinessLogic.BusinesProcesses.AdapterBusinessProcesses.RefreshBP;

namespace Modes.Tests
{
    /// <summary>
    /// Бизнес-процессы: процесс станции 10 задачи 0, этапы 1 (ввод; operator, chief), 2 (chief), 3 (отправка; operator, chief)
    /// </summary>
    [Collection("db")]
    public class BusinessProcessTests : IDisposable
    {
        /// <summary>
        /// RESTART IDENTITY resets the sequences, so the process head gets id 1 and its stages get
        /// ids 1, 2 and 3 in insert order; the tests use these ids as stage numbers. operator and
        /// chief are bound to station 10 through aspnet_usersinmap. operator sits on stages 1 and
        /// 3, chief on all three, and admin on none, so chief is the only user present on every
        /// stage.
        /// </summary>
        private const string Seed = @"
TRUNCATE modes_process, modes_processhead, aspnet_users, aspnet_usersinroles, aspnet_usersinmap RESTART IDENTITY CASCADE;
INSERT INTO aspnet_users (userid, loweredusername, description) VALUES (gen_random_uuid(), 'operator', 'Оператор'),
    (gen_random_uuid(), 'chief', 'Начальник'), (gen_random_uuid(), 'admin', NULL);
INSERT INTO aspnet_usersinroles SELECT u.userid, r.roleid FROM aspnet_users u, aspnet_roles r
    WHERE (u.loweredusername, r.rolename) IN (('operator', 'planppd'), ('chief', 'planppd'), ('chief', 'setprogram'), ('admin', 'bpconfig'));
INSERT INTO aspnet_usersinmap VALUES ('operator', 10), ('chief', 10);
INSERT INTO modes_processhead (idtask, description, shortname, enabled) VALUES (0, NULL, 'ПБР', true);
INSERT INTO modes_processstation (innerstation, idph, idarea, stationdescriber) VALUES (10, 1, 0, 'ГЭС-1');
INSERT INTO modes_processstage (idph, description, shortname, timelimit, ""order"") VALUES (1, NULL, 'Ввод', 0, 0),
    (1, NULL, 'Согл', 0, 1), (1, NULL, 'Отпр', 0, 2);
INSERT INTO modes_processstagefunction VALUES (1, 1), (2, 0), (3, 2);
INSERT INTO modes_processstageuser (login, idps) VALUES ('operator', 1), ('chief', 1), ('chief', 2), ('operator', 3), ('chief', 3)";

        /// <summary>
        /// Static, so the equipment preparation runs once for the whole class; every later test
        /// reuses it even though its database was reseeded.
        /// </summary>
        private static UtilityEquipments53500 _equipments;

        // ни один слой суток ещё не начался: текущий - первый (задача 0)
        private static readonly DateTime Day = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date.AddDays(2));
        /// <summary>
        /// Fixed maket id shared by SeedProcessAndMaket, Maket and the assertions on
        /// modes_process.mrid.
        /// </summary>
        private static readonly Guid Mrid = new Guid("00000000-0000-0000-0000-0000000000a1");

        private readonly TestDatabase _db;
        private readonly AdapterSecurity _security;
        /// <summary>
        /// Holds the engine built by Start so that Dispose can stop it; it stays null in tests that
        /// never call Start.
        /// </summary>
        private AdapterBusinessProcesses _bp;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts from a freshly seeded
        /// database.
        /// </summary>
        public BusinessProcessTests()
        {
            _db = new TestDatabase();
            Sql(Seed);
            if (_equipments == null)
            {
                _equipments = new UtilityEquipments53500();
                _equipments.PrepEquipments(_db.Metadata, _db.Equipment);
            }
            // The database name is taken from the connection string and passed to AdapterSecurity
            // together with the same connection string and Database object.
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.Db.ConnectionString }["Database"];
            _security = new AdapterSecurity(_db.Db.ConnectionString, _db.Db, catalog, "Modes.Tests", 30);
        }

        public void Dispose()
        {
            if (_bp != null) _bp.Stop();
        }

        private AdapterBusinessProcesses Start()
        {
            // Tests that need extra process rows insert them before calling Start.
            return _bp = new AdapterBusinessProcesses(new BusinessProcessesManagerSql(_db.Db), _security, new AdapterOptions(_db.Options), _db.MaketList, _equipments);
        }

        private object Sql(string sql)
        {
            // Returns the first column of the first row. A PostgreSQL count comes back as long,
            // hence 0L in the assertions, while the integer columns compare as int.
            return _db.Db.ExecuteScalar(_db.Db.GetSqlStringCommand(sql));
        }

        private RefreshBP Block(string user, string session)
        {
            // Every lock in these tests is for station 10 on Day; most callers ignore the returned
            // refresh record.
            return _bp.BlockProcess(10, Day, session, user, null);
        }

        private AdapterBusinessProcesses.BlockResult Lock(string session)
        {
            // Reports who holds the lock on station 10 for Day, as seen from the given session:
            // Type, IsBlock, ThisSession and the holder's UserDesc. A null session inspects the
            // lock without being its owner.
            return _bp.IsStationLockAtDate(10, Day, session);
        }

        private ModesUserInfo User(string login)
        {
            // Wraps the membership user found by login, so descriptions and roles come from the
            // seeded aspnet tables.
            return new ModesUserInfo(_security.GetUserByLogin(login));
        }

        // процесс на этапе stage и макет Mrid станции 10 на сутки Day
        private void SeedProcessAndMaket(int stage)
        {
            // Day is written as a literal in its system-time form. The process row is placed at
            // the given stage with dtchange an hour in the past, and the maket is linked to object
            // 10 through modes_maketobjects.
            string day = Day.ToString("yyyy-MM-dd HH:mm:ss");
            Sql(string.Format(@"INSERT INTO modes_process (idph, idps, login, innerstation, dt, dtchange)
                VALUES (1, {0}, 'chief', 10, '{1}', now() AT TIME ZONE 'UTC' - interval '1 hour');
                INSERT INTO modes_makets (mrid, dttarget, state, idtask, idarea) VALUES ('{2}', '{1}', 18, 0, 0);
                INSERT INTO modes_maketobjects (maketmrid, idobject) VALUES ('{2}', 10)", stage, day, Mrid));
        }

        private MEventMaket Maket(int type)
        {
            return new MEventMaket(type) { Mrid = Mrid, DTTarget = Day, User = "chief", Message = "Отправлен" };
        }

        private void Move(string user, string session, int stage, Guid? maket = null)
        {
            // A stage change needs the user's lock on the station first; elsewhere chief's stage
            // change without a lock throws.
            Block(user, session);
            _bp.SetBPStationStage(user, session, 10, stage, Day, "Переход", maket, 1);
        }

        [Fact]
        public void EngineStartsFromDatabaseAndGivesModelByRoleAndByUser()
        {
            // operator lacks the bpconfig role, so GetModel yields nothing for it, while admin
            // sees the single seeded process with all three stages. GetModelByUser instead goes by
            // the user's stations and does return the process to operator, with a participant
            // string built from both station users.
            Start();
            Assert.Empty(_bp.GetModel(User("operator")));
            Assert.Equal(3, Assert.Single(_bp.GetModel(User("admin"))).Stages.Count);

            BusinessProcess own = Assert.Single(_bp.GetModelByUser(User("operator")));
            Assert.Equal("operatorW;chiefW;", Assert.Single(own.Stations.Items).Users);
            // Stage 2 has only chief, whose description comes from aspnet_users.
            Assert.Equal("Начальник", own.Stages[1].Users[0].UserDescription);
            _bp.Stop();
        }

        [Fact]
        public void SetModelSavesNewProcessWithStageFlagsAndRejectsOverlap()
        {
            Start();
            // Stages are added in the order Согл, Ввод, Отпр. The saved model keeps that order and
            // maps each flag to its own stage, and the station's area is stored as 0.
            BusinessProcess bp = new BusinessProcess { Task = ModesTaskType.Rsv, ShortName = "РСВ", Description = "План РСВ", Enabled = true };
            bp.Stations.Add(new StationDescriber(10, 0, "ГЭС-1"));
            foreach (BusinessStage stage in new[] { new BusinessStage { ShortName = "Согл", IsAgreement = true, TimeLimit = 30 },
                new BusinessStage { ShortName = "Ввод", IsEdit = true }, new BusinessStage { ShortName = "Отпр", IsSend = true } })
            {
                stage.Users.Add(new UserDescriber("chief"));
                bp.Stages.Add(stage);
            }
            _bp.SetModel(new List<BusinessProcess> { bp }, User("admin"));

            BusinessProcess saved = _bp.GetModel(User("admin")).Single(n => n.ShortName == "РСВ");
            Assert.Equal(new[] { "Согл", "Ввод", "Отпр" }, saved.Stages.Items.Select(n => n.ShortName));
            Assert.Equal(new[] { (true, false, false), (false, true, false), (false, false, true) },
                saved.Stages.Items.Select(n => (n.IsAgreement, n.IsEdit, n.IsSend)));
            Assert.Equal(0, Sql("SELECT idarea FROM modes_processstation WHERE idph = " + saved.id));

            // Station 10 already belongs to the seeded task-0 process, which other tests find
            // under Vsvgo. A second process with that station under Vsvgo is refused with the
            // overlap message, and operator, who has no bpconfig role, is refused as well.
            BusinessProcess second = new BusinessProcess { Task = ModesTaskType.Vsvgo, ShortName = "Второй", Enabled = true };
            second.Stations.Add(new StationDescriber(10, 0, "ГЭС-1"));
            second.Stages.Add(new BusinessStage { ShortName = "Отпр" });
            Exception ex = Assert.Throws<Exception>(() => _bp.SetModel(new List<BusinessProcess> { second }, User("admin")));
            Assert.Contains("участвует на одном этапе планирования", ex.Message);
            Assert.Throws<Exception>(() => _bp.SetModel(new List<BusinessProcess> { second }, User("operator")));
        }

        [Fact]
        public void SetBPContentChangesStageUsersWithinUserStationsAndRejectsOverlap()
        {
            // A second process (head id 2, stage id 4) owns station 30 on the same task 0; this
            // sets up the overlap case at the end of the test.
            Sql(@"INSERT INTO modes_processhead (idtask, shortname, enabled) VALUES (0, 'Второй', true);
                INSERT INTO modes_processstation (innerstation, idph, idarea, stationdescriber) VALUES (30, 2, 0, 'ГЭС-3');
                INSERT INTO modes_processstage (idph, shortname, timelimit, ""order"") VALUES (2, 'Отпр', 0, 0)");
            Start();
            // Stage 3 loses operator because its user list names only chief. chief may rewrite
            // participants as long as the stations stay within its own station 10.
            BPRefine refine = new BPRefine
            {
                Id = 1, Stations = new[] { 10 },
                StagesUser = new[] { new BPStageRefine { Id = 1, Users = new[] { "operator", "chief" } },
                    new BPStageRefine { Id = 2, Users = new[] { "chief" } }, new BPStageRefine { Id = 3, Users = new[] { "chief" } } }
            };
            _bp.SetBPContent(User("chief"), new[] { refine });
            Assert.Equal(0L, Sql("SELECT count(*) FROM modes_processstageuser WHERE idps = 3 AND login = 'operator'"));
            Assert.False(_bp.GetModel(User("admin"))[0].Stages[2].HasUserRigth("operator"));

            // Station 20 is not among chief's stations in aspnet_usersinmap, so chief is refused
            // while admin may add it; the new station row gets area 0.
            refine.Stations = new[] { 10, 20 };
            Assert.Throws<Exception>(() => _bp.SetBPContent(User("chief"), new[] { refine }));
            _bp.SetBPContent(User("admin"), new[] { refine });
            Assert.Equal(0, Sql("SELECT idarea FROM modes_processstation WHERE innerstation = 20"));

            // Station 30 is held by process 2 of the same task, so the whole change is refused and
            // process 1 gets no row for that station.
            refine.Stations = new[] { 10, 20, 30 };
            Exception ex = Assert.Throws<Exception>(() => _bp.SetBPContent(User("admin"), new[] { refine }));
            Assert.Contains("участвует на одном этапе планирования", ex.Message);
            Assert.Equal(0L, Sql("SELECT count(*) FROM modes_processstation WHERE idph = 1 AND innerstation = 30"));
        }

        [Fact]
        public void NewDescriptionRowsTakeDatabaseIdsAlsoWhenSavedAgainAfterAFailure()
        {
            // New rows are added to the dataset loaded for Day. After a successful save, head.id
            // and stage.id hold the ids the database assigned, and the stage's link to its head
            // follows them.
            BusinessProcessesManagerSql manager = new BusinessProcessesManagerSql(_db.Db);
            BusinessProcessesDataSet ds = manager.GetBusinessProcessesData(Day);
            BusinessProcessesDataSet.ProcessHeadRow head = ds.ProcessHead.NewProcessHeadRow();
            head.idTask = 1;
            head.shortName = "РСВ";
            head.enabled = true;
            ds.ProcessHead.AddProcessHeadRow(head);
            BusinessProcessesDataSet.ProcessStageRow stage = ds.ProcessStage.NewProcessStageRow();
            stage.idPH = head.id;
            stage.timeLimit = 0;
            stage.order = 0;
            ds.ProcessStage.AddProcessStageRow(stage);
            // этап без названия не записывается, описание откатывается; с названием записывается вновь
            Assert.NotNull(manager.SaveBusinessProcessesAll(ds));

            stage.shortName = "Ввод";
            // Once the stage has a name, the same dataset saves: the failed attempt left the rows
            // insertable again, and the stored stage points at the head's database id.
            Assert.Null(manager.SaveBusinessProcessesAll(ds));
            Assert.Equal(head.id, Sql("SELECT idph FROM modes_processstage WHERE id = " + stage.id));

            // A third save of the now existing rows updates them in place under the same ids.
            head.enabled = false;
            stage.shortName = "Согл";
            Assert.Null(manager.SaveBusinessProcessesAll(ds));
            Assert.Equal(false, Sql("SELECT enabled FROM modes_processhead WHERE id = " + head.id));
            Assert.Equal("Согл", Sql("SELECT shortname FROM modes_processstage WHERE id = " + stage.id));
        }

        [Fact]
        public void StagesGoOneByOneUnderLockOfTheirParticipants()
        {
            Start();
            // Before any move, the station already maps to process 1 but has no current stage.
            BPStationState before = _bp.GetBPStationStage("operator", 10, Day, "s1");
            Assert.Equal(1, before.IdBP);
            Assert.Null(before.IdStageCurrent);

            // Stages advance one step at a time, so jumping from 1 to 3 is refused. At stage 2,
            // operator, who is not a participant there, can no longer take the lock, and chief
            // cannot change the stage without holding it.
            Move("operator", "s1", 1);
            Assert.True(_bp.IsBPAktive(1));
            Assert.Throws<Exception>(() => Move("operator", "s1", 3));
            Move("operator", "s1", 2);
            Assert.Throws<Exception>(() => Block("operator", "s1"));
            Assert.Throws<Exception>(() => _bp.SetBPStationStage("chief", "s2", 10, 1, Day, null, null, 1));

            // Going back from 2 to 1 is reported as a roll event; the state then keeps 2 as
            // IdStageLast.
            Block("chief", "s2");
            RefreshBP roll = _bp.SetBPStationStage("chief", "s2", 10, 1, Day, "Возврат", null, 1);
            Assert.Equal(EventType.BPStationMessageRoll, (int)roll.OperateType);

            BPStationState state = Assert.Single(_bp.GetActiveBusinessProcess("operator", Day, Day, "s1"));
            Assert.Equal(1, state.IdStageCurrent);
            Assert.Equal(2, state.IdStageLast);
            Assert.Equal(1, Sql("SELECT idps FROM modes_process"));
        }

        [Fact]
        public void LocksBelongToTheSessionUntilReleased()
        {
            Start();
            // With operator's lock held in s1, other sessions see LockUser with operator's
            // description. chief can neither lock nor unlock it unless true is passed as the last
            // argument of UnBlockProcessByUser.
            Move("operator", "s1", 1);
            Block("operator", "s1");
            Assert.True(Lock("s1").ThisSession);
            AdapterBusinessProcesses.BlockResult other = Lock("s2");
            Assert.Equal(BPBlockType.LockUser, other.Type);
            Assert.False(other.ThisSession);
            Assert.Equal("Оператор", other.UserDesc);
            Assert.Throws<Exception>(() => Block("chief", "s2"));
            Assert.Throws<Exception>(() => _bp.UnBlockProcessByUser(10, Day, "s2", "chief"));

            _bp.UnBlockProcessByUser(10, Day, "s2", "chief", true);
            Assert.False(Lock("s2").IsBlock);

            // TerminateClient releases the locks of session s1, here one. UnBlockProcessByUser
            // with a null station releases every lock chief holds on Day in s3, again one, after
            // which a null-session query sees no lock.
            Block("operator", "s1");
            Assert.Single(_bp.TerminateClient("s1"));
            Block("chief", "s3");
            Assert.Single(_bp.UnBlockProcessByUser(null, Day, "s3", "chief"));
            Assert.False(Lock(null).IsBlock);
        }

        [Fact]
        public void SessionOfAClientIsRecordedUnderTheLock()
        {
            Start();
            Block("operator", "s1");
            Task other;
            // Holds the private locker of AdapterBase, found by reflection, so chief's Block on
            // operator's session s1, started on another task, has to wait. This thread can still
            // query because a C# lock is reentrant for the thread that owns it.
            lock (typeof(AdapterBase).GetField("locker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_bp))
            {
                // запрос под блокировкой читает сессии, пока другой пользователь той же сессии ждёт её
                other = Task.Run(() => Block("chief", "s1"));
                // The sleep gives the other task time to reach the locker; the query then still
                // sees operator as the holder of the lock.
                Thread.Sleep(300);
                Assert.Equal("Оператор", Lock("s2").UserDesc);
            }
            // Once the locker is released, chief's attempt on operator's session fails, and
            // Task.Wait wraps that exception in an AggregateException.
            Assert.Throws<AggregateException>(() => other.Wait());
        }

        [Fact]
        public void EditingStartsTheProcessAndFullParticipantDeletesIt()
        {
            Start();
            List<RefreshBP> notify = new List<RefreshBP>();
            // Editing starts the process at stage 1. The second call finds it already started and
            // adds no further notification.
            Assert.True(_bp.StartIfUserHasRigthToEdit(10, Day, "operator", notify).Completed);
            Assert.True(_bp.StartIfUserHasRigthToEdit(10, Day, "operator", notify).Completed);
            Assert.Single(notify);
            Assert.Equal(1, Sql("SELECT idps FROM modes_process"));

            RefreshBP deleted;
            // Only chief, who sits on all three stages, may delete the process; operator is
            // refused even while holding the lock.
            Block("operator", "s1");
            Assert.Throws<Exception>(() => _bp.DeleteBPByDay("operator", "s1", 10, Day, out deleted));
            Block("chief", "s2");
            Assert.True(_bp.DeleteBPByDay("chief", "s2", 10, Day, out deleted).Completed);
            Assert.Equal(0L, Sql("SELECT count(*) FROM modes_process"));

            // At stage 2 editing is no longer allowed. chief's lock is in s2, so asking from s1
            // shows the process as LockUser.
            Move("chief", "s2", 1);
            Move("chief", "s2", 2);
            Assert.False(_bp.StartIfUserHasRigthToEdit(10, Day, "chief", notify).Completed);
            List<RefreshBP> refresh = null;
            Assert.Equal(BPBlockType.LockUser, _bp.GetSendAbleProcesses(Day, Day, ModesTaskType.Vsvgo, "s1", "chief", ref refresh)[0].BlockType);
        }

        [Fact]
        public void StageWithTimeLimitAdvancesAutomatically()
        {
            // Stage 1 gets a time limit of 15 and the process is left without a maket; the engine
            // then moves it on by itself.
            SeedProcessAndMaket(1);
            Sql("UPDATE modes_process SET mrid = NULL; UPDATE modes_processstage SET timelimit = 15 WHERE id = 1");
            using (ManualResetEvent raised = new ManualResetEvent(false))
            {
                // Polls for up to 50 × 100 ms until idps leaves 1, then waits at most one more
                // second for InternalEvent. The advance is recorded under the login Service.Modes.
                Start().InternalEvent += (makets, refresh) => raised.Set();
                for (int i = 0; i < 50 && Convert.ToInt32(Sql("SELECT idps FROM modes_process")) == 1; i++) Thread.Sleep(100);
                raised.WaitOne(1000);
            }
            Assert.Equal(2, Sql("SELECT idps FROM modes_process"));
            Assert.Equal("Service.Modes", Sql("SELECT login FROM modes_process"));
            Assert.Equal(2, _bp.GetBPStationStage("chief", 10, Day, "s1").IdStageCurrent);
        }

        [Fact]
        public void MaketIsSentOnlyFromSendStageAndDeletedWithItsLink()
        {
            // With the process at the send stage, GetSendAbleProcesses lists it as unlocked and
            // takes the lock for session s1 while doing so.
            SeedProcessAndMaket(3);
            Start();
            List<RefreshBP> refresh = null;
            BPStationState sendable = Assert.Single(_bp.GetSendAbleProcesses(Day, Day, ModesTaskType.Vsvgo, "s1", "chief", ref refresh));
            Assert.Equal(BPBlockType.NoLock, sendable.BlockType);
            Assert.True(Lock("s1").ThisSession);

            // Linking the maket at stage 3 lets chief, a participant, lock the process by the
            // maket, while admin is refused.
            _bp.SetBPStationStage("chief", "s1", 10, 3, Day, "Макет", Mrid, 1);
            Assert.False(_bp.MaketOperationRights(true, Mrid, ModesTaskType.Vsvgo, Day, "admin", "s1", BPBlockType.LockByMaket, ref refresh).Completed);
            Assert.True(_bp.MaketOperationRights(true, Mrid, ModesTaskType.Vsvgo, Day, "chief", "s1", BPBlockType.LockByMaket, ref refresh).Completed);
            Assert.Equal(BPBlockType.LockByMaket, Lock("s1").Type);

            // Dropping the link releases the maket lock. After the maket is linked again,
            // DeleteMaket removes the maket rows and clears mrid on the process.
            _bp.RemoveBPMaketLink(Mrid, ref refresh);
            Assert.False(Lock("s1").IsBlock);
            Move("chief", "s1", 3, Mrid);
            Block("chief", "s1");
            Assert.Single(_bp.DeleteMaket(Day, 10, "s1", "chief"));
            Assert.Equal(0L, Sql("SELECT count(*) FROM modes_makets"));
            Assert.Equal(DBNull.Value, Sql("SELECT mrid FROM modes_process"));
        }

        [Fact]
        public void EventsLinkLockAndCloseTheProcessAndReloadUserRights()
        {
            SeedProcessAndMaket(3);
            Start();
            // The create event links the maket to the process and yields one refresh record.
            Assert.Single(_bp.OnMODESEvent(Maket(EventType.CreateMaketOrChangePrticipants_CreateMaket)));
            Assert.Equal(Mrid, Sql("SELECT mrid FROM modes_process"));

            // Locking the maket puts the station under LockByMaket whatever the session.
            _bp.OnMODESEvent(Maket(EventType.ChangeMaketState_LockMaket));
            Assert.Equal(BPBlockType.LockByMaket, Lock(null).Type);

            // Sending unlocks and closes the process: there is no current stage, 3 is the last
            // stage and the maket is listed as sent.
            RefreshBP sent = Assert.Single(_bp.OnMODESEvent(Maket(EventType.ChangeMaketState_SendMaket)));
            Assert.Equal(EventType.BPStationMessageUnlock, (int)sent.OperateType);
            Assert.False(Lock(null).IsBlock);
            BPStationState state = _bp.GetBPStationStage("chief", 10, Day, "s1");
            Assert.Null(state.IdStageCurrent);
            Assert.Equal(3, state.IdStageLast);
            Assert.Equal(Mrid, Assert.Single(state.SendedMakets).Mrid);

            // On the next day operator can still lock and unlock. After its roles are deleted in
            // the database, the ChangeRight event makes the engine reload them, and the lock is
            // then refused.
            DateTime next = Day.AddDays(1);
            _bp.BlockProcess(10, next, "s1", "operator", null);
            _bp.UnBlockProcessByUser(10, next, "s1", "operator");
            Sql("DELETE FROM aspnet_usersinroles WHERE userid = (SELECT userid FROM aspnet_users WHERE loweredusername = 'operator')");
            _bp.OnMODESEvent(new MEventUserAccess(EventType.ChangeUserState_ChangeRight) { UserAffected = "operator" });
            Assert.Throws<Exception>(() => _bp.BlockProcess(10, next, "s1", "operator", null));
        }

        [Fact]
        public void FailedDeletionOfTheProcessKeepsItAndItsMaket()
        {
            SeedProcessAndMaket(3);
            Sql("UPDATE modes_process SET mrid = '" + Mrid + "'");
            Start();
            RefreshBP deleted;
            Block("chief", "s1");
            // Renaming modes_process makes the deletion fail, and the finally block renames it
            // back. The failed deletion reports not completed and leaves both the maket row and
            // stage 3 in place.
            Sql("ALTER TABLE modes_process RENAME TO modes_process_off");
            try { Assert.False(_bp.DeleteBPByDay("chief", "s1", 10, Day, out deleted).Completed); }
            finally { Sql("ALTER TABLE modes_process_off RENAME TO modes_process"); }
            Assert.Equal(1L, Sql("SELECT count(*) FROM modes_makets"));
            Assert.Equal(3, _bp.GetBPStationStage("chief", 10, Day, "s1").IdStageCurrent);
        }
    }
}
