/*
 * Loads equipment objects together with their constant values, filtered by day, area or object
 * codes, and keeps the version marks of equipment registries. Every reader passes a WHERE fragment
 * to Load, which uses it twice: once for MODES_Objects and once in a subquery selecting the ids
 * whose MODES_ConstVal rows are loaded. Command binds @date, @idArea and @idInner only when they
 * are given, so a fragment must use exactly the placeholders whose arguments are passed. Writes go
 * through DataSetChanges.Save and through upserts on MODES_EquipmentVersion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Оборудование в базе данных: версии объектов (MODES_Objects) и их условно-постоянные значения (MODES_ConstVal)
    /// </summary>
    public class ManagerEquipmentSql : ManagerEquipments, IManagerEquipment
    {
        private const string Objects = @"SELECT O.id, O.""inner"", O.""order"", O.name, O.description, O.idObjectType, O.higher, O.idArea, O.dtLive1, O.dtLive2
            FROM MODES_Objects O WHERE ";
        /// <summary>
        /// An object is alive at date when dtLive1 &lt;= date &lt; dtLive2, and a null dtLive2
        /// means no end. Example: with dtLive1 = 1 Jan and dtLive2 = 1 Mar, the object is alive on
        /// 28 Feb but not on 1 Mar.
        /// </summary>
        private const string Alive = "O.dtLive1 <= @date AND (O.dtLive2 IS NULL OR O.dtLive2 > @date)";
        /// <summary>
        /// Objects with no area are included for every area.
        /// </summary>
        private const string InArea = "(O.idArea = @idArea OR O.idArea IS NULL)";

        private readonly Database _db;

        public ManagerEquipmentSql(Database db, ModelType modelType)
        {
            _db = db;
            ManagerModelType = modelType;
        }

        public ModelType ManagerModelType { get; private set; }

        public override EquipmentsDataSet GetEquipments()
        {
            // TRUE keeps the WHERE valid with no condition. No parameters are bound, and constant
            // values of every date are loaded.
            return Load("TRUE", null, null);
        }

        public EquipmentsDataSet GetEquipmentsByArea(int idArea)
        {
            return Load(InArea, null, idArea);
        }

        public EquipmentsDataSet GetEquipmentsByDay(DateTime date, int idArea)
        {
            return Load(Alive + " AND " + InArea, date, idArea);
        }

        public EquipmentsDataSet GetEquipmentsByDayForObjs(DateTime date, List<int> objInners, int idArea)
        {
            return Load(Alive + " AND " + InArea + " AND O.\"inner\" IN (" + InnersList(objInners) + ")", date, idArea);
        }

        /// <summary>
        /// Объект с внутренним кодом idInner и все его потомки, живые на сутки date
        /// </summary>
        public EquipmentsDataSet GetEquipmentByDay(DateTime date, int idInner, int idArea)
        {
            // The recursive part starts from @idInner and adds objects alive at date whose higher
            // equals an inner already in the tree. UNION drops repeated codes, so a loop through
            // higher stops. The area filter applies only to the outer query, so a child outside
            // the area is dropped while the walk still continues to its children. The start object
            // itself must also pass Alive and InArea.
            return Load(Alive + " AND " + InArea + @" AND O.""inner"" IN (
                WITH RECURSIVE tree(""inner"") AS (
                    SELECT @idInner
                    UNION SELECT C.""inner"" FROM MODES_Objects C JOIN tree T ON C.higher = T.""inner""
                        WHERE C.dtLive1 <= @date AND (C.dtLive2 IS NULL OR C.dtLive2 > @date))
                SELECT ""inner"" FROM tree)", date, idArea, idInner);
        }

        /// <summary>
        /// Интервал вокруг суток date, в котором состав оборудования не меняется: [последнее изменение не позже date, первое изменение после date)
        /// </summary>
        public DateTime?[] GetPermanentRangeFromDay(DateTime date)
        {
            // Both dtLive1 and dtLive2 of all objects count as change points, and max/min skip
            // null dtLive2. Example: points 1 Jan, 1 Mar and 1 May with date 10 Mar give [1 Mar, 1
            // May). A side with no point gives null.
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT
                (SELECT max(d) FROM (SELECT dtLive1 AS d FROM MODES_Objects UNION ALL SELECT dtLive2 FROM MODES_Objects) X WHERE d <= @date),
                (SELECT min(d) FROM (SELECT dtLive1 AS d FROM MODES_Objects UNION ALL SELECT dtLive2 FROM MODES_Objects) X WHERE d > @date)");
            _db.AddInParameter(cmd, "@date", DbType.DateTime, date);
            // A SELECT of scalar subqueries without FROM always yields one row, so Rows[0] exists.
            DataRow row = _db.ExecuteDataSet(cmd).Tables[0].Rows[0];
            return new[] { Utc(row[0]), Utc(row[1]) };
        }

        /// <summary>
        /// Записывает изменения оборудования: объекты, затем их значения
        /// </summary>
        public override void UpdateEquipments(EquipmentsDataSet changes, bool inTransaction)
        {
            DataSetChanges.Save(_db, changes, inTransaction);
        }

        /// <summary>
        /// Записывает версию реестра оборудования станции clientId (isGI - версию графиков разворота)
        /// </summary>
        public override void SetNewVersion(string clientId, DateTime version, bool isGI)
        {
            // The upsert changes only the chosen column, so the other version of an existing name
            // is kept. A newly inserted name gets NULL in the other column.
            DbCommand cmd = _db.GetSqlStringCommand(isGI
                ? @"INSERT INTO MODES_EquipmentVersion (name, versionGI) VALUES (@name, @version)
                    ON CONFLICT (name) DO UPDATE SET versionGI = EXCLUDED.versionGI"
                : @"INSERT INTO MODES_EquipmentVersion (name, version) VALUES (@name, @version)
                    ON CONFLICT (name) DO UPDATE SET version = EXCLUDED.version");
            _db.AddInParameter(cmd, "@name", DbType.String, clientId);
            _db.AddInParameter(cmd, "@version", DbType.DateTime, version);
            _db.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Версии станций stations: [0] - реестра оборудования, [1] - графиков разворота (1900-02-02 - версии нет)
        /// </summary>
        public override Dictionary<string, DateTime[]> GetEquipmentsVersion(IEnumerable<string> stations)
        {
            Dictionary<string, DateTime[]> result = new Dictionary<string, DateTime[]>();
            // 1900-02-02 marks a missing version, the same value the query substitutes for NULL
            // columns.
            DateTime never = new DateTime(1900, 2, 2);
            foreach (string name in stations)
            {
                // Every requested station gets an entry even without a row. A name repeated in
                // stations keeps a single entry.
                result[name] = new[] { never, never };
            }
            DataTable versions = _db.ExecuteDataSet(_db.GetSqlStringCommand(
                "SELECT name, COALESCE(version, '1900-02-02'), COALESCE(versionGI, '1900-02-02') FROM MODES_EquipmentVersion")).Tables[0];
            foreach (DataRow row in versions.Rows)
            {
                // Rows of stations that were not requested are ignored, and names must match
                // exactly.
                if (result.ContainsKey((string)row[0]))
                {
                    result[(string)row[0]] = new[] { (DateTime)row[1], (DateTime)row[2] };
                }
            }
            return result;
        }

        private EquipmentsDataSet Load(string where, DateTime? date, int? idArea, int? idInner = null)
        {
            EquipmentsDataSet result = new EquipmentsDataSet();
            DbCommand objects = Command(Objects + where, date, idArea, idInner);
            _db.LoadDataSet(objects, result, "MODES_Objects");
            // на сутки - по объекту и параметру значение, действующее на сутки (последнее с dt не позже date)
            DbCommand constVal = Command("SELECT V.id, V.idObject, V.idParam, V.value, V.dt FROM MODES_ConstVal V WHERE V.idObject IN (SELECT O.id FROM MODES_Objects O WHERE "
                + where + ")" + (date.HasValue ? @" AND V.dt = (SELECT max(C.dt) FROM MODES_ConstVal C
                    WHERE C.idObject = V.idObject AND C.idParam = V.idParam AND C.dt <= @date)" : ""), date, idArea, idInner);
            // Both tables go into the same set. Without date, every constant value of the selected
            // objects is loaded.
            _db.LoadDataSet(constVal, result, "MODES_ConstVal");
            return result;
        }

        private DbCommand Command(string sql, DateTime? date, int? idArea, int? idInner)
        {
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            if (date.HasValue)
            {
                _db.AddInParameter(cmd, "@date", DbType.DateTime, date.Value);
            }
            if (idArea.HasValue)
            {
                _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea.Value);
            }
            if (idInner.HasValue)
            {
                _db.AddInParameter(cmd, "@idInner", DbType.Int32, idInner.Value);
            }
            return cmd;
        }

        internal static string InnersList(IEnumerable<int> inners)
        {
            string list = string.Join(",", inners);
            // Example: {3, 8} gives "3,8". An empty sequence gives "NULL", so "IN (NULL)" stays
            // valid SQL and matches no row.
            return list.Length == 0 ? "NULL" : list;
        }

        private static DateTime? Utc(object value)
        {
            // Database NULL becomes null. Other values are marked UTC without shifting the clock
            // time.
            return value == DBNull.Value ? (DateTime?)null : DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
        }
    }
}
