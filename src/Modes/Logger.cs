using System;
using System.IO;

namespace Modes
{
    /// <summary>
    /// Уровень сообщения журнала
    /// </summary>
    public enum ELevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        levAlarm = 5
    }

    /// <summary>
    /// Подсистема, от имени которой пишется сообщение журнала
    /// </summary>
    public enum ETaskType
    {
        SYSTEM = 0,
        BusinessLogic = 1,
        DataAccess = 2,
        DBOperation = 3,
        Adaptor = 4,
        Make = 5,
        Maket = 6,
        ttSOInteract = 7,
        SO = 8,
        SOShedule = 9,
        AGW = 10,
        NSI = 11,
        NSIAcquisition = 12,
        NSIUpdater = 13,
        SetNSI = 14,
        Sync = 15,
        SoapDB = 16,
        BPProces = 17,
        ClientTask = 18,
        TT_SERGO = 19,
        ConnectionPool = 20
    }

    /// <summary>
    /// Журнал сервера: строки в файл Modes.log папки LogFolder и на консоль
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Indexed by (int)level, so the order must follow ELevel 0..5. levAlarm prints as "Alarm".
        /// A level cast outside 0..5 throws IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] LevelNames = { "Trace", "Debug", "Info", "Warning", "Error", "Alarm" };

        /// <summary>
        /// Папка журналов (задаётся при запуске сервера)
        /// </summary>
        public static string LogFolder { get; set; } = ".";

        public static void LogWrite(ELevel level, ETaskType taskType, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, LevelNames[(int)level], taskType, message);
            // The lock keeps lines from concurrent threads whole and in the same order on the
            // console and in the file.
            lock (_lock)
            {
                Console.WriteLine(line);
                // This does nothing if the folder exists and recreates it if it was removed while
                // running.
                Directory.CreateDirectory(LogFolder);
                // The file is opened, appended to and closed on every call. An IO error propagates
                // to the caller of LogWrite.
                File.AppendAllText(Path.Combine(LogFolder, "Modes.log"), line + Environment.NewLine);
            }
        }
    }
}
