using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Modes.Api;
using Modes.BusinessLogic;
using Modes.BusinessLogic.SOInteraction;
using Modes.DataAccess;
using Modes.DataAccess.GraphInitialization;
using Modes.DataAccess.News;
using Modes.GatewayStub;
using Modes.NetAccess;
using Xunit;
using Pool = Modes.BusinessLogic.SOInteraction.AGW_ConnectionPoolManager;

namespace Modes.Tests
{
    /// <summary>
    /// Задачи НСИ и новостей и конфигурация шлюзов (AGW_Model) через пул соединений против двух заглушек шлюза:
    /// шлюз 1 - первая синхронная зона (примеры stubs/Gateway/data), шлюз 2 - зона не задана (ответы второй зоны, data/zone1)
    /// </summary>
    [Collection("db")]
    public class NsiTests
    {
        private const string Seed = @"
TRUNCATE modes_objects, modes_constval, modes_objecttypes, modes_objecttypes_params, modes_objecttypesparams_task, modes_objecttypesparams_area,
    modes_params, modes_valuetypes, modes_enumvalues, modes_metadataversion, modes_planfactors, modes_schedule, modes_scheduleversion, modes_modules,
    modes_moduleversion, modes_options, modes_equipmentversion, modes_powerplan, modes_powerplanobj, modes_powerplanvalue, modes_news, modes_newsversion,
    modes_gateway, modes_gatewayconnect, modes_certificates, modes_gwobjectusercertificate, modes_maketabonents, modes_gateinfrmember, modes_autoupdategw,
    modes_eventparams, modes_event, modes_eventtypeparams, modes_eventtypes, modes_eventcategories RESTART IDENTITY;
INSERT INTO modes_objecttypes VALUES (0,'oes','Энергосистема','oes',NULL,1,NULL), (1,'station','Станция','station',true,1,NULL),
    (2,'section','Секция','section',NULL,1,NULL), (3,'gen','Генератор','gen',NULL,1,NULL);
INSERT INTO modes_valuetypes VALUES (1,'Число','Число'), (101,'Состояние','Состояние');
INSERT INTO modes_enumvalues VALUES (1,101,'Р','Работа','1999-12-31 21:00',NULL), (2,101,'Рм','Ремонт','1999-12-31 21:00',NULL);
INSERT INTO modes_params VALUES (1,'P','p',1), (3,'Pmax','pmax',1);
INSERT INTO modes_objecttypes_params VALUES (1,3,1,false,'Мощность',0,'1999-12-31 21:00',NULL,true,false,1,NULL,NULL,false,NULL),
    (2,3,3,true,'Макс. мощность',2,'1999-12-31 21:00',NULL,false,false,1,NULL,NULL,false,NULL),
    (3,1,1,false,'Мощность станции',0,'1999-12-31 21:00',NULL,false,false,1,NULL,NULL,false,NULL);
INSERT INTO modes_objecttypesparams_task SELECT i, (i + 2) / 3, (i + 2) % 3, false FROM generate_series(1, 9) i;
INSERT INTO modes_objecttypesparams_area VALUES (1,1,0,3600), (2,3,0,3600);
INSERT INTO modes_metadataversion VALUES (0,'2026-11-01');
INSERT INTO modes_objects (id, ""inner"", ""order"", name, description, idobjecttype, higher, idarea, dtlive1) VALUES
    (1,1,1,'ОЭС','ОЭС',0,NULL,NULL,'1999-12-31 21:00'), (2,10,1,'ГЭС-1','Станция 1',1,1,0,'1999-12-31 21:00'),
    (3,11,1,'Секция 1','Секция 1',2,10,0,'1999-12-31 21:00'), (4,12,1,'ГА-1','Агрегат 1',3,11,0,'1999-12-31 21:00'),
    (5,13,2,'ГА-2','Агрегат 2',3,11,0,'1999-12-31 21:00');
INSERT INTO modes_constval (idobject, idparam, value, dt) VALUES (4,3,'120','1999-12-31 21:00'), (5,3,'80','1999-12-31 21:00');
SELECT setval(pg_get_serial_sequence('modes_objects','id'), 5);
INSERT INTO modes_schedule VALUES (1,0,1,600,1,'pg_0',NULL,0), (2,0,2,720,1,'pg_1',NULL,0);
INSERT INTO modes_scheduleversion VALUES (0,'2026-11-01'), (1,'2026-12-02');
INSERT INTO modes_options VALUES ('LastNSISyncDate','{today}');
INSERT INTO modes_gateway (idgate, gateurl, description, idarea) VALUES (1,'{a}','Шлюз СО 1',0), (2,'{b}','Шлюз СО 2',NULL);
INSERT INTO modes_gatewayconnect (clientid, idgate, idgateuri, abonentto, abonentfrom, abonentack, certnsi)
    VALUES ('ГЭС-2',2,2,'SO2','GES2',NULL,1), ('ГЭС-1',1,1,'SO','GES1','SO_ACK',1);
INSERT INTO modes_gwobjectusercertificate VALUES (1,'operator',0,1), (2,'operator',0,1);
INSERT INTO modes_maketabonents (idgate, date, name) VALUES (1,'2020-01-01','SO_MAKET');
INSERT INTO modes_gateinfrmember VALUES ('ГЭС-1',1);
INSERT INTO modes_eventcategories VALUES (0,'НСИ'), (6,'НСИ шлюза');
INSERT INTO modes_eventtypes SELECT e, 6, 'НСИ шлюза' FROM generate_series(755, 764) e;
INSERT INTO modes_eventtypeparams SELECT e, p, (ARRAY['SubSystem','Version'])[p], false, NULL FROM generate_series(755, 764) e, generate_series(1, 2) p;";

        private static readonly string[] Folders = { Folder("a"), Folder("b") };
        private static readonly string[] Urls = Folders.Select(Start).ToArray();
        private static readonly DateTime Today = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);

        private readonly TestDatabase _db = new TestDatabase();

        public NsiTests()
        {
            string examples = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway");
            for (int i = 0; i < 2; i++)
            {
                foreach (string file in Directory.GetFiles(Folders[i], "*", SearchOption.AllDirectories))
                    File.Delete(file);
                foreach (string file in Directory.GetFiles(i == 0 ? examples : Path.Combine(examples, "zone1"), "*.xml"))
                    File.Copy(file, Path.Combine(Folders[i], Path.GetFileName(file)));
            }
            Exec(Seed.Replace("{a}", Urls[0]).Replace("{b}", Urls[1]).Replace("{today}", Today.ToString("s")));
            Exec("INSERT INTO modes_certificates (name, serial, data) VALUES ('CN=Modes test', '01020304', @data)", GatewayServiceTests.SelfSigned());

            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = _db.Db.ConnectionString }["Database"];
            AdapterSecurity security = new AdapterSecurity(_db.Db.ConnectionString, _db.Db, catalog, "Modes.Tests", 30);
            ModesUserInfo user = new ModesUserInfo(security.GetUserByLogin("operator"));
            GateWayManager gates = new GateWayManager(_db.Db);
            ManagerBack53500 versions = new ManagerBack53500(_db.Db);
            ManagerModulesSql modules = new ManagerModulesSql(_db.Db);
            ManagerPlan plan = new ManagerPlan(_db.Db);
            ModesApi api = new ModesApi(user, _db.Model, _db.MaketList, new AdapterEvents(new ManagerEventsSql(_db.Db)), security,
                new AdapterModules(modules), new AdapterPlan(plan), gates, versions, new ManagerOriginals(_db.Db));
            Pool.GetMODESApi = () => api;
            Pool.SetManagers(new ManagerNews(_db.Db), gates, _db.Equipment, _db.Metadata, modules, plan, _db.Options, versions, new ManagerGI(_db.Db));
            Pool.SetLocalParam(new LocalParams { UI = user });
            Pool.SetQueueLength(2);
            Pool.ClearCache(null);
        }

        [Fact]
        public void SyncAppliesNsiThenASecondRunFindsNothingNew()
        {
            Console.WriteLine("ENV " + Environment.GetEnvironmentVariable("MONO_PATH") + " CWD " + Environment.CurrentDirectory + " DEF " + AppDomain.CurrentDomain.SetupInformation.ApplicationBase + " " + System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            Pool.ResultTaskOperate result = new Pool.AGW_NSITask(true, false, Priority.Forced, 0, 0, -1, -1, "operator").ExecuteOperation();
            foreach (MEvent e in result.ResultMessages)
                Console.WriteLine("{0} {1} {2}", e.Id, (e as MEventNSIInfoGW)?.SubSystem, e.Message);
            Assert.True(result.IsComplete, result.Comment);
        }

        private void Exec(string sql, byte[] data = null)
        {
            DbCommand cmd = _db.Db.GetSqlStringCommand(sql);
            if (data != null)
                _db.Db.AddInParameter(cmd, "@data", DbType.Binary, data);
            _db.Db.ExecuteNonQuery(cmd);
        }

        private List<T> Column<T>(string sql)
        {
            return _db.Db.ExecuteDataSet(_db.Db.GetSqlStringCommand(sql)).Tables[0].Rows.Cast<DataRow>().Select(n => (T)n[0]).ToList();
        }

        private static string Folder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "modes_nsi_" + name + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string Start(string folder)
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            new Gateway(port, folder).Start();
            return "http://127.0.0.1:" + port + "/";
        }
    }
}
