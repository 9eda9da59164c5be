using System;
using System.Configuration;
using System.Data.Common;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Modes.BusinessLogic;
using Modes.BusinessLogic.BusinesProcesses;
using Modes.NetAccess;
using Modes.DataAccess;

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
            Logger.LogFolder = ConfigurationManager.AppSettings["LogFolder"] ?? "logs";
            string connectionString = ConfigurationManager.ConnectionStrings["Modes"].ConnectionString;

            Database db = new SqlDatabase(connectionString);
            try
            {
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

            ModelType modelType = (ModelType)Enum.Parse(typeof(ModelType), ConfigurationManager.AppSettings["ModelType"] ?? "So");
            ManagerMaketList maketList = new ManagerMaketList(db, modelType);
            ManagerMaketList maketListOffLine = new ManagerMaketList(db, ModelType.OffLine);
            ManagerOptionsSql options = new ManagerOptionsSql(db);
            ManagerMetadataSql metadata = new ManagerMetadataSql(db);
            ManagerModel model = new ManagerModel(metadata, new ManagerEquipmentSql(db, modelType), new ManagerDataSql(db),
                maketList, options, new ServiceClient(maketList, maketListOffLine), db, modelType);

            string catalog = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Database"];
            AdapterSecurity security = new AdapterSecurity(connectionString, db, catalog, "Modes.Server", 30);
            AdapterEvents events = new AdapterEvents(new ManagerEventsSql(db));
            AdapterModules modules = new AdapterModules(new ManagerModulesSql(db));
            AdapterOptions adapterOptions = new AdapterOptions(options);
            AdapterSchedule schedule = new AdapterSchedule(options);
            AdapterMetadata adapterMetadata = new AdapterMetadata(metadata);
            AdapterPlan plans = new AdapterPlan(new ManagerPlan(db));
            UtilityEquipments53500 equipments53500 = new UtilityEquipments53500();
            equipments53500.PrepEquipments(metadata, new ManagerEquipmentSql(db, ModelType.Model53500));
            UtilityEquipments53101 equipments53101 = new UtilityEquipments53101();
            equipments53101.PrepEquipments(metadata, new ManagerEquipmentSql(db, ModelType.Model53101));
            AdapterZVK zvk = new AdapterZVK(new ManagerZVKSql(db), equipments53500, equipments53101, options);
            AdapterBusinessProcesses businessProcesses = new AdapterBusinessProcesses(new BusinessProcessesManagerSql(db), security,
                adapterOptions, maketList, equipments53500);
            security.UpdateSecurity += names =>
            {
                foreach (string name in names)
                {
                    businessProcesses.OnMODESEvent(new MEventUserAccess(EventType.ChangeUserState_ChangeRight) { UserAffected = name });
                }
            };

            DateTime today = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date);
            IModesTimeSlice slice = model.GetModesTimeSlice(today, 0);
            Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, string.Format("Модель на {0:dd.MM.yyyy}: объектов {1}",
                TimeConverter.SystemToLocalHqEx(slice.Date), slice.GetGenObjectFlatList().Count));
            Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, "Сервер Modes запущен");
            WaitForStop();
            businessProcesses.Stop();
            Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, "Сервер Modes остановлен");
            return 0;
        }

        private static void WaitForStop()
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            Thread input = new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            });
            input.IsBackground = true;
            input.Start();
            stop.WaitOne();
        }
    }
}
