/*
 * Pools up to five time slices of one area so callers can borrow an object tree for a date and
 * hand it back. GetIGO reserves a free slice covering the date, or creates one while the pool is
 * short, or replaces a slice held for more than 30 seconds. Callers must pass the slice to Release
 * afterwards. An AutoResetEvent paces waiting callers, and pool changes happen under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Modes.DataAccess;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Modes.BusinessLogic.SO
{
    class TreeSource
    {
        int idArea;
        ManagerModel mngrModel;
        AdapterModules aModules;

        /// <summary>
        /// One pooled slice; StartUse is null while the slice is free and holds the UTC reservation
        /// time while it is borrowed.
        /// </summary>
        class MTSDsc
        {
            public IModesTimeSlice MTS;
            public DateTime dtFrom;
            public DateTime dtTo;
            public Dictionary<string, IGenObject> Clients;
            DateTime? startUse = null;
            public DateTime? StartUse
            {
                get { return startUse; }
                set { startUse = value; }
            }

            public IGenObject GetClinet(string clientId)
            {
                // The first call builds Clients from the whole tree with an explicit stack of
                // enumerators and keeps the first object for each name. Children of infrangible
                // types are not entered, so objects inside stations are never found. Later calls
                // only look up the map, and an unknown id gives null.
                IGenObject result = null;
                if (Clients != null)
                {
                    if (!Clients.TryGetValue(clientId, out result))
                        return null;
                }
                else
                {
                    Clients = new Dictionary<string, IGenObject>();

                    var nodes = MTS.GenTree.GetEnumerator();
                    Stack<IEnumerator<IGenObject>> st = new Stack<IEnumerator<IGenObject>>();
                    st.Push(nodes);
                    do
                    {
                        nodes = st.Pop();
                        while (nodes.MoveNext())
                        {
                            if (!Clients.ContainsKey(nodes.Current.Name))
                            {
                                if (nodes.Current.Name.Equals(clientId))
                                    result = nodes.Current;
                                Clients.Add(nodes.Current.Name, nodes.Current);
                            }
                            if (!nodes.Current.GenObjType.IsInfrangible)
                                st.Push(nodes.Current.Children.GetEnumerator());
                        }
                    } while (st.Count > 0);
                }
                return result;
            }
        }

        List<MTSDsc> slices;
        public bool ClearCache;

        /// <summary>
        /// Called with -1 for both sizes, which asks Windows to trim the working set of the
        /// process.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool SetProcessWorkingSetSize(IntPtr handle, int minimumWorkingSetSize, int maximumWorkingSetSize);

        /// <summary>
        /// Starts signalled so the first caller passes. Each return from GetIGO and each Release
        /// signals it again, and a waiting caller also retries after 10 seconds.
        /// </summary>
        private AutoResetEvent TryGetEvent = new AutoResetEvent(true);
        private IModesTimeSlice GetMTS(DateTime dtTarget)
        {
            // Loads a new slice of this area for the date and attaches that day's calculator
            // module.
            IModesTimeSlice ts = mngrModel.GetModesTimeSlice(dtTarget, idArea, false);
            ts.Calculator = aModules.GetModuleICalcByDay(dtTarget);
            return ts;
        }

        object locker;
        public TreeSource(int idArea, ManagerModel mngrModel, AdapterModules aModules)
        {
            this.idArea = idArea;
            this.mngrModel = mngrModel;
            this.slices = new List<MTSDsc>();
            locker = new object();
            this.ClearCache = false;
            this.aModules = aModules;
        }

        public IGenObject GetIGO(DateTime dtTarget, string clientId)
        {
            lock (locker) //При измении кэша
            {
                // A requested clear drops every slice, busy ones too, so a later Release for those
                // finds nothing. Otherwise, when the working set is above 1 GiB, memory is
                // collected and trimmed.
                if (ClearCache)
                {
                    ClearCache = false;
                    Logger.LogWrite(ELevel.Info, ETaskType.TT_SERGO, "Очистка кэша леса для взаимодействия с СО");
                    foreach (var item in slices)
                        item.MTS = null;
                    slices.Clear();
                }
                else if (Environment.WorkingSet > 1024 * 1024 * 1024)
                {
                    Logger.LogWrite(ELevel.Info, ETaskType.TT_SERGO, "Выделено под System.Environment.WorkingSet более 1024 MB");
                    GC.Collect();
                    SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
                }
            }

            while (true)
            {
                TryGetEvent.WaitOne(10000);

                lock (locker)
                {
                    // bestDts ends as the last free slice whose range holds dtTarget. Leader
                    // starts at index 0 and moves only when it and the candidate are both busy and
                    // the candidate was reserved earlier, so a free slice 0 stays leader.
                    int bestDts = -1, Leader = -1;
                    for (int i = 0; i < slices.Count; i++)
                    {
                        if ((slices[i].StartUse == null) && (slices[i].MTS.DtFrom == null || slices[i].MTS.DtFrom <= dtTarget) && (slices[i].MTS.DtTo == null || slices[i].MTS.DtTo > dtTarget))
                        {
                            bestDts = i;
                        }
                        if (Leader == -1 || slices[i].StartUse != null && slices[Leader].StartUse != null && slices[Leader].StartUse.Value > slices[i].StartUse.Value)
                        {
                            Leader = i;
                        }
                    }

                    //Есть свободный обработчик
                    if (bestDts != -1)
                    {
                        var selected = slices[bestDts];
                        // A found client reserves the slice with the current time; a missing
                        // client returns null and leaves the slice free.
                        var IGO = selected.GetClinet(clientId);
                        if (IGO == null) //Если НЕТ такого клиента, то зачем резервировать обработчик. Требуется снова получить обработчик и он может вернуть null
                        { }
                        else
                            selected.StartUse = DateTime.UtcNow; //А если есть, то нужно использовать обработчик и вместо его начала времени использования записать текущее, чтобы обошелся дорого захватчиком
                        TryGetEvent.Set();
                        return IGO;
                    }
                    else
                        //Все ТС заняты. Если есть запас по памяти, то создаем новый ТС
                        if (slices.Count < 5)
                    {
                        // Below five slices a new one is created and reserved, then freed again if
                        // the client is not in it.
                        IModesTimeSlice mts = GetMTS(dtTarget);
                        var newTs = new MTSDsc() { MTS = mts, dtFrom = mts.DtFrom ?? DateTime.MinValue, dtTo = mts.DtTo == null ? DateTime.MaxValue : mts.DtTo.Value, StartUse = DateTime.UtcNow };
                        slices.Add(newTs);
                        var IGO = newTs.GetClinet(clientId);
                        if (IGO == null) //Если НЕТ такого клиента, то зачем резервировать обработчик. Требуется снова получить обработчик и он может вернуть null
                            newTs.StartUse = null;
                        TryGetEvent.Set();
                        return IGO;
                    }
                    else
                        //Свободных нет. Если есть лидер и он уже давно занят, то снести его
                        if (Leader != -1)
                    {
                        var leaderTS = slices[Leader];
                        //Если с начала захвата ТС прошло более 30 секунд, то снести ТС
                        if (leaderTS.StartUse == null || (DateTime.UtcNow - leaderTS.StartUse.Value).TotalSeconds > 30)
                        {
                            Logger.LogWrite(ELevel.Info, ETaskType.TT_SERGO, "Исключаем подвисшее древо");
                            IModesTimeSlice mts = GetMTS(dtTarget);
                            var newTs = new MTSDsc() { MTS = mts, dtFrom = mts.DtFrom ?? DateTime.MinValue, dtTo = mts.DtTo == null ? DateTime.MaxValue : mts.DtTo.Value, StartUse = DateTime.UtcNow };

                            leaderTS.MTS = null;
                            leaderTS.Clients.Clear(); leaderTS.Clients = null;
                            slices.RemoveAt(Leader);
                            slices.Add(newTs);

                            var IGO = newTs.GetClinet(clientId);
                            if (IGO == null) //Если НЕТ такого клиента, то зачем резервировать обработчик. Требуется снова получить обработчик и он может вернуть null
                                newTs.StartUse = null;
                            TryGetEvent.Set();
                            return IGO;
                        }
                        //Иначе ждем освобождения ТС
                    }
                    //Иначе ждем освобождения ТС
                }
            }
        }

        public void Release(IModesTimeSlice TargetTS)
        {
            // Frees the slice holding this exact time slice reference and signals one waiting
            // caller; a slice already gone from the pool is ignored.
            lock (locker)
            {
                foreach (var item in slices)
                    if (item.MTS == TargetTS)
                    {
                        item.StartUse = null;
                        break;
                    }

            }
            TryGetEvent.Set();
        }
    }
}
