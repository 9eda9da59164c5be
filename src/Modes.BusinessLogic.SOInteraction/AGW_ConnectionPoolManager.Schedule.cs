/*
 * Rebuilds the recurring gateway schedule. Scheduled entries are first removed from the task
 * queue; then communication points, their task flags, completed task versions and the weekly
 * schedule table are read, and each schedule slot becomes a Backup or PG task for every point that
 * can run it. Slots are placed in a week that starts on Sunday in Hq local time, and their start
 * and end are minute offsets on the GetCurretTimeOffset scale, so a task moves a week back or
 * forward by ±10080. Recurring NSI, news and re-init tasks are added and the whole list goes to
 * ExecuteAsync in one call. Each AGW_TaskItem carries its window and reschedules itself through
 * SetComplete, while GetTimeZoneChangeTime finds the next Hq offset change so the schedule is
 * rebuilt after it.
 */
using System;
using System.Collections.Generic;

namespace Modes.BusinessLogic.SOInteraction
{
    public static partial class AGW_ConnectionPoolManager
    {
        #region Публичные

        #region Методы

        /// <summary>
        /// QeueryNSI and qeuryNews are the NSI and news periods in minutes, raised below to at
        /// least 120 and 30; UserLogin is passed to every task created.
        /// </summary>
        public static void ReBuildShedule(string UserLogin, int QeueryNSI, int qeuryNews)
        {
            // A call made while a rebuild is running is dropped, not queued; the flag is cleared
            // only at the end of the method, after either the success path or the error path.
            if (BuildingShedule)
                return;
            BuildingShedule = true;
            Logger.LogWrite(ELevel.Info, ETaskType.SOShedule, "Запущено перестроение расписания");

            try
            {
                // Scheduled tasks are removed while TaskLocker is held, so other code that takes
                // this lock cannot change the queue during the removal.
                lock (TaskLocker)
                {
                    //удаляем все задачи по расписнию из очереди
                    TaskQueue.RemoveAllSchedule();
                }
                // Waits up to 600000 ms (ten minutes) for the signal that the queue is free for
                // the schedule; the result of WaitOne is ignored, so the rebuild also goes on
                // after a timeout.
                QueueFreeForShedule.WaitOne(600000);
                //создаем словарь задач по id объекта на связи
                var CPGTasks = new Dictionary<int, List<CPRepresenter>>(15);
                //создаем словарь задач по id точки связи
                var CPlT = new Dictionary<int, CPRepresenter>(15);
                //запрашиваем точки связи с объектами для которых выполняется расчтет и закачка
                Modes.DataAccess.DataSets.GateWayDataSet GateData = null;
                Modes.DataAccess.OptionsDataSet DataOptions = null;
                // Both dataset reads are done under LockerManager, so they do not overlap with
                // other code that takes that lock.
                lock (LockerManager)
                {
                    GateData = mngrGW.GetGateScheduleData();
                    DataOptions = mngrOptions.GetSchedule();
                }

                // Rows are grouped by r.inner. Within one group a gate appears once, and further
                // rows for the same gate only add their Backup or PG flag to the existing entry.
                foreach (Modes.DataAccess.DataSets.GateWayDataSet.GateConnectByTaskRow r in GateData.GateConnectByTask)
                {
                    List<CPRepresenter> CPGT = null;
                    if (!CPGTasks.TryGetValue(r.inner, out CPGT))
                    {
                        CPGTasks.Add(r.inner, CPGT = new List<CPRepresenter>());
                    }

                    //создаем или находим по идентификатору точки связи запись
                    bool found = false;
                    foreach (CPRepresenter rp in CPGT)
                    {
                        if (rp.gate == r.gate)
                        {
                            found = true;
                            //обновляем сведения о задаче и локальную на объект
                            if (!r.IsTaskNull() & !r.IsIdCPNull())
                            {
                                // Reached only when both Task and IdCP are non-null; a repeated
                                // row that has a task but no IdCP leaves the existing entry
                                // unchanged.
                                if (r.Task == (int)Modes.DataAccess.GateTasks.Backup)
                                    rp.IsBack = true;
                                else if (r.Task == (int)Modes.DataAccess.GateTasks.PG)
                                    rp.IsPG = true;
                            }
                            break;
                        }
                    }
                    if (!found)
                    {
                        // First row for this inner/gate pair. IsInfr is true only for object type
                        // 1, and Higher is looked up below as an inner key to find the parent
                        // entry.
                        CPRepresenter crp = new CPRepresenter
                        {
                            idArea = r.idArea,
                            idCP = r.IsIdCPNull() ? (int?)null : r.IdCP,
                            gate = r.gate,
                            ClietnId = r.clientId,
                            IsInfr = r.idObjectType == 1,
                            Higher = r.IshigherNull() ? (int?)null : r.higher,
                            IsBack = r.IsTaskNull() ? false : r.Task == (int)Modes.DataAccess.GateTasks.Backup,
                            IsPG = r.IsTaskNull() ? false : r.Task == (int)Modes.DataAccess.GateTasks.PG
                        };
                        CPGT.Add(crp);
                        // CPlT keeps one entry per IdCP, the first one met. Later entries with the
                        // same IdCP stay only in CPGTasks and get no scheduled tasks, and the same
                        // holds for entries without an IdCP.
                        if ((crp.idCP != null) &&
                            !CPlT.ContainsKey((int)crp.idCP))
                        {
                            CPlT.Add((int)crp.idCP, crp);
                        }
                    }
                }
                //находим для каждой точки связи предка доп. подчиненность
                foreach (KeyValuePair<int, List<CPRepresenter>> keyval in CPGTasks)
                {
                    // The parent is the first entry in the Higher group that has the same gate. If
                    // Higher has no group, or that group has no entry on this gate, the point
                    // stays without a parent.
                    foreach (CPRepresenter rp in keyval.Value)
                    {
                        if (rp.Higher.HasValue)
                        {
                            List<CPRepresenter> hList;
                            if (CPGTasks.TryGetValue((int)rp.Higher, out hList))
                            {
                                foreach (CPRepresenter h in hList)
                                {
                                    if (h.gate == rp.gate)
                                    {
                                        rp.parent = h;
                                        h.children.Add(rp);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Completed task versions are attached to the entry with the same inner and gate,
                // and rows with no such entry are skipped. Each key comes from
                // CPRepresenter.TaskKey (target date, type, subtype) and is later checked with
                // IsTaskComplete.
                foreach (Modes.DataAccess.DataSets.GateWayDataSet.GateTaskVersionRow r in GateData.GateTaskVersion)
                {
                    List<CPRepresenter> CPGT = null;
                    if (CPGTasks.TryGetValue(r.inner, out CPGT))
                    {
                        foreach (CPRepresenter rp in CPGT)
                        {
                            if (rp.gate == r.IdGate)
                            {
                                if (rp.CompleteTask == null)
                                    rp.CompleteTask = new List<string>();
                                rp.CompleteTask.Add(CPRepresenter.TaskKey(r.DtTarget, (ScheduleType)r.Type, r.SubType));
                                break;
                            }
                        }
                    }
                }
                // The dictionary is cleared and reused with a different key. The entry objects
                // live on through CPlT with their parent, children and completed-task lists
                // intact.
                CPGTasks.Clear();


                //создаем словарь задач по idArea и типу задачи
                foreach (KeyValuePair<int, CPRepresenter> keyval in CPlT)
                {
                    // Each point is filed under GetKey(idArea, Backup) and/or GetKey(idArea, PG),
                    // so a point flagged for both appears in two lists.
                    int key = 0;
                    List<CPRepresenter> list = null;
                    if (keyval.Value.IsBack)
                    {
                        key = TaskRepresenter.GetKey(keyval.Value.idArea, (int)ScheduleType.Backup);
                        if (!CPGTasks.TryGetValue(key, out list))
                        {
                            CPGTasks.Add(key, list = new List<CPRepresenter>());
                        }
                        list.Add(keyval.Value);
                    }
                    if (keyval.Value.IsPG)
                    {
                        key = TaskRepresenter.GetKey(keyval.Value.idArea, (int)ScheduleType.PG);
                        if (!CPGTasks.TryGetValue(key, out list))
                        {
                            CPGTasks.Add(key, list = new List<CPRepresenter>());
                        }
                        list.Add(keyval.Value);
                    }
                }
                //END записи из данных БД



                #region Основной расчет

                Dictionary<int, SortedList<int, TaskRepresenter>> KeyTimeToTask = new Dictionary<int, SortedList<int, TaskRepresenter>>();
                DateTime dtz = DateTime.UtcNow;
                // localOffset is the difference in minutes between the two Hq time bases at the
                // current moment; it is added only to rows of area 1.
                int localOffset = (int)(TimeConverter.SystemHq1ToSystemHq2(dtz) - dtz).TotalMinutes;
                //добавлем утсановленные задачи из таблицы расписания
                foreach (Modes.DataAccess.OptionsDataSet.MODES_ScheduleRow r in DataOptions.MODES_Schedule)
                {
                    // The loaded row's timeQuery is changed in place: one minute is added to each
                    // slot, plus localOffset for area 1.
                    r.timeQuery++;
                    if (r.idArea == 1)
                        r.timeQuery += localOffset;
                    // dtTargetOffset moves the target day away from the query day. Example:
                    // dayQuery 6, dtTargetOffset 1 and timeQuery 600 give day (6+1)%7 = 0 and
                    // dayNoLocal -1440+600 = -840, so the run is 14 hours before the start of the
                    // target day.
                    int day = (r.dayQuery + r.dtTargetOffset) % 7;
                    int dayNoLocal = (-r.dtTargetOffset) * 24 * 60 + r.timeQuery;
                    SortedList<int, TaskRepresenter> timeToTask = null;
                    // Slots are grouped by area, type and target weekday and sorted by dayNoLocal.
                    // When two rows give the same offset within one group, only the first is kept.
                    int key = TaskRepresenter.GetKey(r.idArea, r.type, day);
                    if (!KeyTimeToTask.TryGetValue(key, out timeToTask))
                        KeyTimeToTask.Add(key, timeToTask = new SortedList<int, TaskRepresenter>());
                    if (!timeToTask.ContainsKey(dayNoLocal))
                        timeToTask.Add(dayNoLocal, new TaskRepresenter
                        {
                            IdArea = r.idArea,
                            TargetDayShift = r.dayQuery + r.dtTargetOffset,
                            off = dayNoLocal,
                            WeekStartStartOffset = r.dayQuery * 24 * 60 + r.timeQuery,
                            SubType = r.uidQuery,
                            Type = (ScheduleType)r.type
                        });
                }
                //рассчитываем длину задачи (длину интервала исходя из начал следующей
                foreach (SortedList<int, TaskRepresenter> time in KeyTimeToTask.Values)
                {
                    // Each slot lasts until the next slot of its group starts, and the last slot
                    // runs until minute 1439 of the target day. Example: offsets -840 and 300 give
                    // lengths 1140 and 1139.
                    TaskRepresenter prev = null;
                    foreach (KeyValuePair<int, TaskRepresenter> item in time)
                    {
                        if (prev != null)
                            prev.QueryLength = item.Value.off - prev.off;
                        prev = item.Value;
                    }
                    if (prev != null)
                        prev.QueryLength = ((24 * 60) - 1) - prev.off;
                }
                //создаем список задач для циклического выполнения
                var ListCyrcledTasks = new List<AGW_TaskItem>(100);
                // DtStart is midnight of the current Hq local date, moved back to the previous
                // Sunday (or kept if today is Sunday) and converted to system time. Example: on a
                // Wednesday it steps back three days. All slot times are counted from it.
                DateTime DtStart = TimeConverter.SystemToLocalHqEx(DateTime.UtcNow).Date;
                while (DtStart.DayOfWeek != DayOfWeek.Sunday)
                {
                    DtStart = DtStart.AddDays(-1);
                }
                DtStart = TimeConverter.LocalHqToSystemEx(DtStart);
                // timeZoneTimestemp is the current moment on the offset scale; it decides which
                // week each created task is placed in.
                var timeZoneTimestemp = GetCurretTimeOffset(DateTime.UtcNow);

                foreach (SortedList<int, TaskRepresenter> loop in KeyTimeToTask.Values)
                {
                    foreach (TaskRepresenter rep in loop.Values)
                    {
                        // The key has no weekday, so it matches the idArea/type lists built above;
                        // every point in that list gets a task for this slot if CanExecuteTask
                        // allows it.
                        int key = TaskRepresenter.GetKey(rep.IdArea, (int)rep.Type);
                        //get task list
                        List<CPRepresenter> list = null;
                        //find target
                        if (CPGTasks.TryGetValue(key, out list))
                        {
                            //loop ALL
                            foreach (CPRepresenter RPC in list)
                            {
                                if (RPC.CanExecuteTask(rep.Type))
                                {
                                    // The target date is Sunday plus TargetDayShift days. The
                                    // window starts WeekStartStartOffset minutes after Sunday
                                    // midnight and lasts QueryLength minutes; each sum is done in
                                    // Hq local time and converted back to system time before the
                                    // offset is taken.
                                    DateTime datetimetarget = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DtStart).AddDays(rep.TargetDayShift));
                                    long startOffset = GetCurretTimeOffset(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DtStart).AddMinutes(rep.WeekStartStartOffset)));
                                    long endOffset = GetCurretTimeOffset(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(DtStart).AddMinutes(rep.WeekStartStartOffset + rep.QueryLength)));

                                    #region create task

                                    AGW_TaskItem task = null;
                                    int TaskType = 0;
                                    if (rep.Type == ScheduleType.PG)
                                    {
                                        // For PG the plan type is the integer after the first
                                        // three characters of SubType; a remainder that is not a
                                        // number gives plan type 0.
                                        if (!int.TryParse(rep.SubType.Substring(3), out TaskType))
                                            TaskType = 0;
                                        task = new AGW_PlanGTask(GetData: true, AllForced: false,
                                            dtTarget: datetimetarget, 
                                            TargetPlan: (PlanType)TaskType,
                                            Gate: RPC.gate,
                                            ClientId: RPC.ClietnId,
                                            Priority: Priority.Schedule,
                                            TimeStart: startOffset,
                                            TimeAbsolutelyEnd: endOffset,
                                            baseIncrement: rep.BaseIncrement, CallPeriod: 10080, UserLogin: UserLogin);
                                    }
                                    else
                                    {
                                        // For Backup the subtype string selects the Modes task
                                        // type, and any value other than the three listed falls
                                        // back to Vsvgo.
                                        switch (rep.SubType)
                                        {
                                            case "vsvgo":
                                                TaskType = (int)Modes.ModesTaskType.Vsvgo;
                                                break;
                                            case "rsv":
                                                TaskType = (int)Modes.ModesTaskType.Rsv;
                                                break;
                                            case "ou":
                                                TaskType = (int)Modes.ModesTaskType.Ou;
                                                break;
                                            default:
                                                TaskType = (int)Modes.ModesTaskType.Vsvgo;
                                                break;
                                        }

                                        task = new AGW_BackTask(GetData: true, AllForced: false,
                                        dtTarget: datetimetarget,
                                        TargetTask: (ModesTaskType)TaskType,
                                        Gate: RPC.gate,
                                            ClientId: RPC.ClietnId,
                                        Priority: Priority.Schedule,
                                        TimeStart: startOffset,
                                        TimeAbsolutelyEnd: endOffset,
                                            baseIncrement: rep.BaseIncrement, CallPeriod: 10080, UserLogin: UserLogin);
                                    }

                                    // The window is still ahead. If last week's window (both
                                    // offsets minus 10080) has not ended yet and last week's
                                    // target is not recorded as complete, the task is moved back
                                    // into that still-open window.
                                    if (startOffset > timeZoneTimestemp)
                                    {
                                        if ((endOffset - 10080) > timeZoneTimestemp)
                                        {
                                            string key_ = CPRepresenter.TaskKey(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(datetimetarget).AddDays(-7)), rep.Type, TaskType);
                                            if (!RPC.IsTaskComplete(key_))
                                            {
                                                task.ReInitPlanner(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(datetimetarget).AddDays(-7)),                                        startOffset - 10080,
                                                                            endOffset - 10080);
                                            }
                                        }
                                    }
                                    else if ((startOffset <= timeZoneTimestemp) && (endOffset > timeZoneTimestemp))
                                    {
                                        // Now falls inside this week's window. The task stays here
                                        // unless this week's target is already complete; in that
                                        // case it moves a full week ahead. Example: now 1000,
                                        // window 900..1100, completed, so it becomes 10980..11180.
                                        string key_ = CPRepresenter.TaskKey(datetimetarget, rep.Type, TaskType);
                                        if (RPC.IsTaskComplete(key_))
                                        {
                                            task.ReInitPlanner(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(datetimetarget).AddDays(7)),                                            startOffset + 10080,
                                                                                endOffset + 10080);
                                        }
                                    }
                                    else if (endOffset <= timeZoneTimestemp)
                                    {
                                        // This week's window has already ended, so the task always
                                        // moves to next week's target and window.
                                        task.ReInitPlanner(TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(datetimetarget).AddDays(7)),                                        startOffset + 10080,
                                                                            endOffset + 10080);
                                    }
                                        

                                    #endregion
                                    // Every created task is collected, including those whose
                                    // timing was left unchanged.
                                    ListCyrcledTasks.Add(task);
                                }
                            }
                        }
                    }
                }
                //добавляем задачу - обновление НСИ
                ListCyrcledTasks.Add(new AGW_NSITask(GetData: true,
                                                    AllForced: false,
                                                    Priority: Priority.Schedule,
                                                    TimeStart: timeZoneTimestemp + Math.Max(QeueryNSI, 120),
                                                    TimeAbsolutelyEnd: timeZoneTimestemp + Math.Max(QeueryNSI, 120) + 30,
                                                    baseIncrement: -1,
                                                    CallPeriod: Math.Max(QeueryNSI, 120),
                                                    UserLogin: UserLogin));
                //добавляем задачу - обновление новей
                ListCyrcledTasks.Add(new AGW_NewsTask(GetData: true,
                                    AllForced: false,
                                    Priority: Priority.Schedule,
                                    TimeStart: timeZoneTimestemp + Math.Max(qeuryNews, 30),
                                    TimeAbsolutelyEnd: timeZoneTimestemp + Math.Max(qeuryNews, 30) + 30,
                                    baseIncrement: -1,
                                    CallPeriod: Math.Max(qeuryNews, 30),
                                    UserLogin: UserLogin));
                //добавляем задачу - перемещение задачи о перестроении под новое расписание, 3 - даты смены часовых поясов 0-перемещение при смене минут, 1-смена дней, 2-смена часов, 3 следующие трое суток
                ListCyrcledTasks.Add(new AGW_ReInit(timeStart: GetCurretTimeOffset(GetTimeZoneChangeTime(DateTime.UtcNow, DateTime.UtcNow.AddDays(30), 3)),
                                    qeueryNSI: QeueryNSI,
                                    qeuryNews: qeuryNews,
                                    userLogin: UserLogin));
                // Besides the slot tasks the list holds three more. The NSI task is due
                // max(QeueryNSI,120) minutes from now and the news task max(qeuryNews,30) minutes
                // from now, each with a 30-minute window and baseIncrement -1. The re-init task is
                // timed just after the next Hq offset change found within 30 days. Example:
                // QeueryNSI 60 gives an NSI run 120 minutes from now, repeating every 120 minutes.
                ExecuteAsync(ListCyrcledTasks);
                // Logged only after the whole list has been handed over; an exception thrown
                // earlier skips this and goes to the catch block.
                Logger.LogWrite(ELevel.Info, ETaskType.SOShedule, "Расписания перестроено");

                #endregion
            }
            catch (System.Exception ex)
            {
                Logger.LogWrite(ELevel.Error, ETaskType.SOShedule, "При построение расписания возникла ошибка: " + ex.Message);
                //перестроение повторяется через период обновления НСИ: без него в очереди нет задач по расписанию
                ExecuteAsync(new AGW_ReInit(timeStart: GetCurretTimeOffset(DateTime.UtcNow) + Math.Max(QeueryNSI, 120), qeueryNSI: QeueryNSI, qeuryNews: qeuryNews, userLogin: UserLogin));
            }
            // Reached after both the success path and the caught-error path, so a later call can
            // run a rebuild again.
            BuildingShedule = false;
        }


        /// <summary>
        /// определяет дата и вреям перехода на зимнее время
        /// </summary>
        /// <param name="dtFrom">дата с которой начинается поиск, вар секунды</param>
        /// <param name="dtTo">дата по которую выполняется поиск (вар секунды)</param>
        /// <param name="step">точность определения 0-минуты, 1-десятки минут, 2-часы, 3-сутки</param>
        /// <returns></returns>
        private static DateTime GetTimeZoneChangeTime(DateTime dtFrom, DateTime dtTo, int step = 3)
        {
            // The reference offset is taken at dtFrom. The scan then moves dtFrom forward to the
            // last probed instant that still has this offset.
            int timeOffsets = (int)(TimeConverter.SystemHq1ToSystemHq2(dtFrom) - dtFrom).TotalMinutes;
            // Strides are 1, 10, 60 and 1440 minutes; any other step value keeps 1440.
            int step_m = 1440;
            switch (step)
            {
                case 0:
                    step_m = 1;
                    break;
                case 1:
                    step_m = 10;
                    break;
                case 2:
                    step_m = 60;
                    break;
                case 3:
                    step_m = 1440;
                    break;
            }
            DateTime dtCurrent = dtFrom.AddMinutes(step_m);
            int timeOffsets_;
            // The first probe with a different offset means the change lies between dtFrom and
            // dtCurrent, so that interval is searched again with the next finer stride (days,
            // hours, ten minutes, minutes). At minute precision the result is the last minute with
            // the old offset plus five, which is shortly after the change.
            while (dtCurrent <= dtTo)
            {
                timeOffsets_ = (int)(TimeConverter.SystemHq1ToSystemHq2(dtCurrent) - dtCurrent).TotalMinutes;
                if (timeOffsets == timeOffsets_)
                {
                    dtFrom = dtCurrent;
                    dtCurrent = dtCurrent.AddMinutes(step_m);
                }
                else
                {
                    if (step == 0) return dtFrom.AddMinutes(5);
                    return GetTimeZoneChangeTime(dtFrom, dtCurrent, step - 1);
                }
            }
            // If the offset does not change up to dtTo, the result is five minutes after the last
            // probed instant, which is at most one stride before dtTo.
            return dtFrom.AddMinutes(5);
        }

        /// <summary>
        /// возвращает имя клиента точки связи
        /// </summary>
        private static string GetClietn(Modes.DataAccess.GateConnectionParam CP)
        {
            // An infrastructure point with exactly one sub-object is shown by that sub-object's
            // description, as long as it is not blank; otherwise the point's clientId is used.
            if (CP.IsInfr && CP.SubInfr.Count == 1 && !string.IsNullOrWhiteSpace(CP.SubInfr[0].description))
                return CP.SubInfr[0].description;
            return CP.clientId;
        }
        #endregion
        #endregion

        #region Класс AGW_TaskItem
        /// <summary>
        /// Base for queued gateway tasks. TimeStart and TimeAbsolutelyEnd bound the current window
        /// on the offset scale, ExecuteOff is the next planned run inside it, and SetComplete moves
        /// them after each attempt. A CallPeriod or baseIncrement of -1 turns off part of that
        /// rescheduling.
        /// </summary>
        public abstract class AGW_TaskItem
        {
            protected DateTime dtTarget;

            protected string UserLogin;

            /// <summary>
            /// Always overwritten by the constructor. It is the minutes added per retry step, or -1
            /// to skip retries within a window.
            /// </summary>
            private int baseIncrement = 5000;

            /// <summary>
            /// Counts consecutive failed attempts in the current window. It drives the retry delay
            /// and is reset whenever the window moves.
            /// </summary>
            private int Fault = 0;

            /// <summary>
            /// Minutes between windows as given to the constructor; -1 marks a task that does not
            /// repeat.
            /// </summary>
            private long _callPeriod = 10080L;

            /// <summary>
            /// Cleared by SetComplete; CancelAsync acts on it only when it holds an AGW_WorkThread.
            /// </summary>
            internal object ExecThread = null;

            /// <summary>
            /// SetComplete appends a restart note to this text on every failed attempt, just before
            /// the task is logged.
            /// </summary>
            public string LogPrefix = null;

            public AGW_TaskItem(Priority Priority, DateTime dtTarget, long TimeStart, long TimeAbsolutelyEnd, int baseIncrement, int CallPeriod, string UserLogin)
            {
                this.Priority = Priority;
                // Priority is forced to Schedule when both CallPeriod and baseIncrement differ
                // from -1, so IsSchedule, SetComplete and IsOutOfTime treat the task as recurring.
                // The first planned run is TimeStart itself.
                if (CallPeriod != -1 & baseIncrement != -1)
                    this.Priority = Modes.BusinessLogic.SOInteraction.Priority.Schedule;
                ExecuteOff = this.TimeStart = TimeStart;
                this.TimeAbsolutelyEnd = TimeAbsolutelyEnd;
                this.baseIncrement = baseIncrement;
                SetCallPeriod(CallPeriod);
                this.dtTarget = dtTarget;
                this.UserLogin = UserLogin;
                Fault = 0;
            }

            /// <summary>
            /// Выполняем операцию
            /// </summary>
            public abstract ResultTaskOperate ExecuteOperation();

            internal abstract List<Modes.NetAccess.MEvent> GetExternalError(string ErrorText);

            public long TimeStart { get; private set; }

            public long TimeAbsolutelyEnd { get; private set; }

            public bool IsSchedule
            {
                get { return this.Priority == Modes.BusinessLogic.SOInteraction.Priority.Schedule; }
            }

            public Priority Priority { get; private set; }

            public long ExecuteOff { get; private set; }

            public List<Modes.NetAccess.MEvent> ResultMessages { get; private set; }

            public WeakReference Notify { private get; set; }

            /// <summary>
            /// Used by the schedule rebuild to move a task into another week. It resets ExecuteOff
            /// to the new start and clears the failure count, but keeps the period and the retry
            /// step.
            /// </summary>
            public void ReInitPlanner(DateTime dtTarget, long TimeStart, long TimeAbsolutelyEnd)
            {
                this.dtTarget = dtTarget;
                this.TimeStart = TimeStart;
                this.TimeAbsolutelyEnd = TimeAbsolutelyEnd;
                ExecuteOff = TimeStart;
                Fault = 0;
            }

            private void SetCallPeriod(int callPeriod)
            {
                _callPeriod = callPeriod;
            }

            /// <summary>
            /// The period is turned into an offset difference: the start offset becomes a date, the
            /// period is added in Hq local time, and the result is measured back on the offset
            /// scale. The added amount is therefore not always equal to _callPeriod; -1 is passed
            /// through unchanged.
            /// </summary>
            private long GetCallPeriod(long TimeStart)
            {
                if (_callPeriod == -1)
                    return _callPeriod;
                DateTime next = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(GetDateByTimeOffset(TimeStart)).AddMinutes(_callPeriod));
                return GetCurretTimeOffset(next) - TimeStart;
            }

            /// <summary>
            /// переносит задачу на следующий запуск
            /// </summary>
            public bool SetComplete(bool IsComplete, int MaxWait = -1)
            {
                // ExecThread is cleared on every path. One-shot or non-scheduled tasks return
                // false with their times untouched; all others are rescheduled and return true. A
                // MaxWait other than -1 replaces the computed retry delay with now+MaxWait.
                ExecThread = null;
                long now = GetCurretTimeOffset(DateTime.UtcNow);
                if (GetCallPeriod(TimeStart) == -1 | !IsSchedule)
                    return false;

                // On success the task moves by whole periods until its window ends after now, so
                // windows missed while it waited are skipped. dtTarget moves with it and is cut to
                // the local date.
                if (IsComplete)
                {
                    Fault = 0;
                    do
                    {
                        TimeStart = TimeStart + GetCallPeriod(TimeStart);
                        ExecuteOff = TimeStart;
                        TimeAbsolutelyEnd += GetCallPeriod(TimeAbsolutelyEnd);
                        dtTarget = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dtTarget).AddMinutes(_callPeriod).Date);
                    } while (TimeAbsolutelyEnd <= now);
                }
                else if (baseIncrement == -1)
                {
                    // Tasks without a retry step (baseIncrement -1) treat a failure like a success
                    // and go straight to the next period that ends after now.
                    do
                    {
                        TimeStart = TimeStart + GetCallPeriod(TimeStart);
                        ExecuteOff = TimeStart;
                        TimeAbsolutelyEnd += GetCallPeriod(TimeAbsolutelyEnd);
                        dtTarget = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dtTarget).AddMinutes(_callPeriod).Date);
                    } while (TimeAbsolutelyEnd <= now);
                }
                else
                {
                    long nextRun;
                    if (MaxWait == -1)
                    {
                        // The delay is baseIncrement times 1.5^Fault, truncated to a whole number
                        // and counted from the last planned run; Fault keeps rising until the
                        // retry falls after now. Example: ExecuteOff 1000 and baseIncrement 5 give
                        // 1005, 1010, 1015 and 1025 for Fault 1 to 4.
                        do
                        {
                            Fault++;
                            nextRun = ExecuteOff + baseIncrement * (long)Math.Pow(1.5, Fault);
                        } while (nextRun <= now);
                    }
                    else
                    {
                        nextRun = now + MaxWait;
                    }

                    // The retry is kept only if it falls more than 10 minutes before the window's
                    // end. Otherwise the failure count is reset and the task moves exactly one
                    // period ahead, without the loop used on success.
                    if (TimeAbsolutelyEnd > nextRun + 10)
                    {
                        ExecuteOff = nextRun;
                    }
                    else
                    {
                        Fault = 0;
                        TimeStart = TimeStart + GetCallPeriod(TimeStart);
                        ExecuteOff = TimeStart;
                        TimeAbsolutelyEnd += GetCallPeriod(TimeAbsolutelyEnd);
                        dtTarget = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dtTarget).AddMinutes(_callPeriod).Date);
                    }
                }
                // Every failure is logged, including one that moved the task to the next period;
                // LogPrefix gains one more note each time.
                if (!IsComplete)
                {
                    LogPrefix += " Задача не выполнена и будет перезапущена.";
                    Logger.LogWrite(ELevel.Info, ETaskType.SOShedule, ToString());
                }
                return true;
            }

            /// <summary>
            /// Notify holds the callback through a weak reference, so it does not keep the receiver
            /// alive. If the target is gone or is not an Action&lt;int,string&gt;, nothing happens,
            /// and exceptions thrown by the callback are swallowed.
            /// </summary>
            protected void SendNotify(string Description, int Stage)
            {
                if (Notify != null && Notify.IsAlive)
                {
                    Action<int, string> callback = Notify.Target as Action<int, string>;
                    if (callback != null)
                    {
                        try
                        {
                            callback(Stage, Description);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            /// <summary>
            /// Acts only while ExecThread holds an AGW_WorkThread; any exception from
            /// BreakOperation is ignored.
            /// </summary>
            public void CancelAsync()
            {
                try
                {
                    AGW_WorkThread thread = ExecThread as AGW_WorkThread;
                    if (thread != null)
                        thread.BreakOperation();
                }
                catch
                {
                }
            }

            /// <summary>
            /// возвращает точки связи, пригодные для задачи, без дочерних при наличии родительской
            /// </summary>
            protected List<Modes.DataAccess.GateConnectionParam> GetAvalibleConections(Modes.DataAccess.GateTasks TargetTask, string ClientId, DateTime dtTarget, bool CopySubObjects, int? Gate = null)
            {
                // A connection is kept only if it is usable (null counts as usable) and, unless
                // TargetTask is None, its first certificate set has a subject or serial for that
                // task. The kept connections are grouped by clientId.
                var byClient = new Dictionary<string, List<Modes.DataAccess.GateConnectionParam>>();
                foreach (Modes.DataAccess.GateConnectionParam cp in GetConnParam(UserLogin, ClientId, dtTarget, CopySubObjects, Gate))
                {
                    if ((cp.IsUseable ?? true) && (TargetTask == Modes.DataAccess.GateTasks.None
                        || !string.IsNullOrWhiteSpace(cp.TCerts[0].GetCertificate(TargetTask).Subject)
                        || !string.IsNullOrWhiteSpace(cp.TCerts[0].GetCertificate(TargetTask).Serial)))
                    {
                        List<Modes.DataAccess.GateConnectionParam> list = null;
                        if (!byClient.TryGetValue(cp.clientId, out list))
                            byClient.Add(cp.clientId, list = new List<Modes.DataAccess.GateConnectionParam>());
                        list.Add(cp);
                    }
                }

                var result = new List<Modes.DataAccess.GateConnectionParam>();
                foreach (KeyValuePair<string, List<Modes.DataAccess.GateConnectionParam>> pair in byClient)
                {
                    foreach (Modes.DataAccess.GateConnectionParam cp in pair.Value)
                    {
                        // A connection with no parent ids always stays. Otherwise ParentClientId
                        // is a ';'-separated list, and the connection is dropped as soon as one
                        // listed parent has a kept connection on the same gate. Example: a child
                        // with parents "A;C" is dropped if "A" is present on its gate.
                        if (string.IsNullOrWhiteSpace(cp.ParentClientId))
                        {
                            result.Add(cp);
                            continue;
                        }

                        bool noParent = true;
                        foreach (string parentId in cp.ParentClientId.Split(';'))
                        {
                            List<Modes.DataAccess.GateConnectionParam> parents = null;
                            if (byClient.TryGetValue(parentId, out parents))
                            {
                                foreach (Modes.DataAccess.GateConnectionParam parent in parents)
                                {
                                    if (parent.Gate.idGate == cp.Gate.idGate)
                                    {
                                        noParent = false;
                                        break;
                                    }
                                }
                            }
                            if (!noParent)
                                break;
                        }
                        if (noParent)
                            result.Add(cp);
                    }
                }
                return result;
            }

            /// <summary>
            /// Text for messages: "по расписанию" for scheduled tasks, "по требованию" for all
            /// others.
            /// </summary>
            protected string GetPriority()
            {
                return this.Priority == Modes.BusinessLogic.SOInteraction.Priority.Schedule ? "по расписанию" : "по требованию";
            }

            /// <summary>
            /// Minutes left until ExecuteOff, never below zero.
            /// </summary>
            protected long WaitTime()
            {
                long now = GetCurretTimeOffset(DateTime.UtcNow);
                return Math.Max(0L, ExecuteOff - now);
            }

            /// <summary>
            /// Only scheduled tasks can expire. With no time given, the current offset is used, and
            /// the task is out of time once TimeAbsolutelyEnd is at or before that value.
            /// </summary>
            public bool IsOutOfTime(long? CurrentTime)
            {
                if (this.Priority != Modes.BusinessLogic.SOInteraction.Priority.Schedule)
                    return false;
                if (!CurrentTime.HasValue)
                    CurrentTime = GetCurretTimeOffset(DateTime.UtcNow);
                return TimeAbsolutelyEnd <= CurrentTime.Value;
            }
        }
        #endregion

        #region Класс AGW_NSITask : AGW_TaskItem
        public partial class AGW_NSITask : AGW_TaskItem
        {
            /// <summary>
            /// Working state kept as instance fields, so separate NSI task objects do not share it;
            /// the maps start empty.
            /// </summary>
            List<Modes.DataAccess.GraphInitialization.PowerPlanMod> _planToUpload = null;
            private Dictionary<string, List<Recycled>> ModelImage = new Dictionary<string, List<Recycled>>();
            private Dictionary<string, Objects_> Objects = new Dictionary<string, Objects_>();
            private Dictionary<string, int> OTPC_idParam = new Dictionary<string, int>();
        }
        #endregion
    }
}
