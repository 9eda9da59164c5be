/*
 * Keeps an in-memory snapshot of equipment rows and answers lookups by inner id, name or client id
 * at a given moment. PrepEquipments rebuilds every lookup table under a lock and uses a
 * manual-reset event as a gate: it closes the gate while loading and reopens it when done. Every
 * query method waits on that gate first, so queries block until the first load has finished. Most
 * queries pick the row version valid at a date and return null or a fixed fallback string when
 * none, or more than one, qualifies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Modes.DataAccess;

namespace Modes.BusinessLogic {
    public class UtilityEquipments53500 {
        /// <summary>
        /// All equipment rows keyed by their id; built with ToDictionary, so a repeated id makes
        /// loading throw.
        /// </summary>
        private Dictionary<int, EquipmentsDataSet.MODES_ObjectsRow> dicId;
        /// <summary>
        /// Versions of each object grouped by inner id, each list ordered by ascending dtLive1.
        /// </summary>
        private Dictionary<int, List<EquipmentsDataSet.MODES_ObjectsRow>> dicInner;
        /// <summary>
        /// Rows with idObjectType 1 grouped by exact, case-sensitive name; read by
        /// GetStationInnerByName.
        /// </summary>
        private Dictionary<string, List<EquipmentsDataSet.MODES_ObjectsRow>> dicSations;

        public UtilityEquipments53500() {
            // Starts non-signalled, so any query called before the first PrepEquipments blocks
            // until that load completes.
            flag = new System.Threading.ManualResetEvent(false);
        }

        /// <summary>
        /// Serialises reloads; the query methods do not take this lock and rely only on the event.
        /// </summary>
        private object locker = new object();
        public void PrepEquipments(ManagerMetadataSql managerMetadata, IManagerEquipment managerEquipmanet) {
            lock (locker) {
                // Closes the gate so new queries wait, then holds it closed for two seconds before
                // loading starts.
                flag.Reset();
                System.Threading.Thread.Sleep(2000);
                try {
                    infrangibleTypes = managerMetadata.GetInfrangibleTypes().MODES_ObjectTypes.Select(n => n.id).ToList();
                    dicId = managerEquipmanet.GetEquipments().MODES_Objects.ToDictionary(n => n.id);
                    dicInner = new Dictionary<int, List<EquipmentsDataSet.MODES_ObjectsRow>>();
                    // Fresh dictionaries are built on every reload, so rows from the previous load
                    // are not carried over.
                    dicSations = new Dictionary<string, List<EquipmentsDataSet.MODES_ObjectsRow>>();
                    int j, k;
                    List<EquipmentsDataSet.MODES_ObjectsRow> list;
                    foreach (var pair in dicId) {
                        if (!dicInner.ContainsKey(pair.Value.inner))
                            dicInner.Add(pair.Value.inner, new List<EquipmentsDataSet.MODES_ObjectsRow>());
                        // Finds the insertion point that keeps the list sorted: j ends one past
                        // the last existing version with an earlier dtLive1. Example: existing [1,
                        // 3, 5], new 4 gives j = 2 and [1, 3, 4, 5]; a tie is placed before the
                        // equal entry.
                        j = 0;
                        for (k = 0; k < dicInner[pair.Value.inner].Count; k++) {
                            if (pair.Value.dtLive1 > dicInner[pair.Value.inner][k].dtLive1) {
                                j = k + 1;
                            }
                        }
                        dicInner[pair.Value.inner].Insert(j, pair.Value);
                        if (pair.Value.idObjectType == 1) {
                            if (!dicSations.TryGetValue(pair.Value.name, out list))
                                dicSations.Add(pair.Value.name, list = new List<EquipmentsDataSet.MODES_ObjectsRow>());
                            list.Add(pair.Value);
                        }
                    }
                } finally {
                    // Reopens the gate in finally, so waiting queries are released even if loading
                    // throws.
                    flag.Set();
                }
            }
        }

        /// <summary>
        /// Half-open validity interval [dtLive1, dtLive2); a null dtLive2 means open-ended. A row
        /// ending exactly at dt is not alive.
        /// </summary>
        private bool IsAlive(DateTime dt, EquipmentsDataSet.MODES_ObjectsRow row) {
            return (row.dtLive1 <= dt && (row.IsdtLive2Null() || row.dtLive2 > dt));
        }
        /// <summary>
        /// Also true for versions that start at or after dt, i.e. anything not yet expired.
        /// Example: dt = 10, row [12, null) is accepted here but not by IsAlive.
        /// </summary>
        private bool IsAnyAlive(DateTime dt, EquipmentsDataSet.MODES_ObjectsRow row) {
            return (row.dtLive1 <= dt && (row.IsdtLive2Null() || row.dtLive2 > dt) || row.dtLive1 >= dt);
        }
        /// <summary>
        /// Finds the single version alive at dt, then climbs through higher links until it reaches
        /// a row whose type is in infrangibleTypes, and returns that row's inner. Null on no alive
        /// version, more than one alive version at any level, a null higher, or a higher id absent
        /// from dicInner.
        /// </summary>
        public int? GetInfrangeObjByIdInnerEquip(int idInnerEquipment, DateTime dt) {
            flag.WaitOne();
            int? id = null;
            if (!dicInner.ContainsKey(idInnerEquipment)) return id;
            EquipmentsDataSet.MODES_ObjectsRow row = null;
            foreach (var item in dicInner[idInnerEquipment]) {
                if (IsAlive(dt, item)) {
                    // Two alive versions make the choice ambiguous, so null is returned (id is
                    // never assigned).
                    if (row != null) return id;
                    row = item;
                }
            }
            while (true) {
                if (row == null) return null;
                if (infrangibleTypes.Contains(row.idObjectType)) return row.inner;
                if (row.IshigherNull() || !dicInner.ContainsKey(row.higher)) return null;
                int higher = row.higher;
                row = null;
                foreach (var item in dicInner[higher]) {
                    if (IsAlive(dt, item)) {
                        if (row != null) return id;
                        row = item;
                    }
                }
            }
        }
        /// <summary>
        /// Same upward walk, but at each level it prefers a version alive at dt; if none is alive
        /// it uses a not-yet-started version. Ambiguity is not rejected: the first alive version
        /// wins.
        /// </summary>
        public int? GetLiveInfrangeObjByIdInnerEquip(int idInnerEquipment, DateTime dt) {
            flag.WaitOne();
            int? id = null;
            if (!dicInner.ContainsKey(idInnerEquipment)) return id;
            EquipmentsDataSet.MODES_ObjectsRow row = null;
            foreach (var item in dicInner[idInnerEquipment]) {
                if (IsAnyAlive(dt, item)) {
                    if (IsAlive(dt, item)) {
                        row = item;
                        break;
                    }
                    else if (row == null) row = item;
                    else {
                        // Lists are sorted by dtLive1, so the first future version found already
                        // starts earliest and this comparison keeps it.
                        if (item.dtLive1 < row.dtLive1) row = item;
                    }
                }
            }
            while (true) {
                if (row == null) return null;
                if (infrangibleTypes.Contains(row.idObjectType)) return row.inner;
                if (row.IshigherNull() || !dicInner.ContainsKey(row.higher)) return null;
                int higher = row.higher;
                row = null;
                foreach (var item in dicInner[higher]) {
                    if (IsAnyAlive(dt, item)) {
                        if (IsAlive(dt, item)) {
                            row = item;
                            break;
                        }
                        else if (row == null) row = item;
                        else {
                            if (item.dtLive1 < row.dtLive1) row = item;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the description of the single version alive at dt, or the fallback string when
        /// the id is unknown, nothing is alive, or two versions are alive.
        /// </summary>
        public string GetEquipmentDescriptionByInner(int idInnerEquipment, DateTime dt) {
            flag.WaitOne();
            string description = "Не определено";
            if (!dicInner.ContainsKey(idInnerEquipment)) return description;
            EquipmentsDataSet.MODES_ObjectsRow row = null;
            foreach (var item in dicInner[idInnerEquipment]) {
                if (IsAlive(dt, item)) {
                    if (row != null) return description;
                    row = item;
                }
            }
            if (row != null) return row.description;
            return description;
        }
        /// <summary>
        /// Same selection as the description lookup, returning the name.
        /// </summary>
        public string GetEquipmentNameByInner(int idInnerEquipment, DateTime dt) {
            flag.WaitOne();
            string name = "Не определено";
            if (!dicInner.ContainsKey(idInnerEquipment)) return name;
            EquipmentsDataSet.MODES_ObjectsRow row = null;
            foreach (var item in dicInner[idInnerEquipment]) {
                if (IsAlive(dt, item)) {
                    if (row != null) return name;
                    row = item;
                }
            }
            if (row != null) return row.name;
            return name;
        }
        /// <summary>
        /// Scans every row for a case-insensitive name match of type 0 or 1 that is alive now in
        /// UTC. One match yields its description; none or several yields clientId itself.
        /// </summary>
        public string GetEquipmentDescriptionByClientId(string clientId) {
            flag.WaitOne();
            string description = clientId;
            bool found = false;
            var rows = dicId.Select(p => p.Value).ToList().Where(p => p.name.Equals(clientId, StringComparison.OrdinalIgnoreCase) && (p.idObjectType == 0 || p.idObjectType == 1));
            foreach (var item in rows) {
                if (IsAlive(DateTime.UtcNow, item)) {
                    if (found) {
                        description = clientId;
                        break;
                    }
                    else {
                        found = true;
                        description = item.description;
                    }
                }
            }
            return description;
        }
        /// <summary>
        /// Object type of the single version alive at dt; null when there is none or the choice is
        /// ambiguous.
        /// </summary>
        public int? GetEquipmentIdObjectTypeByInner(int idInnerEquipment, DateTime dt) {
            flag.WaitOne();
            int? id = null;
            if (!dicInner.ContainsKey(idInnerEquipment)) return id;
            EquipmentsDataSet.MODES_ObjectsRow row = null;
            foreach (var item in dicInner[idInnerEquipment]) {
                if (IsAlive(dt, item)) {
                    if (row != null) return id;
                    row = item;
                }
            }
            if (row != null)
                return row.idObjectType;
            return null;
        }
        /// <summary>
        /// Uses the alive-or-future preference of GetLiveInfrangeObjByIdInnerEquip for a single
        /// level, returning the chosen version's type.
        /// </summary>
        public int? GetLiveEquipmentIdObjectTypeByInner(int idInnerEquipment, DateTime dt) {
            flag.WaitOne();
            int? id = null;
            if (!dicInner.ContainsKey(idInnerEquipment)) return id;
            EquipmentsDataSet.MODES_ObjectsRow row = null;
            foreach (var item in dicInner[idInnerEquipment]) {
                if (IsAnyAlive(dt, item)) {
                    if (IsAlive(dt, item)) {
                        row = item;
                        break;
                    }
                    if (row == null) row = item;
                    else {
                        if (item.dtLive1 < row.dtLive1) row = item;
                    }
                }
            }
            if (row != null)
                return row.idObjectType;
            return null;
        }
        /// <summary>
        /// Area of the single alive version; also null when that version has no area.
        /// </summary>
        public int? GetEquipmentAreaByIdInner(int idInnerEquipment, DateTime dt) {
            flag.WaitOne();
            int? id = null;
            if (!dicInner.ContainsKey(idInnerEquipment)) return id;
            EquipmentsDataSet.MODES_ObjectsRow row = null;
            foreach (var item in dicInner[idInnerEquipment]) {
                if (IsAlive(dt, item)) {
                    if (row != null) return id;
                    row = item;
                }
            }
            if (row != null && !row.IsidAreaNull())
                return row.idArea;
            return null;
        }

        /// <summary>
        /// Returns the inner of the first station version alive at dt, in insertion order; the null
        /// check avoids a dictionary lookup with a null key, which would throw.
        /// </summary>
        public int? GetStationInnerByName(string Name, DateTime dt) {
            flag.WaitOne();
            int? inner = null;
            List<EquipmentsDataSet.MODES_ObjectsRow> rows;
            if (Name != null && dicSations.TryGetValue(Name, out rows)) {
                foreach (var item in rows) {
                    if (item.dtLive1 <= dt && (item.IsdtLive2Null() || item.dtLive2 > dt))
                        return item.inner;
                }
            }
            return inner;
        }

        /// <summary>
        /// Walks up the higher chain using the first version alive at dt at each level, returning
        /// the inner of the first row with type 1. Returns -1 when the id is unknown, no version is
        /// alive, or a row without higher is reached first.
        /// </summary>
        public int GetParentStationInner(int idInner, DateTime dt) {
            flag.WaitOne();
            while (true) {
                List<EquipmentsDataSet.MODES_ObjectsRow> col;
                if (dicInner.TryGetValue(idInner, out col)) {
                    bool found = false;
                    foreach (var row in col)
                        if (row.dtLive1 <= dt && (row.IsdtLive2Null() || row.dtLive2 > dt)) {
                            if (row.idObjectType == 1) return row.inner;
                            if (row.IshigherNull()) break;
                            idInner = row.higher;
                            found = true;
                            break;
                        }
                    if (!found) break;
                } else {
                    break;
                }
            }
            return -1;
        }
        /// <summary>
        /// Gate for queries: reset during reload, set once a load ends.
        /// </summary>
        private System.Threading.ManualResetEvent flag;
        /// <summary>
        /// Ids of object types at which the upward walks stop and report the row's inner.
        /// </summary>
        private List<int> infrangibleTypes;
    }
}
