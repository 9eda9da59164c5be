/*
 * Keeps the station connection pool: a task queue, worker threads created on demand, cached
 * gateway connection parameters per date range, and a background loop that resends overdue
 * acknowledgements. ExecuteAsync inserts tasks into TaskQueue under TaskLocker and calls
 * StartNewThread, which may add a worker and signals WorkThreadStart. GetNearTask hands out a due
 * task or a wait time, and CompleteTask posts the result messages and either requeues the task or,
 * during a schedule build, signals QueueFreeForShedule. The gateway methods build the AGW_Model
 * from the GateWayManager passed to SetManagers and fall back to the API from GetMODESApi until
 * then. ClearCache only sets flags, which GetConnParam and SysGateParams act on at their next
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Modes.DataAccess;
using System.Threading;
using Modes;
using Modes.Common;
using Modes.NetAccess;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Modes.DataAccess.News;
using Modes.DataAccess.GraphInitialization;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security;

namespace Modes.BusinessLogic.SOInteraction
{
    /// <summary>
    /// Пул соединений со станциями
    /// </summary>
    public static partial class AGW_ConnectionPoolManager
    {
#region Исходящие квитанции по расписанию
        /// <summary>
        /// Handle of the acknowledgement loop; while it is non-null, StartSendAcc does not start
        /// another loop.
        /// </summary>
        private static Thread cycleSendAcc;
        /// <summary>
        /// The loop waits on this event with a ten-minute timeout, so a Set wakes it early; without
        /// one, a pass runs every ten minutes.
        /// </summary>
        private static AutoResetEvent _accWaitEvent = new AutoResetEvent(false);
        /// <summary>
        /// Запустить выгрузку квитанций по расписанию
        /// </summary>
        public static void StartSendAcc()
        {
            // Checking and assigning under one lock keeps two concurrent calls from both seeing
            // null and starting two loops.
            lock (TaskLocker)
            {
                if (cycleSendAcc == null)
                {
                    cycleSendAcc = new Thread(accThread);
                    // As a background thread, the loop does not keep the process alive at
                    // shutdown.
                    cycleSendAcc.IsBackground = true;
                    cycleSendAcc.Start();
                }
            }
        }

        /// <summary>
        /// Each pass gathers the client ids whose first certificate set has a Backup or a PG
        /// certificate, asks the API for their overdue acknowledgements, sends each one with
        /// AGW_SendAccTask, and marks the successful ones complete. Any exception except
        /// ThreadAbortException is logged and the loop goes on, so only Abort from StopSendAcc ends
        /// it.
        /// </summary>
        private static void accThread()
        {
            while (true)
            {
                try
                {
                    // The wait comes before the work, so the first pass starts 600000 ms (10 × 60
                    // × 1000), that is ten minutes, after StartSendAcc.
                    _accWaitEvent.WaitOne(10 * 60 * 1000);

                    StringBuilder targetAcc = new StringBuilder();
                    StringBuilder targetAccPG = new StringBuilder();
                    List<string> lsttgtAcc = new List<string>();
                    List<string> lsttgtAccPG = new List<string>();
                    // This login is used both to read the connection parameters and as the user of
                    // every send task in this pass.
                    string curUser = GetMApi.Invoke().UserInfoRoles.Login;

                    // Parameters are read for today's date, converted from local HQ time to system
                    // time, without copying sub-objects.
                    foreach (GateConnectionParam GCP in GetConnParam(curUser, null, TimeConverter.LocalHqToSystemEx(DateTime.Now.Date), false))
                    {
                        // IsUseable is a nullable flag; null counts as usable, and only an
                        // explicit false skips the gate.
                        if (GCP.IsUseable == true || GCP.IsUseable == null)
                        {
                            // Only the first TCerts entry is checked: a non-blank subject or
                            // serial of its Backup certificate is enough. An empty TCerts throws,
                            // and the pass ends in the catch below.
                            if (!string.IsNullOrWhiteSpace(GCP.TCerts[0].GetCertificate(GateTasks.Backup).Subject)
                                || !string.IsNullOrWhiteSpace(GCP.TCerts[0].GetCertificate(GateTasks.Backup).Serial))
                            {
                                // The same client can come with several gates; the list keeps each
                                // id once, so clients A, A, B give "A;B;".
                                if (!lsttgtAcc.Contains(GCP.clientId))
                                {
                                    // Ids are joined with a trailing semicolon; this string is the
                                    // filter passed to GetTargetAcc.
                                    targetAcc.AppendFormat("{0};", GCP.clientId);
                                    lsttgtAcc.Add(GCP.clientId);
                                }
                            }

                            // The same test for the PG certificate fills a separate id list, so
                            // one client can be in both.
                            if (!string.IsNullOrWhiteSpace(GCP.TCerts[0].GetCertificate(GateTasks.PG).Subject)
                                || !string.IsNullOrWhiteSpace(GCP.TCerts[0].GetCertificate(GateTasks.PG).Serial))
                            {
                                if (!lsttgtAccPG.Contains(GCP.clientId))
                                {
                                    targetAccPG.AppendFormat("{0};", GCP.clientId);
                                    lsttgtAccPG.Add(GCP.clientId);
                                }
                            }
                        }
                    }

                    // The call is made even when the id string is empty. Entries of other task
                    // kinds in the result are skipped by the Backup check.
                    foreach (GateTaskVersion gt in GetMApi.Invoke().GetTargetAcc(targetAcc.ToString()))
                    {
                        if (gt.GateTask == GateTasks.Backup)
                        {
                            Logger.LogWrite(ELevel.Debug, ETaskType.SYSTEM, string.Format("Отправляем 'просроченную' квитанцию {0}_{1} от '{2}' на {3}", "ОХ", gt.xTask, gt.clientId, TimeConverter.SystemToLocalHqEx(gt.DtTarget).ToShortDateString()));
                            // The send runs at once on this thread; it does not go through
                            // TaskQueue.
                            ResultTaskOperate operation = new AGW_SendAccTask(gt.DtTarget, gt.xTask, gt.GateTask, gt.clientId, curUser, gt.idGate) { LogPrefix = "Отправка пропущенных квитанций" }.ExecuteOperation();

                            // A failed send is only logged; SetAccComplete is called only for a
                            // completed one.
                            if (!operation.IsComplete)
                                Logger.LogWrite(ELevel.Debug, ETaskType.SYSTEM, string.Format("Ошибка отправки квитанции на {0}: {1}", TimeConverter.SystemToLocalHqEx(gt.DtTarget).ToShortDateString(), operation.Comment));
                            else
                                GetMApi.Invoke().SetAccComplete(new GateTaskVersion[] { gt });
                        }
                    }

                    // Second pass for PG acknowledgements, with the same send, log and completion
                    // steps as the Backup pass.
                    foreach (GateTaskVersion gt in GetMApi.Invoke().GetTargetAcc(targetAccPG.ToString()))
                    {
                        if (gt.GateTask == GateTasks.PG)
                        {
                            Logger.LogWrite(ELevel.Debug, ETaskType.SYSTEM, string.Format("Отправляем 'просроченную' квитанцию {0}_{1} от '{2}' на {3}", "ПГ", gt.xTask, gt.clientId, TimeConverter.SystemToLocalHqEx(gt.DtTarget).ToShortDateString()));
                            ResultTaskOperate operation = new AGW_SendAccTask(gt.DtTarget, gt.xTask, gt.GateTask, gt.clientId, curUser, gt.idGate) { LogPrefix = "Отправка пропущенных квитанций" }.ExecuteOperation();

                            if (!operation.IsComplete)
                                Logger.LogWrite(ELevel.Debug, ETaskType.SYSTEM, string.Format("Ошибка отправки квитанции на {0}: {1}", TimeConverter.SystemToLocalHqEx(gt.DtTarget).ToShortDateString(), operation.Comment));
                            else
                                GetMApi.Invoke().SetAccComplete(new GateTaskVersion[] { gt });
                        }
                    }
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    // One exception ends the whole pass; whatever was not sent waits for the next
                    // cycle.
                    Logger.LogWrite(ELevel.Error, ETaskType.SYSTEM, "Ошибка отправки пропущенных квитанций: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Остановить встроенное AGW расписание для обработки квитанций
        /// </summary>
        public static void StopSendAcc()
        {
            try
            {
                if (cycleSendAcc != null)
                    cycleSendAcc.Abort();
                // Resetting the field lets a later StartSendAcc create a fresh loop thread.
                cycleSendAcc = null;
            }
            catch {}
        }
#endregion

#region Конфигурационные функции

        /// <summary>
        /// Managers stored together by SetManagers under LockerManager; a non-null mngrGW is what
        /// lets the lazy creation of ModelManager happen.
        /// </summary>
        static ManagerNews _mngrNews;
        static ManagerGI _mngrGI;
        static GateWayManager mngrGW;
        static ManagerEquipments mngrEquipments;
        static ManagerMetadata mngrMetaData;
        static IManagerModules mngrModules;
        static ManagerPlan mngrPaln;
        static ManagerOptions mngrOptions;
        static ManagerBack53500 mngrBackVersion;

        /// <summary>
        /// When UseLocalParam is set, it overrides the reserve URI and the swap flag. UI.Login is
        /// read without a null check in UserDescription and GetConnParam, so SetLocalParam must
        /// have run before them.
        /// </summary>
        static LocalParams LocalParam;
        /// <summary>
        /// Guards ThreadPool and the thread counters; in CompleteTask it is taken inside
        /// TaskLocker.
        /// </summary>
        static object ThreadLocker = new object();
        /// <summary>
        /// StartNewThread sets it once per call; an AutoResetEvent lets one waiting thread through
        /// per Set.
        /// </summary>
        static AutoResetEvent WorkThreadStart = new AutoResetEvent(false);
        /// <summary>
        /// StartNewThread adds a worker only while this count is below one.
        /// </summary>
        static int IdleWorkThread;
        static List<AGW_WorkThread> ThreadPool = new List<AGW_WorkThread>();
        /// <summary>
        /// Pool size limit; it stays 0 until SetQueueLength runs, and with 0 the test Count &lt; 0
        /// fails, so no worker is created.
        /// </summary>
        static int MaxTreadCount;
        /// <summary>
        /// Running number passed to each new worker; it only grows.
        /// </summary>
        static int CreaterdThreadCount;
        /// <summary>
        /// Counts StartNewThread calls; after the 201st call it exceeds 200 and a sweep of stopped
        /// workers runs.
        /// </summary>
        static int ActivatedThreadCount;
        /// <summary>
        /// Base date for minute offsets: 2011-01-02 00:00 gives 1440.
        /// </summary>
        static readonly DateTime NullTime = new DateTime(2011, 1, 1);
        /// <summary>
        /// All inserts, lookups and removals on this queue happen under TaskLocker.
        /// </summary>
        static SQueue TaskQueue = new SQueue();
        static object TaskLocker = new object();
        static object MessagePostLocker = new object();
        static object MapiLocker = new object();
        static object LockerManager = new object();
        static TreeSource[] ObjectsSource = { new TreeSource(0), new TreeSource(1) };
        static AGW_Model ModelManager;
        /// <summary>
        /// Connection parameters cached by the start of their valid date range; it holds at most
        /// five ranges, is guarded by lockerModelCP and is refreshed when ClearCPCache is set.
        /// </summary>
        static SortedList<DateTime, GCPCover> CPCache = new SortedList<DateTime,GCPCover>();
        static object lockerModelCP = new object();
        /// <summary>
        /// Set by ClearCache and consumed lazily: ClearCPCache by GetConnParam, ClearParamCache by
        /// SysGateParams.
        /// </summary>
        static bool ClearCPCache = false;
        static bool ClearParamCache = false;
        static AutoUpdateGW _sgw;
        /// <summary>
        /// Set by CompleteTask during a schedule build once no other worker is busy with a schedule
        /// task.
        /// </summary>
        static AutoResetEvent QueueFreeForShedule = new AutoResetEvent(false);
        
        /// <summary>
        /// While true, CompleteTask does not requeue finished tasks and may signal
        /// QueueFreeForShedule instead.
        /// </summary>
        static bool BuildingShedule = false;

        /// <summary>
        /// Factory for the aggregate API; the getter is private, so this class reads it only
        /// through GetMApi.
        /// </summary>
        public static Func<IAggregateApi> GetMODESApi { private get; set; } 

        /// <summary>
        /// Инициализация менеджера пула соединений
        /// </summary>
        /// <param name="mngrNews">Менеджер новостей</param>
        /// <param name="MngrGW">Менеджер конфигураций подключений к УСПД</param>
        /// <param name="MngrEquipments">Менеджер описаний УСПД</param>
        /// <param name="MngrMetaData">Менеджер описания запросов</param>
        /// <param name="MngrModules">Менеджер модулей УСПД</param>
        /// <param name="MngrPaln">Менеджер План-графика</param>
        /// <param name="MngrOptions">Менеджер настроек</param>
        /// <param name="MngrBackVersion">Менеджер конфигураций обратных ответов на текущую дату</param>
        /// <param name="mngrGI">менеджер данных графиков СМИ</param>
        public static void SetManagers(ManagerNews mngrNews, GateWayManager MngrGW, 
            ManagerEquipments MngrEquipments, ManagerMetadata MngrMetaData, IManagerModules MngrModules,
            ManagerPlan MngrPaln, ManagerOptions MngrOptions, ManagerBack53500 MngrBackVersion, ManagerGI mngrGI)
        {
            // Holding LockerManager keeps other methods that lock it from reading a half-replaced
            // set of managers.
            lock (LockerManager)
            {
                _mngrNews = mngrNews;
                _mngrGI = mngrGI;
                mngrGW = MngrGW;
                mngrEquipments = MngrEquipments;
                mngrMetaData = MngrMetaData;
                mngrModules = MngrModules;
                mngrPaln = MngrPaln;
                mngrOptions = MngrOptions;
                mngrBackVersion = MngrBackVersion;
            }
        }
        /// <summary>
        /// Задать параметры управления модулем
        /// </summary>
        /// <param name="LP">Параметры управления</param>
        public static void SetLocalParam(LocalParams LP)
        {
            // Assigned without a lock; readers see the new object the next time they read the
            // field.
            LocalParam = LP;
        }
        
        /// <summary>
        /// With local params in use, the reserve URI and its proxy come from them; otherwise from
        /// the gate's reverse URL and the connection's proxy settings.
        /// </summary>
        static _URI GetReservURI(GateConnectionParam CP)
        {
            if (LocalParam != null && LocalParam.UseLocalParam)
                return new _URI(LocalParam.ReservURI, LocalParam.reservProxyAddress,
                    LocalParam.reservProxyUserName, LocalParam.reservProxyPassword, LocalParam.reservProxyUseNTLM);
            else
                return new _URI(CP.Gate.GateReverseURL, CP.proxyAddress, CP.proxyUserName, CP.proxyPassword, CP.proxyUseNTLM);
        }
        /// <summary>
        /// False unless local params are present and enabled.
        /// </summary>
        static Boolean GetSwapGateUrl()
        {
            if (LocalParam != null && LocalParam.UseLocalParam)
                return LocalParam.SwapGateUrl;
            else
                return false;
        }
        /// <summary>
        /// Counts the call, adds a worker when none is idle and the pool is below MaxTreadCount,
        /// removes stopped workers every 201 calls, and always signals WorkThreadStart.
        /// </summary>
        static void StartNewThread()
        {
            lock (ThreadLocker)
            {
                ActivatedThreadCount++;
                // The single & evaluates both tests. With MaxTreadCount 4 and four workers in the
                // pool, nothing is added, but the signal below is still sent.
                if (IdleWorkThread < 1 & ThreadPool.Count < MaxTreadCount)
                {
                    ThreadPool.Add(new AGW_WorkThread(CreaterdThreadCount++));
                    IdleWorkThread++;
                }

                if (ActivatedThreadCount > 200)
                {
                    ActivatedThreadCount = 0;
                    // The loop runs over a copy because removing items from a List while
                    // enumerating it would throw.
                    AGW_WorkThread[] rmws = ThreadPool.ToArray();
                    for (int i = 0; i < rmws.Length; i++)
                    {
                        AGW_WorkThread rmw = rmws[i];
                        if (rmw.IsStoped)
                            ThreadPool.Remove(rmw);
                    }
                }
                // The signal is sent even when no worker was added, so an existing waiting worker
                // wakes and checks the queue.
                WorkThreadStart.Set();
            }
        }
        /// <summary>
        /// Removes every stopped worker and the given one, calling Stop on the given worker. If
        /// that worker is already stopped, it is only removed; a null worker changes nothing.
        /// </summary>
        static void ReleaseThread(AGW_WorkThread Wt)
        {
            lock (ThreadLocker)
            {
                if (Wt != null)
                {

                    AGW_WorkThread[] rmws = ThreadPool.ToArray();
                    for (int i = 0; i < rmws.Length; i++)
                    {
                        AGW_WorkThread rmw = rmws[i];
                        if (rmw.IsStoped)
                            ThreadPool.Remove(rmw);
                        else if (rmw == Wt)
                        {
                            ThreadPool.Remove(rmw);
                            Wt.Stop();

                        }
                    }
                }
            }
        }
       
        /// <summary>
        /// Задать максимальное количество потоков.
        /// Потоки создаются динамически под возникновение несложных нагрузочных ситуаций.
        /// Этот метод позволяет явно определить максимальное число потоков.
        /// </summary>
        /// <param name="MaxCount"></param>
        public static void SetQueueLength(int MaxCount)
        {
            lock (ThreadLocker)
            {
                // Only later calls to StartNewThread use the new limit; existing workers above it
                // stay in the pool.
                MaxTreadCount = MaxCount;
            }
        }

        /// <summary>
        /// Основная управляющая функция. Вложить задания в очередь на выполнение
        /// </summary>
        /// <param name="Tasks"></param>
        public static void ExecuteAsync(IEnumerable<AGW_TaskItem> Tasks)
        {
            // The whole batch goes in under one lock; unlike the single-task overload, exceptions
            // reach the caller.
            lock (TaskLocker)
            {
                foreach (AGW_TaskItem ati in Tasks) TaskQueue.Insert(ati);
            }
            // One start per batch; GetNearTask starts more workers while more than one task is
            // counted.
            StartNewThread();
        }
        /// <summary>
        /// Основная управляющая функция. Вложить задание в очередь на выполнение
        /// </summary>
        /// <param name="Task"></param>
        public static void ExecuteAsync(AGW_TaskItem Task)
        {
            // Errors from the insert or the thread start are logged and not rethrown.
            try
            {
                lock (TaskLocker)
                {
                    TaskQueue.Insert(Task);
                }
                StartNewThread();
            }
            catch (Exception exep)
            {
                Logger.LogWrite(ELevel.Error, ETaskType.SYSTEM, "Ошибка вложения задачи в очередь: " + exep.Message);
            }
        }

        /// <summary>
        /// Whole minutes since NullTime; earlier dates give negative offsets.
        /// </summary>
        static long GetCurretTimeOffset(DateTime dtTarget)
        {
            return (long)(dtTarget - NullTime).TotalMinutes;
        }

        /// <summary>
        /// Inverse of GetCurretTimeOffset: 1440 gives 2011-01-02.
        /// </summary>
        static DateTime GetDateByTimeOffset(Int64 offset)
        {
            return NullTime.AddMinutes(offset);
        }

        /// <summary>
        /// SQueue.GetCurrent returns the task count, the nearest task and its wait. A wait of 0
        /// means due: the task is removed and returned. Otherwise the method returns null and the
        /// caller gets WaitTime, with the task left in the queue.
        /// </summary>
        static AGW_TaskItem GetNearTask(out long WaitTime, int ThreadNumb)
        {
            AGW_TaskItem ReadyTask = null;
            int CountTask = 0;
            lock (TaskLocker)
            {
                CountTask = TaskQueue.GetCurrent(out ReadyTask, out WaitTime);
                if (WaitTime == 0)
                    TaskQueue.Remove(ReadyTask);
                else
                {
                    if (ReadyTask != null)
                    {
                        // LogPrefix is cleared on the task that stays queued before it is written
                        // to the log.
                        ReadyTask.LogPrefix = null;
                        Logger.LogWrite(ELevel.Debug, ETaskType.SYSTEM, string.Format("Поток {0} остановлен на {1}(мин). Следующая задача {2}", ThreadNumb, WaitTime, ReadyTask.ToString()));
                    }
                    else
                        Logger.LogWrite(ELevel.Debug, ETaskType.SYSTEM, string.Format("Поток {0} остановлен. Ожидающих задач нет.", ThreadNumb));
                    ReadyTask = null;
                }
            }

            // Runs after TaskLocker is released. When more than one task is counted, another
            // worker is started to share the load.
            if (CountTask > 1)
                AGW_ConnectionPoolManager.StartNewThread();

            return ReadyTask;
        }

        /// <summary>
        /// Messages are posted first. Since &amp;&amp; binds tighter than ||, the branch runs when
        /// SetComplete returns true, or during a schedule build for a schedule task.
        /// </summary>
        static void CompleteTask(AGW_WorkThread wt, AGW_TaskItem Task, ResultTaskOperate TaskResult)
        {
            PostMessages(TaskResult.ResultMessages);
            if (Task.SetComplete(TaskResult.IsComplete, TaskResult.MaxWait) || BuildingShedule && Task.IsSchedule)
            {
                lock (TaskLocker)
                {
                    // During a build, the task is not reinserted. The method returns early while
                    // any other worker is busy with a schedule task, so only the last one sets
                    // QueueFreeForShedule.
                    if (BuildingShedule)
                    {
                        lock (ThreadLocker)
                        {
                            foreach (AGW_WorkThread twt in ThreadPool)
                                if (wt != twt && twt.IsScheduleTask && !twt.IsIdle)
                                    return;
                        }
                        QueueFreeForShedule.Set();
                    }
                    else
                        TaskQueue.Insert(Task);
                }
            }
        }

        /// <summary>
        /// Extension that lists substation names with a leading separator: names A and B give
        /// ";A;;B;"? No: the first gets ";" plus "A;", giving ";A;B;". A null parameter gives an
        /// empty string.
        /// </summary>
        public static string SubStationsToString(this GateConnectionParam CP)
        {
            StringBuilder sb = new StringBuilder();
            if (CP != null)
            {
                foreach (SubStations ss in CP.SubInfr)
                    sb.AppendFormat("{0}{1};", sb.Length == 0 ? ";" : null, ss.name);
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Events are raised one at a time under MessagePostLocker, and null entries are skipped.
        /// An exception is logged and skips the events left in the list.
        /// </summary>
        static void PostMessages(IEnumerable<MEvent> Lst)
        {
            try
            {
                lock (MessagePostLocker)
                {
                    if (Lst != null && GetMApi != null)
                    {
                        foreach (MEvent me in Lst)
                            if (me != null)
                                GetMApi.Invoke().GenerateEvent(me);
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.LogWrite(ELevel.Error, ETaskType.SYSTEM, "Не удалось уведомить систему. " + exp.Message);
            }
        }
#endregion
#region То, что дает доступ к внешним интерфейсам

        /// <summary>
        /// Only reading the delegate is locked; the call itself runs outside MapiLocker.
        /// </summary>
        static Func<IAggregateApi> GetMApi
        {
            get
            {
                lock (MapiLocker)
                {
                    return GetMODESApi;
                }
            }
        }

        /// <summary>
        /// NSIOID and GateWays flag both tree sources and the parameter cache by date; GateConnect
        /// and IEC flag the gate parameters and the cache by date; null flags everything; any other
        /// value does nothing.
        /// </summary>
        public static void ClearCache(NSIType? TType)
        {
            if (TType != null)
            {
                switch ((NSIType)TType)
                {
                    case NSIType.НСИOID:
                    case NSIType.GateWays:
                        try
                        {
                            foreach (TreeSource ts in ObjectsSource)
                                ts.ClearCache = true;
                        }
                        catch { }

                        ClearCPCache = true;
                        break;
                    case NSIType.GateConnect:
                    case NSIType.IEC:
                        ClearParamCache = ClearCPCache = true;
                        break;
                }
            }
            else
            {
                foreach (TreeSource ts in ObjectsSource)
                    ts.ClearCache = true;
                ClearParamCache = ClearCPCache = true;
            }
        }

        /// <summary>
        /// Returns the local user's Description when the login matches and the description is not
        /// blank; otherwise it returns the login unchanged.
        /// </summary>
        static string UserDescription(string user)
        {
            return !LocalParam.UI.Login.Equals(user) ? user : string.IsNullOrWhiteSpace(LocalParam.UI.Description) ? user : LocalParam.UI.Description;
        }
#endregion
#region Шлюзы
        /// <summary>
        /// Equal zones return the time unchanged; from zone 0 it converts Hq1 to Hq2, and from any
        /// other zone Hq2 to Hq1. For example (dt, 0, 1) uses SystemHq1ToSystemHq2.
        /// </summary>
        static DateTime TimeConv(DateTime dt, int InArea, int OutArea)
        {
            if (InArea != OutArea)
                if (InArea == 0)
                    return TimeConverter.SystemHq1ToSystemHq2(dt);
                else
                    return TimeConverter.SystemHq2ToSystemHq1(dt);
            else
                return dt;
        }

        /// <summary>
        /// Получить конфигурации присутствующих в БД подключений 
        /// </summary>
        /// <returns>Массив конфигураций</returns>
        /// <param name="User">Пользователь, запрашивающий конфигурации</param>
        /// <param name="Clients">Список идентификаторов клиентов для фильтрации</param>
        /// <param name="FullDate">Режим полного контроля даты, ставить НЕ true!</param>
        public static GateConnection[] GetGateWayConnect(String User, String[] Clients, Boolean FullDate, DateTime? dtTarget)
        {

            // The model is built on the first call after mngrGW is set; until then the aggregate
            // API answers.
            if (mngrGW != null && ModelManager == null)
                ModelManager = new AGW_Model(mngrGW);
            if (ModelManager == null)
                return GetMApi.Invoke().GetGateWayConnect(false, dtTarget, Clients);
            else
            {
                DateTime? MinDt;
                DateTime? MaxDt;
                // The validity range from the model is discarded here; only GetConnParam uses it.
                lock (LockerManager)
                    return ModelManager.GetGateWayConnect(User, Clients, FullDate, out MinDt, out MaxDt, dtTarget);
            }


        }
        /// <summary>
        /// Обновить данные о существующих подключениях
        /// </summary>
        /// <param name="ODS">Массив подключений</param>
        /// <param name="userlogin">Пользователь, вносящий изменения</param>
        public static void UpdateGateWayConnect(GateConnectionParam[] ODS, String userlogin)
        {
            if (mngrGW != null && ModelManager == null)
                ModelManager = new AGW_Model(mngrGW);
            if (ModelManager != null)
            {
                lock (LockerManager)
                {
                    ModelManager.UpdateGateWayConnect(ODS, userlogin);
                }
                // The cache flags are set after the lock is released, so the next GetConnParam
                // reloads.
                ClearCache(NSIType.GateConnect);
            }
        }
        /// <summary>
        /// Все известные идентификаторы клиентов.
        /// </summary>
        /// <param name="userlogin">Пользователь, запрашивающий идентификаторы</param>
        /// <returns></returns>
        public static String[] GetAllClientId(String userlogin)
        {
            if (mngrGW != null && ModelManager == null)
                ModelManager = new AGW_Model(mngrGW);
            if (ModelManager != null)
            {
                lock (LockerManager)
                {
                    return ModelManager.GetAllClientId(userlogin);
                }
            }
            else
                return new String[0];
        }

        /// <summary>
        /// Получить конфигурации обратных подключений 
        /// </summary>
        /// <param name="dt">дата, на которую смотрим подключения</param>
        /// <param name="ClientId">Id клиента</param>
        /// <param name="UserLogin">Логин пользователя</param>
        /// <returns>Массив конфигураций</returns>
        public static GateTaskVersion[] GetBackVersionByDayFromDBModes(DateTime dt, String ClientId, String UserLogin)
        {
            // Depends only on mngrBackVersion, not on the model.
            if (mngrBackVersion != null)
            {
                lock (LockerManager)
                {
                    return mngrBackVersion.GetCurrentBackVersionByDay(dt, ClientId, UserLogin);
                }
            }
            else
                return new GateTaskVersion[0];
        }


        /// <summary>
        /// Получить список всех известных шлюзов. Только чтение.
        /// </summary>
        /// <returns>Список всех известных шлюзов</returns>
        public static List<GateWay> GetAllGatesLocal()
        {
            if (mngrGW != null && ModelManager == null)
                ModelManager = new AGW_Model(mngrGW);
            if (ModelManager == null)
                return GetMApi.Invoke().GetAllGate();
            else
            {
                lock (LockerManager)
                    return ModelManager.GetAllGates().ToList();
            }
        }
        /// <summary>
        /// Обновить список шлюзов.
        /// </summary>
        /// <param name="Gates">Шлюзы для сохранения</param>
        /// <returns>Результат операции</returns>
        public static ResultOperation SetAllGates(GateWay[] Gates)
        {
            if (mngrGW != null && ModelManager == null)
                ModelManager = new AGW_Model(mngrGW);
            if (ModelManager != null)
            {
                // The flags are set before saving, so a failed save also invalidates the caches.
                ClearCache(NSIType.IEC);
                lock (LockerManager)
                    return ModelManager.SetAllGates(Gates);
            }
            else
                return new ResultOperation() { Completed = false, CompletedMessage = "не инициализирован менеджер GW" };
        }
#endregion

#region параметры квитирования

        /// <summary>
        /// Returns the cached acknowledgement parameters and fetches them again when they are
        /// missing or ClearParamCache is set; the single | evaluates both tests.
        /// </summary>
        static AutoUpdateGW SysGateParams()
        {
            if (_sgw == null | ClearParamCache)
            {
                ClearParamCache = false;
                _sgw = GetMApi.Invoke().AutoUpdateGS(null, false);
            }
            return _sgw;
        }
#endregion
        /// <summary>
        /// Without a model, the parameters come from the API on each call. With one, they come from
        /// a cache of up to five date ranges. Both paths pass the result through
        /// LocalParams.SubsAndDcrp.
        /// </summary>
        static IEnumerable<GateConnectionParam> GetConnParam(string UserLogin, string ClientId, DateTime dtTarget, bool CopySubObjects, int? Gate = null)
        {
            IEnumerable<GateConnectionParam> GCP = null;

            lock (lockerModelCP)
            {
                if (mngrGW != null && ModelManager == null)
                    ModelManager = new AGW_Model(mngrGW);
            }

            if (ModelManager == null)
            {
                // ClientId is wrapped even when null, giving a one-element array with null. A Gate
                // value filters by gate id.
                if (Gate != null)
                    GCP = GetMApi.Invoke().GetGateWayConnect(false, dtTarget, new string[] { ClientId }).SelectMany(connect => connect.Gates).Where(k => k.Gate.idGate == Gate);
                else
                    GCP = GetMApi.Invoke().GetGateWayConnect(false, dtTarget, new string[] { ClientId }).SelectMany(connect => connect.Gates);
            }
            else
            {
                lock (lockerModelCP)
                {
                    // A pending clear empties the whole cache before the lookup.
                    if (ClearCPCache)
                    {
                        ClearCPCache = false;
                        Logger.LogWrite(ELevel.Info, ETaskType.SYSTEM, "Очистка кэша CPs для AGW");

                        CPCache.Clear();
                    }

                    DateTime? rs = null;

                    DateTime MinLastUse = DateTime.MinValue;
                    DateTime MaxLastUse = DateTime.MaxValue;
                    // A single pass finds the entry whose [key, dtTo) range covers dtTarget and
                    // records the entry with the earliest LastUse: its key in MinLastUse and its
                    // time in MaxLastUse.
                    foreach (KeyValuePair<DateTime, GCPCover> kv in CPCache)
                    {
                        // When several ranges cover the date, the last one in key order wins.
                        if (dtTarget >= kv.Key & dtTarget < kv.Value.dtTo)
                            rs = kv.Key;
                        if (kv.Value.LastUse < MaxLastUse)
                        {
                            MinLastUse = kv.Key;
                            MaxLastUse = kv.Value.LastUse;
                        }
                    }
                    if (rs != null)
                    {
                        GCPCover gcp = CPCache[(DateTime)rs];
                        // A hit refreshes LastUse, which moves the entry away from eviction.
                        gcp.LastUse = DateTime.UtcNow;
                        GCP = gcp.GetCopy(UserLogin, ClientId, CopySubObjects, Gate);
                    }
                    else
                    {
                        DateTime? MinDt;
                        DateTime? MaxDt;
                        // On a miss, the model is queried for all clients with full date control
                        // as the local user. The returned bounds set the range the entry is valid
                        // for, and a null bound means unlimited.
                        GateConnection[] gw = ModelManager.GetGateWayConnect(LocalParam.UI.Login, null, true, out MinDt, out MaxDt, dtTarget);
                        GCPCover ngcp = new GCPCover()
                        {
                            CPs = gw.SelectMany(connect => connect.Gates),
                            LastUse = DateTime.UtcNow,
                            dtFrom = MinDt != null ? (DateTime)MinDt : DateTime.MinValue,
                            dtTo = MaxDt != null ? (DateTime)MaxDt : DateTime.MaxValue
                        };
                        // Below five entries the new range is added. If its start is already a
                        // key, the old entry stays, but this call still returns data from the new
                        // one.
                        if (CPCache.Count < 5)
                        {
                            if (!CPCache.ContainsKey(ngcp.dtFrom))
                                CPCache.Add(ngcp.dtFrom, ngcp);
                            GCP = ngcp.GetCopy(UserLogin, ClientId, CopySubObjects, Gate);
                        }
                        else
                        {
                            // When full, the least recently used entry goes, along with every
                            // entry that holds the new range's start or end. With a cached [1,10)
                            // and a new [5,12), 5 falls in [1,10), so that entry is removed.
                            if (CPCache.ContainsKey(MinLastUse))
                            {
                                //очистка данных
                                List<DateTime> ClearList = new List<DateTime>();
                                ClearList.Add(MinLastUse);
                                foreach (KeyValuePair<DateTime, GCPCover> kv in CPCache)
                                {
                                    if (ngcp.dtFrom >= kv.Value.dtFrom & ngcp.dtFrom < kv.Value.dtTo |
                                        ngcp.dtTo > kv.Value.dtFrom & ngcp.dtTo <= kv.Value.dtTo)
                                    {
                                        ClearList.Add(kv.Key);
                                    }
                                }
                                foreach (DateTime dt in ClearList)
                                {
                                    if (CPCache.ContainsKey(dt))
                                    {
                                        // The parameter list is released before the entry is
                                        // removed from the cache.
                                        CPCache[dt].CPs = null;
                                        CPCache.Remove(dt);
                                    }
                                }
                                if (!CPCache.ContainsKey(ngcp.dtFrom))
                                    CPCache.Add(ngcp.dtFrom, ngcp);
                                GCP = ngcp.GetCopy(UserLogin, ClientId, CopySubObjects, Gate);
                            }
                            else
                                GCP = new GateConnectionParam[] { };
                        }
                    }
                }
            }
            // Both the API and the cache path go through this step, together with LocalParam.
            return LocalParams.SubsAndDcrp(GCP, LocalParam);
        }
    }
}
