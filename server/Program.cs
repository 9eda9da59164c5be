using System;
using System.Configuration;
using System.Data.Common;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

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

            Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, "Сервер Modes запущен");
            WaitForStop();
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
