/*
 * Starts the business-logic server as a console process. It reads settings from the application
 * configuration, checks that the database answers, and builds managers over one shared Database
 * object. It wraps those managers in adapters and assembles them into a ModesApi. That API and
 * several managers go to the static AGW_ConnectionPoolManager, whose schedule runs on a background
 * thread. Main then loads today's model slice, blocks in WaitForStop until Ctrl+C or end of
 * standard input, stops business processes and returns 0; a failed database probe returns 1.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Modes.Api;
using Modes.BusinessLogic;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.BusinessLogic.SOInteraction;
using Modes.Common;
using Modes.NetAccess;
using Modes.DataAccess;
using Modes.DataAccess.OriginalsArchive;
using Modes.InterLevel;
using Modes.DataAccess.GraphInitialization;
using Modes.DataAccess.News;

namespace Modes.Server
{
    /// <summary>
    /// Запуск сервера бизнес-логики Modes: настройки из App.config, база данных, менеджеры и адаптеры.
    /// Работает до Ctrl+C или конца входного потока.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The log folder is set first so that a database failure below can already be logged;
            // without the LogFolder setting, logs go to "logs".
            Logger.LogFolder = ConfigurationManager.AppSettings["LogFolder"] ?? "logs";
            string connectionString = ConfigurationManager.ConnectionStrings["Modes"].ConnectionString;

            Database db = new SqlDatabase(connectionString);
            try
            {
                // A connection is opened and disposed at once only to fail fast: any exception is
                // logged and Main exits with code 1 before any manager exists.
                using (DbConnection connection = db.CreateConnection())
                {
                    connection.Open();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWrite(ELevel.Error, ETaskType.SYSTEM, "Нет соединения с базой данных: " + ex.Message);
                return 1;
            }

            // Enum.Parse is case-sensitive here and throws on a name that is not a ModelType
            // member; a missing ModelType setting falls back to "So".
            ModelType modelType = (ModelType)Enum.Parse(typeof(ModelType), ConfigurationManager.AppSettings["ModelType"] ?? "So");
            ManagerMaketList maketList = new ManagerMaketList(db, modelType);
            // This second maket list always uses the OffLine model type and goes only to
            // ServiceClient, while the configured list also goes to the model, the business
            // processes, the API and the import adapter.
            ManagerMaketList maketListOffLine = new ManagerMaketList(db, ModelType.OffLine);
            ManagerOptionsSql options = new ManagerOptionsSql(db);
            ManagerMetadataSql metadata = new ManagerMetadataSql(db);
            ManagerEquipmentSql equipment = new ManagerEquipmentSql(db, modelType);
            ManagerModel model = new ManagerModel(metadata, equipment, new ManagerDataSql(db),
                maketList, options, new ServiceClient(maketList, maketListOffLine), db, modelType);

            // The catalog is the value of the Database keyword of the same connection string.
            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Database"];
            AdapterSecurity security = new AdapterSecurity(connectionString, db, catalog, "Modes.Server", 30);
            AdapterEvents events = new AdapterEvents(new ManagerEventsSql(db));
            ManagerModulesSql managerModules = new ManagerModulesSql(db);
            AdapterModules modules = new AdapterModules(managerModules);
            AdapterOptions adapterOptions = new AdapterOptions(options);
            AdapterSchedule schedule = new AdapterSchedule(options);
            AdapterMetadata adapterMetadata = new AdapterMetadata(metadata);
            ManagerPlan managerPlan = new ManagerPlan(db);
            AdapterPlan plans = new AdapterPlan(managerPlan);
            UtilityEquipments53500 equipments53500 = new UtilityEquipments53500();
            // The 53500 and 53101 equipment lists are prepared from metadata with their own
            // equipment managers of those model types, before the adapters that receive them are
            // built.
            equipments53500.PrepEquipments(metadata, new ManagerEquipmentSql(db, ModelType.Model53500));
            UtilityEquipments53101 equipments53101 = new UtilityEquipments53101();
            equipments53101.PrepEquipments(metadata, new ManagerEquipmentSql(db, ModelType.Model53101));
            AdapterZVK zvk = new AdapterZVK(new ManagerZVKSql(db), equipments53500, equipments53101, options);
            AdapterBusinessProcesses businessProcesses = new AdapterBusinessProcesses(new BusinessProcessesManagerSql(db), security,
                adapterOptions, maketList, equipments53500);
            // Each login in an UpdateSecurity notification becomes a separate
            // ChangeUserState_ChangeRight event for business processes; the handler is attached
            // here, so notifications raised before this line are not forwarded.
            security.UpdateSecurity += names =>
            {
                foreach (string name in names)
                {
                    businessProcesses.OnMODESEvent(new MEventUserAccess(EventType.ChangeUserState_ChangeRight) { UserAffected = name });
                }
            };

            // пул соединений со шлюзом СО: API сервера, менеджеры (задачи НСИ и новостей пишут через них), пользователь сервера,
            // число потоков, расписание, квитанции
            GateWayManager gateWays = new GateWayManager(db, ConfigurationManager.AppSettings["GatewayUrl"]);
            ManagerBack53500 versions = new ManagerBack53500(db);
            // The service login defaults to "modes" and serves both to find the server's user and
            // to rebuild the schedule.
            string login = ConfigurationManager.AppSettings["ServiceLogin"] ?? "modes";
            // When security knows no user with this login, a local user card is built with id 0,
            // the login as name, and null contact data and password.
            ModesUserInfo user = new ModesUserInfo(security.GetUserByLogin(login) ?? new CardUser(login, 0, login, "Сервер Modes", null, null, null, null, true));
            ManagerOriginalsArchiveSQL originals = new ManagerOriginalsArchiveSQL(db);
            ModesApi api = new ModesApi(user, model, maketList, events, security, modules, plans, gateWays, versions, originals,
                adapterOptions, businessProcesses);
            // The pool manager is static: it reaches the API through this delegate and keeps the
            // managers, user and queue length set below, all set before the schedule thread
            // starts.
            AGW_ConnectionPoolManager.GetMODESApi = () => api;
            AGW_ConnectionPoolManager.SetManagers(new ManagerNews(db), gateWays, equipment, metadata, managerModules, managerPlan, options, versions,
                new ManagerGI(db));
            AGW_ConnectionPoolManager.SetLocalParam(new LocalParams { UI = user });
            // int.Parse throws on a non-numeric setting, which stops startup; defaults are 4 for
            // the queue length and 120 and 30 for the NSI and news periods.
            AGW_ConnectionPoolManager.SetQueueLength(int.Parse(ConfigurationManager.AppSettings["QueueLength"] ?? "4"));
            int nsiPeriod = int.Parse(ConfigurationManager.AppSettings["NSIPeriod"] ?? "120");
            int newsPeriod = int.Parse(ConfigurationManager.AppSettings["NewsPeriod"] ?? "30");
            // The background flag keeps this thread from holding the process alive after Main
            // returns.
            new Thread(() => AGW_ConnectionPoolManager.ReBuildShedule(login, nsiPeriod, newsPeriod)) { IsBackground = true }.Start();
            AGW_ConnectionPoolManager.StartSendAcc();

            // импорт документов СО и абонентов, аналитика макетов и заявок
            AdapterImportSO importSO = new AdapterImportSO(equipments53500, maketList, options, modules, originals,
                new ManagerInterLevelSql(db), new ManagerEquipmentSql(db, modelType), metadata, managerPlan);
            AdapterMaketsAnalitic analitic = new AdapterMaketsAnalitic(api, api);

            // Gives today's local midnight in system time: current UTC goes to local headquarters
            // time, is cut to its date, and that midnight goes back to system time.
            DateTime today = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);
            // Loading the slice at startup checks that the model can be built; its local date and
            // flat object count are logged.
            IModesTimeSlice slice = model.GetModesTimeSlice(today, 0);
            Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, string.Format("Модель на {0:dd.MM.yyyy}: объектов {1}",
                TimeConverter.SystemToLocalHqEx(slice.Date), slice.GetGenObjectFlatList().Count));
            Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, "Сервер Modes запущен");
            // Blocks the main thread; after it returns, business processes are stopped before the
            // final log line and exit code 0.
            WaitForStop();
            businessProcesses.Stop();
            Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, "Сервер Modes остановлен");
            return 0;
        }

        /// <summary>
        /// Waits on one ManualResetEvent that either Ctrl+C or end of standard input sets.
        /// </summary>
        private static void WaitForStop()
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            // Setting e.Cancel keeps Ctrl+C from ending the process at once, so Main still runs
            // its shutdown steps.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            Thread input = new Thread(() =>
            {
                // Lines read are discarded; only ReadLine returning null at end of input ends the
                // loop and sets the event.
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            });
            // The background flag means a reader still blocked in ReadLine after Ctrl+C does not
            // keep the process from exiting.
            input.IsBackground = true;
            input.Start();
            stop.WaitOne();
        }
    }
}
