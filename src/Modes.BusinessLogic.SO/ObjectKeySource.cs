/*
 * Maps equipment keys to station names for a date and caches up to four day trees under a lock.
 * Each cache entry covers the period that GetObjectsTreeForDay reports. Per station it holds the
 * inner id, the name and the "typeId,name" keys of equipment met after that station in a
 * depth-first walk. Setting ClearCacheStEq empties the cache on the next call.
 */
using System;
using System.Collections.Generic;
using Modes.DataAccess;
using Modes.Common;

namespace Modes.BusinessLogic.SO
{
    class ObjectKeySource
    {
        class StationEquipment
        {
            public DateTime dtFrom;
            public DateTime? dtTo;
            public List<Tuple<int, string, List<string>>> StationEquipments;
            public StationEquipment()
            {
                StationEquipments = new List<Tuple<int, string, List<string>>>();
            }
        }

        /// <summary>
        /// Set from outside; the next getAbonentEqipment call clears the cache and resets the flag
        /// under the lock.
        /// </summary>
        public bool ClearCacheStEq;
        ManagerModel mngrModel;
        List<StationEquipment> stEq;
        object lockerStEq;

        public ObjectKeySource(ManagerModel mngrModel)
        {
            this.mngrModel = mngrModel;
            stEq = new List<StationEquipment>();
            lockerStEq = new object();
            ClearCacheStEq = false;
        }

        public Dictionary<string, string> getAbonentEqipment(List<int> stations, DateTime dtTarget, out DateTime dtFrom, out DateTime? dtTo)
        {
            lock (lockerStEq)
            {
                Dictionary<string, string> Result = new Dictionary<string, string>();

                if (ClearCacheStEq)
                {
                    stEq.Clear();
                    ClearCacheStEq = false;
                }

                StationEquipment ste = null;
                // Reuses the first cached tree whose period holds dtTarget: dtFrom <= dtTarget,
                // and dtTo is null or later.
                for (int i = 0; i != stEq.Count; i++)
                    if (stEq[i].dtFrom <= dtTarget & (stEq[i].dtTo == null || stEq[i].dtTo.Value > dtTarget))
                    {
                        ste = stEq[i];
                        break;
                    }

                if (ste == null)
                {
                    ste = new StationEquipment();
                    // Walks the tree depth first with a stack of enumerators. A station pushes its
                    // parent enumerator and then its children, and the break makes those children
                    // come next, so equipment goes into the list of the most recently met station.
                    var t = mngrModel.GetObjectsTreeForDay(dtTarget, null, out ste.dtFrom, out ste.dtTo, 0).GetEnumerator();
                    Stack<IEnumerator<HeaderEquipments>> st = new Stack<IEnumerator<HeaderEquipments>>();
                    List<string> addStEq = null;
                    while (true)
                    {
                        while (t.MoveNext())
                        {
                            if (t.Current.Infrangible | t.Current.IdTypeEquipment == 0)
                            {
                                if (t.Current.Infrangible)
                                {
                                    addStEq = new List<string>();
                                    ste.StationEquipments.Add(new Tuple<int, string, List<string>>(t.Current.IdInner, t.Current.Name, addStEq));
                                    st.Push(t);
                                }
                            }
                            if (t.Current.IdTypeEquipment != 0)
                                addStEq.Add(String.Format("{0},{1}", t.Current.IdTypeEquipment, t.Current.Name));

                            st.Push(t.Current.Children.GetEnumerator());

                            if (t.Current.Infrangible)
                                break;
                        }
                        if (st.Count == 0)
                            break;

                        t = st.Pop();
                    }
                    // At most four entries are kept, because with four cached the oldest is
                    // removed before adding.
                    if (stEq.Count > 3)
                        stEq.RemoveAt(0);

                    stEq.Add(ste);
                }

                dtTo = ste.dtTo == null ? DateTime.MaxValue : ste.dtTo.Value;
                dtFrom = ste.dtFrom;
                // A null stations list selects every station, and for an equipment key under
                // several stations the first station wins. A null dtTo is returned as
                // DateTime.MaxValue.
                for (int i = 0; i != ste.StationEquipments.Count; i++)
                    if (stations == null || stations.Contains(ste.StationEquipments[i].Item1))
                        for (int j = 0; j != ste.StationEquipments[i].Item3.Count; j++)
                            if (!Result.ContainsKey(ste.StationEquipments[i].Item3[j]))
                                Result.Add(ste.StationEquipments[i].Item3[j], ste.StationEquipments[i].Item2);

                return Result;
            }
        }
    }
}
