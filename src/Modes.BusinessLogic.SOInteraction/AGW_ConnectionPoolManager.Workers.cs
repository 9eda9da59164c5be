/*
 * Runs the gateway side of the connection pool. Tasks wait in a queue kept sorted by start offset
 * and priority, and background worker threads take the nearest due task, run its ExecuteOperation
 * and pass the result to CompleteTask. The queue and the workers share state of the enclosing
 * class: ThreadLocker, the IdleWorkThread counter and the WorkThreadStart and QueueFreeForShedule
 * events, which let the schedule tell when the queue holds no schedule work. A scheduled reinit
 * task rebuilds that schedule on a pool thread, helped by small representer classes for tasks and
 * connection points. TreeSource lends out per-day copies of the object tree, one borrower per
 * copy, and MessageManager sends XML to a gateway's main address and falls back to the reserve one
 * on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using Modes.DataAccess;
using Modes.NetAccess;

namespace Modes.BusinessLogic.SOInteraction
{
    /// <summary>
    /// Управляет очередью задач на получение данных от агрегированных КП (с учетом их требований к синхронизации)
    /// </summary>
    public static partial class AGW_ConnectionPoolManager
    {
        /// <summary>
        /// Задача получения новостей.
        /// </summary>
        public partial class AGW_NewsTask : AGW_TaskItem
        {
            #region ToString
            public override string ToString()
            {
                // The text depends on GetData: when it is set the task fetches news, otherwise
                // only news versions. LogPrefix carries the worker thread number once a thread has
                // picked the task up.
                if (GetData) return string.Format("{0}Получение новостей, ожидание {1}", LogPrefix, WaitTime());
                else return string.Format("{0}Получение версий новостей, ожидание {1}", LogPrefix, WaitTime());
            }
            #endregion
        }

        /// <summary>
        /// Переинициализация шлюзов.
        /// </summary>
        public class AGW_ReInit : AGW_TaskItem
        {
            /// <summary>
            /// Both counts are only stored here and handed unchanged to ReBuildShedule when the
            /// task runs.
            /// </summary>
            private int _qeueryNSI;
            private int _qeuryNews;

            #region .ctor(...)
            /// <summary>
            /// Passes Priority.Schedule to the base, which is the priority that RemoveAllSchedule
            /// and the workers' IsScheduleTask flag test for.
            /// </summary>
            public AGW_ReInit(long timeStart, int qeueryNSI, int qeuryNews, string userLogin) :
                base(Priority.Schedule, DateTime.UtcNow, timeStart, timeStart + 60, 60, -1, userLogin)
            {
                _qeueryNSI = qeueryNSI;
                _qeuryNews = qeuryNews;
            }
            #endregion

            #region ResultTaskOperate ExecuteOperation()
            public override ResultTaskOperate ExecuteOperation()
            {
                // The task reports success at once; MaxWait of 100000 is the limit it asks for,
                // and nothing waits for the rebuild itself.
                ResultTaskOperate res = new ResultTaskOperate() { IsComplete = true, MaxWait = 100000 };
                Logger.LogWrite(ELevel.Info, ETaskType.ConnectionPool, 
                    string.Format("{0}Плановая переинициализация", LogPrefix));
                // The rebuild runs on a .NET thread pool work item, so the worker thread is
                // released right away. The full System.Threading name is needed because the
                // enclosing class has its own ThreadPool member, the list of AGW_WorkThread
                // objects. The task passes itself as state and reads its login and counts back
                // from it.
                System.Threading.ThreadPool.QueueUserWorkItem(o =>
                {
                    AGW_ReInit curent = o as AGW_ReInit;
                    if (curent != null) ReBuildShedule(curent.UserLogin, curent._qeueryNSI, curent._qeuryNews);
                }, this);
                return res;
            }
            #endregion
            #region List<Modes.NetAccess.MEvent> GetExternalError(string ErrorText)
            /// <summary>
            /// A reinit talks to no external device, so an aborted or failed run adds no error
            /// events.
            /// </summary>
            internal override List<Modes.NetAccess.MEvent> GetExternalError(string ErrorText)
            {
                return new List<Modes.NetAccess.MEvent>();
            }
            #endregion
        
            #region ToString
            public override string ToString()
            {
                return string.Format("{0}Плановая переинициализация", LogPrefix);
            }
            #endregion

        }

        /// <summary>
        /// Очередь заданий для обработки шлюзами
        /// </summary>
        private class SQueue
        {
            /// <summary>
            /// В очереди расположены все упорядоченные по времени старта, но не исполненные задачи
            /// </summary>
            private List<AGW_TaskItem> Lst = new List<AGW_TaskItem>();

            #region  void Insert(AGW_TaskItem val)
            /// <summary>
            /// Добавление задачи в очередь
            /// </summary>
            /// <param name="val"></param>
            public void Insert(AGW_TaskItem val)
            {
                // An empty list is handled on its own because the search below reads Lst[base_num]
                // before any bounds check.
                if (Lst.Count == 0) Lst.Add(val);
                else
                {
                    // Binary search over the range Start..end by ExecuteOff, with base_num as the
                    // probe. Trace with offsets 10, 20, 30 and a new 25: probe 1 holds 20, so
                    // Start and the probe become 2. 30 is larger and the probe equals Start, so 25
                    // is inserted at index 2.
                    int Start = 0;
                    int base_num = Lst.Count/2;
                    int end = Lst.Count - 1;

                    while (true)
                    {
                        // On equal offsets priority decides. A smaller Priority value moves left
                        // past neighbours with the same offset and a larger value; a larger one
                        // moves right past those with a smaller value. With equal priority the new
                        // task goes in front of the probe.
                        if (val.ExecuteOff == Lst[base_num].ExecuteOff)
                        {
                            if (val.Priority < Lst[base_num].Priority)
                            {
                                while (base_num - 1 >= 0 && val.ExecuteOff == Lst[base_num - 1].ExecuteOff &&
                                       val.Priority < Lst[base_num - 1].Priority) base_num--;
                            }
                            else if (val.Priority > Lst[base_num].Priority)
                            {
                                base_num++;
                                while (base_num < Lst.Count && val.ExecuteOff == Lst[base_num].ExecuteOff &&
                                       val.Priority > Lst[base_num].Priority) base_num++;
                            }
                            Lst.Insert(base_num, val);
                            break;
                        }
                        // The new task is later than the probe. If the probe is the last index of
                        // the range, the task goes after it; otherwise the search moves to the
                        // right half, and this expression equals Start + (end - Start)/2, its
                        // midpoint.
                        if (val.ExecuteOff > Lst[base_num].ExecuteOff)
                        {
                            if (base_num == end)
                            {
                                Lst.Insert(base_num + 1, val);
                                break;
                            }
                            else
                            {
                                Start = base_num + 1;
                                base_num = Start + (end - base_num - 1)/2;
                            }
                        }
                        else
                        {
                            // The new task is earlier than the probe. If the probe is already the
                            // left bound, the task is inserted there; otherwise the range shrinks
                            // to the left half.
                            if (base_num == Start)
                            {
                                Lst.Insert(Start, val);
                                break;
                            }
                            else
                            {
                                end = base_num - 1;
                                base_num = Start + (base_num - 1 - Start)/2;
                            }
                        }

                    }
                }
            }
            #endregion
            #region  void Remove(AGW_TaskItem val)
            /// <summary>
            /// Удаление задачи из очереди
            /// </summary>
            /// <param name="val"></param>
            public void Remove(AGW_TaskItem val)
            {
                // List.Remove removes the first equal entry and does nothing when the task is
                // absent.
                Lst.Remove(val);
            }
            #endregion
            #region  void RemoveAllSchedule()
            /// <summary>
            /// Удаление всех заданий с приоритетом Priority.Schedule
            /// </summary>
            public void RemoveAllSchedule()
            {
                // Iterates over a copy because removing from Lst while enumerating it would throw.
                foreach (AGW_TaskItem t in Lst.ToArray())
                {
                    if (t.Priority == Priority.Schedule)
                        Lst.Remove(t);
                }

                // Бывает, что создание расписания долго вычисляется и задачи расписания еще выполняются.
                // Пока выполняется задача расписания, очередь не считается свободной для нового расписания.
                lock (AGW_ConnectionPoolManager.ThreadLocker)
                {
                    // If any busy worker is still running a schedule task, the old schedule has
                    // not finished, so the method returns without signalling.
                    foreach (AGW_WorkThread thr in AGW_ConnectionPoolManager.ThreadPool)
                        if (thr.IsScheduleTask && !thr.IsIdle)
                            return;
                }

                // Reached only when no schedule task is running; it tells whatever waits on
                // QueueFreeForShedule that the queue holds no schedule work.
                AGW_ConnectionPoolManager.QueueFreeForShedule.Set();
            }
            #endregion
            #region  int GetCurrent(out AGW_TaskItem Current, out long WaitTime)
            public int GetCurrent(out AGW_TaskItem Current, out long WaitTime)
            {
                // Current is the head task after out-of-time tasks are dropped. WaitTime is how
                // long until that task starts: 0 if it is already due, -1 when the queue ends up
                // empty. The return value counts the tasks at the front whose start offset has
                // been reached.
                long CurrentTime = GetCurretTimeOffset(DateTime.UtcNow);
                Current = null;
                WaitTime = -1;
                if (Lst.Count > 0)
                {
                    while (Lst.Count > 0)
                    {
                        Current = Lst[0];
                        // Only the head is tested. An expired head is removed and logged, then put
                        // back through Insert when SetComplete(true) returns true, and the loop
                        // looks at the new head.
                        if (Current.IsOutOfTime(CurrentTime))
                        {
                            Lst.Remove(Current);
                            Logger.LogWrite(ELevel.Trace, ETaskType.ConnectionPool, "Задача прострочена: " + Current.ToString());
                            if (Current.SetComplete(true))
                                Insert(Current);
                        }
                        else
                        {
                            WaitTime = Current.ExecuteOff - CurrentTime;
                            if (WaitTime < 0) WaitTime = 0;
                            break;
                        }
                    }
                }

                // Because Lst is sorted by ExecuteOff, counting stops at the first future task;
                // offsets 5, 8, 12 at current offset 8 give 2.
                int res = 0;
                while (res < Lst.Count)
                {
                    if (Lst[res].ExecuteOff <= CurrentTime)
                        res++;
                    else
                        break;
                }
                return res;
            }
            #endregion
        }

        #region class ResultTaskOperate
        /// <summary>
        /// Результат выполнения задачи <see cref="AGW_TaskItem"/> в потоке <see cref="AGW_WorkThread"/>
        /// </summary>
        public class ResultTaskOperate
        {
            /// <summary>
            /// true - если операция выполнена успешно
            /// Наличие ошибок внешних устройств устанавлвается в false
            /// </summary>
            public bool IsComplete;
            /// <summary>
            /// в случае, если задача не выполнена Response - null, присутствует комменатрий выполнения.
            /// </summary>
            public string Comment;
            
            /// <summary>
            /// Если MaxWait положительно, указывает на желаемое ограничение длительности выполнения задачи
            /// </summary>
            public int MaxWait = -1;
            
            /// <summary>
            /// Вернувшийся целевой ответ задачи. Например, список событий, в случае 
            /// задачи обновления событий.
            /// </summary>
            public List<MEvent> ResultMessages = new List<MEvent>();
        }
        #endregion

        #region AGW_ResultMessageMaster

        /// <summary>
        /// Выполнение задач, требующих обмена сообщениями с АГВ
        /// </summary>
        private class AGW_WorkThread
        {
            #region Thread th;
            /// <summary>
            /// Set to null when main leaves its loop or when Stop runs.
            /// </summary>
            private Thread th;
            #endregion th

            /// <summary>
            /// Used in log text, in the thread name and as the argument to GetNearTask.
            /// </summary>
            private int Number;		// Порядковый номер

            /// <summary>
            /// Как только поток запускает задачу для обработки - пишет в это свойство признак оработки расписания
            /// </summary>
            public bool IsScheduleTask;

            // Производем отбор задач только для не занятых потоков
            private object locker = new object();
            /// <summary>
            /// Вынуждено прерываем работу, если задача выполнялась более 
            /// </summary>
            public void BreakOperation()
            {
                // The locker makes the idle check and the abort atomic against main, which flips
                // IsIdle under the same lock around each task, so the abort is issued only while
                // IsIdle is false. The abort lands in main's ThreadAbortException handler, which
                // completes the task as failed.
                lock (locker)
                    if (!IsIdle)
                        th.Abort();
            }

            /// <summary>
            /// Определяет ожидание потока. Если true - поток ожидает задач
            /// </summary>
            public bool IsIdle = true;
            /// <summary>
            /// Set by Stop to end the loop, and by main itself when it exits.
            /// </summary>
            public bool IsStoped = false;      // true - поток завершен

            #region Конструктор потока
            public AGW_WorkThread(int Number)
            {
                this.Number = Number;
                // In a custom numeric format the 0 stands for the digit and the other characters
                // are literal, so thread 3 logs "Созан поток _3" and its thread is named "Поток
                // 3".
                ToLog(ELevel.Info, Number.ToString("Созан поток _0"));
                th = new Thread(main);
                // A background thread does not keep the process alive at shutdown.
                th.IsBackground = true;
                th.Name = Number.ToString("Поток 0");
                th.Start();
            }
            #endregion
            #region Логика исполнения потока
            /// <summary>
            /// Each pass asks GetNearTask for a task. With one, the thread marks itself busy, runs
            /// the task and reports through CompleteTask; without one, it sleeps on WorkThreadStart
            /// until it is signalled or the wait expires.
            /// </summary>
            private void main()
            {
                try
                {
                    AGW_TaskItem Current;
                    long WaitTime;
                    while (!IsStoped)
                    {
                        // This decrement pairs with an increment at the end of either branch.
                        // IdleWorkThread therefore leaves this thread out while it picks and runs
                        // a task, and counts it while it waits.
                        lock (ThreadLocker)
                            IdleWorkThread--;
                        Current = GetNearTask(out WaitTime, Number);
                        if (Current != null)
                        {
                            try
                            {
                                lock (locker)
                                    IsIdle = false;
                                // RemoveAllSchedule reads this flag to decide whether a schedule
                                // task is still in progress.
                                IsScheduleTask = Current.Priority == Priority.Schedule;
                                ToLog(ELevel.Info, "запуск. Задача: " + Current.ToString());
                                // Set before ExecuteOperation so the task's own log lines,
                                // including its ToString, carry the thread number. ExecThread lets
                                // the task reach the thread that runs it, for the length of the
                                // call.
                                Current.LogPrefix = Number.ToString("Поток 0: ");
                                Current.ExecThread = this;
                                CompleteTask(this, Current, Current.ExecuteOperation());
                                Current.ExecThread = null;
                                lock (locker)
                                IsIdle = true;
                            }
                            catch (ThreadAbortException)
                            {
                                // Reached when BreakOperation or Stop aborts the thread. The task
                                // is still completed, as failed, with the error events it reports
                                // for cancellation.
                                ToLog(ELevel.Error, "отмена выполнения");
                                CompleteTask(this, Current,
                                             new ResultTaskOperate
                                                 {
                                                     IsComplete = false,
                                                     Comment = "отмена выполнения",
                                                     ResultMessages = Current.GetExternalError("отмена выполнения")
                                                 });
                                Current.ExecThread = null;
                                // Without ResetAbort the runtime rethrows the abort at the end of
                                // this handler and the thread dies. After it, the loop goes on
                                // unless Stop has set IsStoped.
                                Thread.ResetAbort();
                            }
                            catch (Exception e)
                            {
                                ToLog(ELevel.Error, e.Message);
                                // Any other exception completes the task as failed, with the
                                // message as comment and no result messages.
                                CompleteTask(this, Current, new ResultTaskOperate { IsComplete = false, Comment = e.Message, ResultMessages = null});
                                Current.ExecThread = null;
                            }
                            // Needed because the catch branches leave IsIdle false.
                            IsIdle = true;
                            ToLog(ELevel.Info, "завершен. Задача: " + Current.ToString());
                            lock (ThreadLocker)
                                IdleWorkThread++;
                        }
                        else
                        {
                            lock (ThreadLocker)
                                IdleWorkThread++;
                            // WaitTime is taken as minutes: 5 gives 300000 ms. With no positive
                            // wait the thread sleeps an hour, and a signal on WorkThreadStart ends
                            // the sleep early.
                            if (WaitTime > 0)
                                WorkThreadStart.WaitOne((int)WaitTime * 60 * 1000);
                            else
                                WorkThreadStart.WaitOne(60 * 60 * 1000);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception that escapes the loop ends the thread; the lines below mark it
                    // stopped.
                    ToLog(ELevel.Error, "Завершение: " + e.Message);
                }

                IsStoped = true;
                th = null;
                ToLog(ELevel.Error, "Завершён.");
            }
            #endregion
            #region  void ToLog(ELevel ELev, string Message)
            /// <summary>
            /// Вывод в лог от имени потока
            /// </summary>
            /// <param name="ELev"></param>
            /// <param name="Message"></param>
            private void ToLog(ELevel ELev, string Message)
            {
                Logger.LogWrite(ELev, ETaskType.ConnectionPool, string.Format("Поток {0}: {1}", Number, Message));
            }
            #endregion
            #region  void Stop()
            /// <summary>
            /// Останов потока выполнения задач по сбниению событий с КП.
            /// </summary>
            internal void Stop()
            {
                // Set first so the loop ends even if the abort below is skipped or fails; errors
                // from Abort are swallowed.
                this.IsStoped = true;
                try
                {
                    if (th != null && th.IsAlive)
                        th.Abort();
                    th = null;

                }
                catch
                {
                }
            }
            #endregion
        }
        #endregion

        #region class TreeSource
        /// <summary>
        /// Источник поступления копий древа базы
        /// </summary>
        private class TreeSource
        {
            /// <summary>
            /// One cached copy of the tree. MTS is the slice, StartUse is when the copy was lent
            /// out (null means free), and Clients is a name index built on the first lookup.
            /// </summary>
            class MTSDsc
            {
                public IModesTimeSlice MTS;
                public DateTime dtFrom;
                public DateTime dtTo;
                private DateTime? startUse = null;
                public Dictionary<string, IGenObject> Clients;

                public DateTime? StartUse
                {
                    get { return startUse; }
                    set { startUse = value; }
                }

                /// <summary>
                /// The first call walks the whole tree once and fills Clients; later calls use only
                /// the dictionary. Returns null when no object has that name.
                /// </summary>
                public IGenObject GetClinet(string clientId)
                {
                    IGenObject res = null;
                    if (this.Clients != null)
                    {
                        if (!this.Clients.TryGetValue(clientId, out res))
                        {
                            res = null;
                            return null;
                        }
                    }
                    else
                    {
                        this.Clients = new Dictionary<string, IGenObject>();

                        // Depth-first walk with a stack of enumerators instead of recursion. A
                        // popped enumerator is drained, and each object's children are pushed
                        // unless its type is infrangible, so objects inside an infrangible one are
                        // not indexed.
                        IEnumerator<IGenObject> GO_Enum = this.MTS.GenTree.GetEnumerator();
                        Stack<IEnumerator<IGenObject>> GO_Stack = new Stack<IEnumerator<IGenObject>>();
                        GO_Stack.Push(GO_Enum);
                        do
                        {
                            GO_Enum = GO_Stack.Pop();
                            while (GO_Enum.MoveNext())
                            {
                                // The first object met with a given name is kept; later ones with
                                // the same name are neither indexed nor returned.
                                if (!this.Clients.ContainsKey(GO_Enum.Current.Name))
                                {
                                    if (GO_Enum.Current.Name.Equals(clientId))
                                        res = GO_Enum.Current;

                                    this.Clients.Add(GO_Enum.Current.Name, GO_Enum.Current);
                                }

                                if (!GO_Enum.Current.GenObjType.IsInfrangible)
                                    GO_Stack.Push(GO_Enum.Current.Children.GetEnumerator());
                            }
                        } while (GO_Stack.Count > 0);

                    }

                    return res;
                }
            }

            #region Обработка скачков памяти

            /// <summary>
            /// Win32 call; passing -1 for both sizes asks Windows to trim the process working set.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("kernel32.dll")]
            private static extern bool SetProcessWorkingSetSize(IntPtr handle, int minimumWorkingSetSize,
                                                                int maximumWorkingSetSize);

            /// <summary>
            /// Счетчик обращений к макетам.
            /// Если накопилось более 20, то компактим память
            /// </summary>
            private int GetCount = 0;

            #endregion
            /// <summary>
            /// At most five copies are kept; GetIGO adds copies until there are five and then
            /// replaces the oldest.
            /// </summary>
            private List<MTSDsc> slices = new List<MTSDsc>();
            /// <summary>
            /// Set from outside to make the next GetIGO drop every cached copy.
            /// </summary>
            public bool ClearCache = false;

            private object locker = new object();
            /// <summary>
            /// Starts set so the first caller does not wait. Each GetFromCash and each Release sets
            /// it to wake one waiting caller.
            /// </summary>
            private AutoResetEvent TryGetEvent = new AutoResetEvent(true);
            private int idArea;
            public TreeSource(int idArea)
            {
                this.idArea = idArea;
            }


            /// <summary>
            /// Возвращает древо для поиска объектов
            /// </summary>
            /// <param name="dtTarget"></param>
            /// <param name="clientId"></param>
            /// <returns></returns>
            public IGenObject GetIGO(DateTime dtTarget, string clientId)
            {
                #region Очистка кэша по команде -- коопия шаблонов

                // Only one housekeeping branch runs per call, and GetCount grows only when no
                // other branch fires. After 21 plain calls the count is 21, so the 22nd call
                // collects garbage, trims memory and resets the count to 0.
                lock (locker)
                {
                    if (ClearCache)
                    {
                        this.ClearCache = false;
                        Logger.LogWrite(ELevel.Warning, ETaskType.ConnectionPool, "Очистка кэша леса для AGW");
                        foreach (MTSDsc dsc in slices)
                            dsc.MTS = null;
                        slices.Clear();
                    }
                    else if (GetCount > 20)
                    {
                        Logger.LogWrite(ELevel.Warning, ETaskType.ConnectionPool, "20 операций с макетами AGW");
                        GetCount = 0;
                        GC.Collect();
                        SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
                    }
                    else if (Environment.WorkingSet > 512*1024*1024)
                    {
                        // 512*1024*1024 bytes is 512 MB; a larger working set triggers the same
                        // collection and trim and restarts the count.
                        Logger.LogWrite(ELevel.Warning, ETaskType.ConnectionPool, "Выделено под System.Environment.WorkingSet более 512 MB");
                        GetCount = 0;
                        GC.Collect();
                        SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
                    }
                    else
                    {
                        GetCount++;
                    }
                }
                #endregion

                // Loops until a copy is lent out. Each pass waits on TryGetEvent for at most 10 s,
                // so a missed signal only delays the next check.
                while (true)
                {
                    TryGetEvent.WaitOne(10000);
                    lock (locker)
                    {
                        #region Поиск MTS среди имеющихся

                        int ITarget = -1;
                        int oldestItem = -1;

                        // A free copy whose slice range covers dtTarget (DtFrom inclusive, DtTo
                        // exclusive) is a hit, and if several match, the last one wins. The loop
                        // also tracks the copy with the earliest StartUse; free copies count as
                        // DateTime.MinValue, so they are picked first.
                        for (int i = 0; i < slices.Count; i++)
                        {
                            if (!slices[i].StartUse.HasValue &&
                                slices[i].MTS.DtFrom <= dtTarget &&
                                slices[i].MTS.DtTo > dtTarget)
                            {
                                ITarget = i;
                            }

                            if (oldestItem == -1 || (slices[i].StartUse ?? DateTime.MinValue) < (slices[oldestItem].StartUse ?? DateTime.MinValue))
                            {
                                oldestItem = i;
                            }

                        }
                        
                        #endregion
                        if (ITarget != -1)
                        {
                            return GetFromCash(clientId, slices[ITarget], out ITarget);
                        }

                        // Below five copies a new slice for the day is loaded and lent out at
                        // once. The load runs inside the lock, so other callers wait for it.
                        if (slices.Count < 5)
                        {

                            MTSDsc temp = new MTSDsc { MTS = GetMApi().GetGenObjectsForDay(dtTarget, idArea, false), StartUse = DateTime.UtcNow };
                            temp.dtFrom = temp.MTS.DtFrom ?? DateTime.MinValue;
                            temp.dtTo = temp.MTS.DtTo ?? DateTime.MaxValue;
                            slices.Add(temp);

                            return GetFromCash(clientId, temp, out ITarget);
                        }
                        if (oldestItem != -1)
                        {
                            MTSDsc mtsTarget = slices[oldestItem];

                            // A free copy counts as MinValue and always passes this test; a busy
                            // one is replaced only after more than 30 s of use. Otherwise the loop
                            // goes round and waits again.
                            if ((DateTime.UtcNow - (mtsTarget.StartUse ?? DateTime.MinValue)).TotalSeconds > 30)
                            {

                                // Копия леса свободна или занята дольше допустимого -- заменяем ее новой копией
                                Logger.LogWrite(ELevel.Warning, ETaskType.ConnectionPool, "Исключаем подвисшее древо");
                                MTSDsc temp = new MTSDsc { MTS = GetMApi().GetGenObjectsForDay(dtTarget, idArea, false), StartUse = DateTime.UtcNow };
                                temp.dtFrom = temp.MTS.DtFrom ?? DateTime.MinValue;
                                temp.dtTo = temp.MTS.DtTo ?? DateTime.MaxValue;

                                // The replaced copy's slice and index are dropped before it leaves
                                // the list, so a later Release for that slice no longer matches
                                // any entry.
                                mtsTarget.MTS = null;
                                mtsTarget.Clients.Clear();
                                mtsTarget.Clients = null;

                                slices.RemoveAt(oldestItem);
                                slices.Add(temp);


                                return GetFromCash(clientId, temp, out ITarget);


                            }
                            else
                                continue;
                        }

                    }
                }
            }

            /// <summary>
            /// Lends the copy only when the client is found: StartUse then records the time,
            /// otherwise the copy is marked free again. In both cases one waiting caller is woken.
            /// index is always -1.
            /// </summary>
            private IGenObject GetFromCash(string clientId, MTSDsc item, out int index)
            {
                index = -1;

                IGenObject ret = item.GetClinet(clientId);

                if (ret != null)
                {
                    item.StartUse = DateTime.UtcNow;
                }
                else
                    item.StartUse = null;

                TryGetEvent.Set();

                return ret;

            }

            /// <summary>
            /// Освобождает ранее выделенный объект макетов
            /// </summary>
            /// <param name="TargetTS"></param>
            public void Release(IModesTimeSlice TargetTS)
            {
                // Slices are matched by reference, since == on interface-typed operands compares
                // references. An unknown slice changes nothing but still wakes a waiter.
                lock (locker)
                {
                    foreach (MTSDsc dsc in slices)
                    {
                        if (dsc.MTS == TargetTS)
                        {
                            dsc.StartUse = null;
                            break;
                        }
                    }
                }
                TryGetEvent.Set();
            }
        }
        #endregion

        #region private class GCPCover
        /// <summary>
        /// Кэш копий ConnectionPoint
        /// </summary>
        private class GCPCover
        {
            /// <summary>
            /// GetCopy never changes this set and returns fresh copies of its entries.
            /// </summary>
            public IEnumerable<GateConnectionParam> CPs;
            public DateTime dtFrom;
            public DateTime dtTo;
            public DateTime LastUse;

            /// <summary>
            /// Возвращает копии некоторых КП
            /// </summary>
            /// <param name="UserLogin">Сотрудник</param>
            /// <param name="ClientId">Идентификатор объекта</param>
            /// <param name="CopySubObjects">Копировать ли дочерние объекты инфорнарушимого объекта</param>
            /// <param name="Gates">Фильтрация результирующего множества по идентификаому шлюза. Если null -- то все</param>
            /// <returns></returns>
            public GateConnectionParam[] GetCopy(string UserLogin, string ClientId, bool CopySubObjects, int? Gates)
            {
                // A blank ClientId or a null Gates turns that filter off. The id test is an
                // ordinal, case-sensitive Equals, and no match gives an empty array.
                List<GateConnectionParam> lst = new List<GateConnectionParam>();

                foreach (GateConnectionParam cp in CPs)
                    if ((string.IsNullOrWhiteSpace(ClientId) || cp.clientId.Equals(ClientId))
                        && (!Gates.HasValue || (Gates.Value == cp.Gate.idGate)))
                        lst.Add(cp.GetCopy(UserLogin, CopySubObjects));

                return lst.ToArray();
            }

        }

        #endregion

        #region private class TaskRepresenter
        /// <summary>
        /// Describes one schedule task type for an area; ToString prints type, subtype and week
        /// offset.
        /// </summary>
        private class TaskRepresenter
        {

            public int TargetDayShift;
            public int off;
            public string SubType;
            public Modes.ScheduleType Type;
            public int WeekStartStartOffset;
            public int QueryLength;
            public int IdArea;

            public override string ToString()
            {
                return string.Format("{0}; {1}; {2}", Type, SubType, WeekStartStartOffset);
            }

            public int BaseIncrement
            {
                get
                {
                    // Twenty percent of QueryLength, clamped to 20..60: 150 gives 30, 50 gives 10
                    // raised to 20, 500 gives 100 cut to 60. The int cast truncates, so 149 gives
                    // 29.
                    int val = (int)(this.QueryLength * 0.2);

                    return Math.Min(60,
                        Math.Max(val, 20));
                }
            }

            /// <summary>
            /// Packs the values as decimal digits: (3, 2, 5) gives 325. Type and Wdt stay distinct
            /// only from 0 to 9, since larger values carry into the next digit.
            /// </summary>
            public static int GetKey(int idArea, int Type, int Wdt)
            {
                return idArea * 100 + Type * 10 + Wdt;
            }

            public static int GetKey(int idArea, int Type)
            {
                // Two-part form: (3, 2) gives 32, with Type likewise limited to one digit.
                return idArea * 10 + Type;
            }

        }
        #endregion
        #region private class CPRepresenter
        /// <summary>
        /// Node of a connection-point tree, used to decide where schedule tasks may run and which
        /// of them have already finished.
        /// </summary>
        private class CPRepresenter
        {
            /// <summary>
            /// Linked both ways: CanParentExecuteTask climbs through parent, and IsTaskComplete
            /// descends through children.
            /// </summary>
            public List<CPRepresenter> children = new List<CPRepresenter>();
            public CPRepresenter parent = null;

            //Модификатор для опции копирования в вышестоящие инфорнарушимие элементы
            public int? Higher = null;

            public string ClietnId;
            public int gate;
            public int idArea;
            public int? idCP;

            /// <summary>
            /// Holds keys built by TaskKey; null means nothing has completed at this node.
            /// </summary>
            public List<String> CompleteTask;

            public bool IsPG = false;
            public bool IsBack = false;
            public bool IsInfr = false;

            /// <summary>
            /// ИСпользуется для диагностики
            /// </summary>
            /// <returns></returns>
            public override string ToString()
            {
                return string.Format("{0}; gate: {1}; area: {2}", ClietnId, gate, idArea);
            }

            /// <summary>
            /// Формирует строку для хранения в индексе завершившихся КП и типов заданий
            /// </summary>
            /// <param name="dtTarget"></param>
            /// <param name="Type"></param>
            /// <param name="SubType"></param>
            /// <returns></returns>
            public static string TaskKey(DateTime dtTarget, Modes.ScheduleType Type, int SubType)
            {
                // dtTarget is formatted with the current culture, so two keys compare equal only
                // when built under the same culture. A Backup task of subtype 1 gives the date
                // text, then "_", the Backup enum value and "_1".
                return string.Format("{0}_{1}_{2}", dtTarget, (int)Type, SubType);
            }
            /// <summary>
            /// Проверяет возможность исполненияя задачи в текушем заданном КП
            /// </summary>
            /// <param name="TargetTask"></param>
            /// <returns></returns>
            public bool CanExecuteTask(Modes.ScheduleType TargetTask)
            {
                // True only when no ancestor has the flag for this task type, this node has it,
                // and the node is infrangible or has children. Every task type other than Backup
                // and PG gives false.
                return !CanParentExecuteTask(TargetTask) &&
                    // Одна и та же задача не может быть одновременно на КП и на его предке
                        (
                            (TargetTask == Modes.ScheduleType.Backup && IsBack) || // КП от АГВ к истинным значениям
                            (TargetTask == Modes.ScheduleType.PG && IsPG) // КП с ПИИ
                        ) &&
                        (IsInfr || children.Count > 0); // Только КП с инфорнарушимыми объектами или с дочерними КП
            }

            private bool CanParentExecuteTask(Modes.ScheduleType TargetTask)
            {
                // Recursive walk up the parent chain: true as soon as any ancestor has the
                // matching flag, false once the root is passed.
                return parent != null && ((TargetTask == Modes.ScheduleType.Backup && parent.IsBack) || // КП от АГВ к истинным значениям
                        (TargetTask == Modes.ScheduleType.PG && parent.IsPG) || // КП с ПИИ
                        parent.CanParentExecuteTask(TargetTask));
            }

            public bool IsTaskComplete(string Key)
            {
                // A node counts as complete for a key when it or any descendant holds that key,
                // checked depth-first.
                if (CompleteTask != null && CompleteTask.Contains(Key))
                    return true;
                else
                {
                    foreach (CPRepresenter cpr in children)
                        if (cpr.IsTaskComplete(Key))
                            return true;

                    return false;
                }
            }

        }
        #endregion

        /// <summary>
        /// Представляет информацию о шлюзе АГВ
        /// </summary>
        private class _URI
        {
            /// <summary>
            /// Immutable set of the gate address and proxy settings handed to MessageSender.
            /// </summary>
            public string URL { get; private set; }
            public string proxyURL { get; private set; }
            public string proxyUser { get; private set; }
            public string proxyPass { get; private set; }
            public bool useNTLM { get; private set; }

            public _URI(string url, string pUrl, string pUser, string pPass, bool pU_NTLM)
            {
                this.URL = url;
                this.proxyURL = pUrl;
                this.proxyUser = pUser;
                this.proxyPass = pPass;
                this.useNTLM = pU_NTLM;
            }
        }

        #region MessageManager

        /// <summary>
        /// Формирует и отсылает через MessageSender сообщение в шлюз
        /// </summary>
        private partial class MessageManager
        {
            /// <summary>
            /// Builds the main address from the gate's URL and the connection point's proxy
            /// settings; the reserve address comes from the caller.
            /// </summary>
            private _URI _get_uri(GateConnectionParam cp)
            {
                return new _URI(cp.Gate.gateURL, cp.proxyAddress, cp.proxyUserName, cp.proxyPassword, cp.proxyUseNTLM);
            }

            /// <summary>
            /// Sends xml to one address and waits for the answer; on timeout or a gateway-level
            /// failure it calls itself once for the other address. The first call (previosError
            /// null) uses the main address unless swapReversMain is set, and the retry uses the
            /// main address only when it is set, so each call targets the address the other did
            /// not. forRestart holds that other address and is null on the retry, which limits the
            /// chain to two attempts.
            /// </summary>
            private ResultSOSend Start(int FirstWaiteTime, string logPrefix, string logSuffix, GateConnectionParam cp, bool swapReversMain, XmlDocument xml, _URI __reserv, bool GenerateException = false, bool throwIfMPPMError = false, string previosError = null)
            {

                ManualResetEvent MRE = new ManualResetEvent(false);
                MessageSender ms = null;
                string gateError = null;

                _URI currentProcess = __reserv;
                string KindOfUrl = "резервн";

                // для основного процесса необходимо поменять URI
                _URI forRestart = __reserv;

                // Trace with swapReversMain false: the first call has no previous error, so it
                // takes the main address and keeps the reserve for a restart. The retry has an
                // error, so it takes the reserve with no restart left.
                if (previosError != null && swapReversMain || previosError == null && !swapReversMain)
                {
                    currentProcess = _get_uri(cp);
                    KindOfUrl = "основн";
                }
                else
                    forRestart = _get_uri(cp);

                if (previosError != null)
                    forRestart = null;

                #region Обращение к диспетчеру

                try
                {
                    // A missing address throws here and bypasses the __error branch, so the other
                    // address is not tried.
                    if (string.IsNullOrWhiteSpace(currentProcess.URL))
                        throw new Exception(string.Format("Не задан адрес {0} шлюза", KindOfUrl));

                    Logger.LogWrite(ELevel.Trace, ETaskType.ConnectionPool, string.Format("{0}({1}): обращение к шлюзу со по ({2}ому) адресу {3}, proxy {4}",
                        logPrefix,
                        logSuffix,
                        KindOfUrl,
                        currentProcess.URL,
                        currentProcess.proxyURL));


                    ms = new MessageSender(logPrefix, logSuffix, FirstWaiteTime, xml, cp, currentProcess, MRE);
                    ms.StateChanged += ms_StateChanged;

                    // ms_StateChanged sets MRE once the sender leaves the Sending and Receiving
                    // states.
                    ms.SendMessage();

                    // Ожидание ответа шлюза не более 5 минут
                    if (!MRE.WaitOne(300000))
                    {
                        Logger.LogWrite(ELevel.Error, ETaskType.ConnectionPool,
                                        string.Format("{0}({1}): TimeOut при взаимодествии с {4}ым шлюзом {2}. Текущее состояние {3}", logPrefix, logSuffix, currentProcess.URL,
                                                      ms.State, KindOfUrl));
                        gateError =
                            string.Format("Ошибка получения данных с {0}ого адреса: {1}", KindOfUrl,
                                          currentProcess.URL);
                        goto __error;
                    }


                    string MPPMError = null;

                    // An iserror attribute that parses as true marks an error reported by the SO
                    // side in an otherwise delivered answer. Its text attribute, or a generic word
                    // when it is absent, becomes SOError.
                    if (ms.Result != null && ms.Result.DocumentElement.HasAttribute("iserror") && XmlConvert.ToBoolean(ms.Result.DocumentElement.Attributes["iserror"].Value))
                    {
                        MPPMError = string.Format(
                            "сообщение СО{1}: '{0}'", 
                            (ms.Result.DocumentElement.HasAttribute("text") ? ms.Result.DocumentElement.Attributes["text"].Value : "ошибка"),
                            (string.Format("({0} шлюза)", KindOfUrl))
                            );
                    }

                    // A missing result, or a final state other than Complete or ErrorMessage,
                    // counts as a gateway failure and takes the fallback path; an SO error alone
                    // does not.
                    if (ms.Result == null || (ms.State != MessageSender.MessageSenderState.Complete && ms.State != MessageSender.MessageSenderState.ErrorMessage))
                    {
                        gateError = string.Format("сообщение шлюза {0} (по {1}ому адресу({2})): '{3}'",
                                                  ms.Gate, KindOfUrl, currentProcess.URL, ms.ErrorText);
                        goto __error;
                    }

                    // With throwIfMPPMError set, the SO error is raised as an exception instead of
                    // being returned.
                    if (throwIfMPPMError && !string.IsNullOrWhiteSpace(MPPMError) )
                        throw new Exception(MPPMError);


                    return new ResultSOSend{ Result = ms.Result, SOError = MPPMError};
                }
                finally
                {
                    // This also runs when goto leaves the try block, so the sender and the event
                    // are released before any retry.
                    if (ms != null)
                    {
                        ms.StateChanged -= ms_StateChanged;
                        ms.Dispose();
                    }
                    MRE.Dispose();
                    MRE = null;
                }
                #endregion

                __error:

                Logger.LogWrite(ELevel.Error, ETaskType.ConnectionPool, string.Format("{0}({1}): {2}", logPrefix, logSuffix, gateError));

                // Ошибка в первом шлюзе, обращаемся по другому адресу
                if (forRestart != null && !string.IsNullOrWhiteSpace(forRestart.URL))
                {
                    // The retry passes this call's error as previosError, and its result records
                    // that error as MainGateError.
                    var lr = Start(FirstWaiteTime, logPrefix, logSuffix, cp, swapReversMain, xml, __reserv, GenerateException, throwIfMPPMError, gateError);
                    lr.MainGateError = gateError;
                    return lr;
                }

                // Если нет то либо эксепшнами разбрасываемся, либо возвращаем сообщение об ошибке
                if (GenerateException)
                    throw new Exception(gateError);

                // With no fallback left, the caller gets either an exception (GenerateException)
                // or a result with a null Result and the error text.
                return new ResultSOSend{ Result = null, SOError = gateError};
            }

            private void ms_StateChanged(MessageSender sender, ManualResetEvent MRE)
            {
                // Intermediate states are ignored; any other state releases the waiting Start.
                if (sender.State == MessageSender.MessageSenderState.Receiving || sender.State == MessageSender.MessageSenderState.Sending)
                    return;
                MRE.Set();
            }
        }
        #endregion

    }
}
