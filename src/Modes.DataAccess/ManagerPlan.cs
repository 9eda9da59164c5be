/*
 * Stores and reads plan schedules. ImportPlan replaces one version, identified by day, type and
 * receipt time, together with its values inside one transaction. The readers build SQL from shared
 * text pieces: a version select, a value select joined to its version, and filters that pick the
 * newest version per type or per day. Each reader fills a PlanDataSet. ObjectsFilter writes object
 * filters as numbered @objTypeN/@objNameN pairs, and AddObjects adds their values with the same
 * numbering, so both must get the same count. GetPlanNoData compares the object sets that
 * PlanObjects reads from the newest version of each requested plan.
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
    /// Плановые графики в базе данных: версии графиков по суткам и типам (MODES_PlanVersions),
    /// их значения (MODES_PlanValues, время - конец интервала) и факторы (MODES_PlanFactors)
    /// </summary>
    public class ManagerPlan : IManagerPlan
    {
        /// <summary>
        /// The text ends with WHERE, so callers append their own conditions; the four columns fill
        /// the MODES_PlanVersions table of the result.
        /// </summary>
        private const string Versions = "SELECT P.id, P.day, P.dtRecived, P.type FROM MODES_PlanVersions P WHERE ";
        /// <summary>
        /// Each value row is joined to its version so it carries that version's type. Like
        /// Versions, the text ends with WHERE, and the appended filters use the aliases V and P.
        /// LatestOfType keeps versions whose dtRecived is the maximum for their day and type.
        /// Latest keeps the single version of the day with the greatest dtRecived of any type; ties
        /// go to the greater id.
        /// </summary>
        private const string Values = @"SELECT V.objType, V.objName, P.type, V.idFactor, V.dt, V.value
            FROM MODES_PlanValues V JOIN MODES_PlanVersions P ON P.id = V.idVersion WHERE ";
        // Последняя версия графика своего типа на сутки
        private const string LatestOfType = "P.dtRecived = (SELECT MAX(L.dtRecived) FROM MODES_PlanVersions L WHERE L.day = P.day AND L.type = P.type)";
        // Последняя из версий графиков всех типов на сутки
        private const string Latest = "P.id = (SELECT L.id FROM MODES_PlanVersions L WHERE L.day = P.day ORDER BY L.dtRecived DESC, L.id DESC LIMIT 1)";

        private readonly Database _db;

        public ManagerPlan(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Записывает версию dtVersion графика planType на сутки dtTarget со значениями; повторно полученная версия заменяется
        /// </summary>
        public void ImportPlan(DateTime dtTarget, PlanType planType, DateTime dtVersion, PlanValueItem[] lstValue)
        {
            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                // The delete, the version insert and every value insert share one connection and
                // transaction. A failure at any step therefore undoes all of them, and an earlier
                // copy of the same version is not lost.
                DbTransaction transaction = connection.BeginTransaction();
                try
                {
                    // Values are deleted before their versions, so no value row is left referring
                    // to a removed version id. The match on day, type and dtRecived replaces only
                    // a repeat of this exact version; other versions of the same day and type
                    // stay.
                    DbCommand cmd = _db.GetSqlStringCommand(@"DELETE FROM MODES_PlanValues WHERE idVersion IN
                        (SELECT id FROM MODES_PlanVersions WHERE day = @day AND type = @type AND dtRecived = @dtRecived);
                        DELETE FROM MODES_PlanVersions WHERE day = @day AND type = @type AND dtRecived = @dtRecived");
                    // Both DELETE statements in this one command read the same @day, @type and
                    // @dtRecived parameters, so they are added only once.
                    AddVersion(cmd, dtTarget, planType, dtVersion);
                    _db.ExecuteNonQuery(cmd, transaction);

                    // RETURNING id hands back the key of the new version row, and every value row
                    // below is written with that key.
                    cmd = _db.GetSqlStringCommand("INSERT INTO MODES_PlanVersions (day, dtRecived, type) VALUES (@day, @dtRecived, @type) RETURNING id");
                    AddVersion(cmd, dtTarget, planType, dtVersion);
                    int idVersion = Convert.ToInt32(_db.ExecuteScalar(cmd, transaction));

                    // Each value gets its own command. An empty array leaves a version with no
                    // values. A null array throws inside the try block and is rolled back.
                    foreach (PlanValueItem item in lstValue)
                    {
                        cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_PlanValues (idVersion, objType, objName, idFactor, dt, value)
                            VALUES (@idVersion, @objType, @objName, @idFactor, @dt, @value)");
                        _db.AddInParameter(cmd, "@idVersion", DbType.Int32, idVersion);
                        _db.AddInParameter(cmd, "@objType", DbType.Int32, item.ObjType);
                        _db.AddInParameter(cmd, "@objName", DbType.String, item.ObjName);
                        _db.AddInParameter(cmd, "@idFactor", DbType.Int32, item.ObjFactor);
                        _db.AddInParameter(cmd, "@dt", DbType.DateTime, item.DT);
                        _db.AddInParameter(cmd, "@value", DbType.Double, item.Value);
                        _db.ExecuteNonQuery(cmd, transaction);
                    }
                    transaction.Commit();
                }
                catch
                {
                    // Rollback comes before the rethrow, so the caller sees the original exception
                    // and nothing from this call is written.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Записывает изменения факторов плана одной транзакцией
        /// </summary>
        public void SetPlanFactors(PlanDataSet factors)
        {
            DataSetChanges.Save(_db, factors, true, factors.MODES_PlanFactors);
        }

        public PlanDataSet GetPlanFactors()
        {
            PlanDataSet result = new PlanDataSet();
            // Factors are read in id order into the MODES_PlanFactors table of a new set.
            DbCommand cmd = _db.GetSqlStringCommand("SELECT id, name, description, defaultColourName FROM MODES_PlanFactors ORDER BY id");
            _db.LoadDataSet(cmd, result, "MODES_PlanFactors");
            return result;
        }

        /// <summary>
        /// Все версии графиков на сутки dt
        /// </summary>
        public PlanDataSet GetPlanVersions(DateTime dt)
        {
            // Returns the oldest version first, with all types mixed; the set is empty when the
            // day has no versions.
            DbCommand cmd = _db.GetSqlStringCommand(Versions + "P.day = @day ORDER BY P.dtRecived");
            _db.AddInParameter(cmd, "@day", DbType.DateTime, dt);
            return Load(cmd, "MODES_PlanVersions");
        }

        /// <summary>
        /// Версии графиков на сутки dt, в которых есть значения объекта genObject
        /// </summary>
        public PlanDataSet GetPlanVersionsFromDay(DateTime dt, SerializeGenObjectId genObject)
        {
            // EXISTS keeps a version when at least one of its values belongs to genObject.
            // ObjectsFilter(1) refers to @objType0 and @objName0, which AddObjects adds from the
            // one-element array.
            DbCommand cmd = _db.GetSqlStringCommand(Versions + @"P.day = @day AND EXISTS (SELECT 1 FROM MODES_PlanValues V
                WHERE V.idVersion = P.id AND " + ObjectsFilter(1) + ") ORDER BY P.dtRecived");
            _db.AddInParameter(cmd, "@day", DbType.DateTime, dt);
            AddObjects(cmd, new[] { genObject });
            return Load(cmd, "MODES_PlanVersions");
        }

        /// <summary>
        /// Значения объектов genObjects в последних версиях графиков типов types на сутки day
        /// </summary>
        public PlanDataSet GetPlanByDay(DateTime day, int[] types, SerializeGenObjectId[] genObjects)
        {
            // With two objects the filter reads "(V.objType = @objType0 AND V.objName = @objName0)
            // OR (V.objType = @objType1 AND V.objName = @objName1)". An empty genObjects array
            // gives FALSE and so returns no rows. LatestOfType leaves only values from the newest
            // version of each requested type, so several types give several series, told apart by
            // the type column.
            DbCommand cmd = _db.GetSqlStringCommand(Values + "P.day = @day AND P.type IN (" + ManagerEquipmentSql.InnersList(types) + ") AND "
                + LatestOfType + " AND (" + ObjectsFilter(genObjects.Length) + ") ORDER BY V.dt");
            _db.AddInParameter(cmd, "@day", DbType.DateTime, day);
            AddObjects(cmd, genObjects);
            return Load(cmd, "MODES_PlanValues");
        }

        public bool ExistsPlan(DateTime day, PlanType type)
        {
            DbCommand cmd = _db.GetSqlStringCommand("SELECT COUNT(*) FROM MODES_PlanVersions WHERE day = @day AND type = @type");
            _db.AddInParameter(cmd, "@day", DbType.DateTime, day);
            _db.AddInParameter(cmd, "@type", DbType.Int32, (int)type);
            // COUNT(*) is read through Convert.ToInt64, so it converts whatever integer type the
            // provider returns.
            return Convert.ToInt64(_db.ExecuteScalar(cmd)) > 0;
        }

        /// <summary>
        /// Актуальный план объекта на период (dtFrom, dtTo]: на каждые сутки периода - последняя полученная версия
        /// графика любого типа (MODES_PlanVersions) и её значения (MODES_PlanValues); из значений до начала периода
        /// остаётся последнее значение каждого фактора
        /// </summary>
        public PlanDataSet GetPlanValuesActual(DateTime dtFrom, DateTime dtTo, SerializeGenObjectId genObject)
        {
            PlanDataSet result = new PlanDataSet();
            // A version qualifies when its day is after @dayFrom (dtFrom moved back one day by
            // AddPeriod) and strictly before dtTo.
            const string days = "P.day > @dayFrom AND P.day < @dtTo AND ";
            // Latest picks one version per day regardless of type, so each day contributes at most
            // one version row.
            DbCommand cmd = _db.GetSqlStringCommand(Versions + days + Latest + " ORDER BY P.day");
            AddPeriod(cmd, dtFrom, dtTo);
            _db.LoadDataSet(cmd, result, "MODES_PlanVersions");

            // Values use the same day and version filters plus V.dt <= dtTo, with no lower bound
            // on V.dt. Values at or before dtFrom therefore come back too and are trimmed below.
            cmd = _db.GetSqlStringCommand(Values + days + Latest + " AND V.dt <= @dtTo AND " + ObjectsFilter(1) + " ORDER BY V.dt");
            AddPeriod(cmd, dtFrom, dtTo);
            AddObjects(cmd, new[] { genObject });
            _db.LoadDataSet(cmd, result, "MODES_PlanValues");

            // Among values at or before dtFrom, each factor keeps only its latest one as the
            // starting value of the period; values after dtFrom all stay. Example: factor 3 has
            // values at 22:00, 23:00 and 00:00, and dtFrom is 00:00, so only the 00:00 value is
            // kept. Grouping by idFactor alone is enough because only one object was loaded.
            // ToList fixes the groups before any row is removed from the table the query reads.
            foreach (var factor in result.MODES_PlanValues.Where(n => n.dt <= dtFrom).GroupBy(n => n.idFactor).ToList())
            {
                // The newest row is skipped and so kept. When two rows have equal dt, the first in
                // query order (which is by V.dt) stays, because the ordering is stable.
                foreach (PlanDataSet.MODES_PlanValuesRow row in factor.OrderByDescending(n => n.dt).Skip(1))
                {
                    result.MODES_PlanValues.Rows.Remove(row);
                }
            }
            return result;
        }

        /// <summary>
        /// Пропуски в графиках. В каждой группе запроса (сутки, тип графика) объекты ("тип,имя"), у которых есть значения
        /// в каком-либо графике группы, ищутся в последней версии каждого графика группы; результат - по суткам,
        /// где чего-то нет: объект и тип графика без его значений
        /// </summary>
        public KeyValuePair<DateTime, KeyValuePair<string, PlanType>[]>[] GetPlanNoData(KeyValuePair<DateTime, PlanType>[][] query)
        {
            List<KeyValuePair<DateTime, KeyValuePair<string, PlanType>[]>> result = new List<KeyValuePair<DateTime, KeyValuePair<string, PlanType>[]>>();
            foreach (KeyValuePair<DateTime, PlanType>[] group in query)
            {
                // Distinct drops repeated (day, type) pairs so ToDictionary does not throw on a
                // duplicate key. Each remaining pair costs one PlanObjects query.
                Dictionary<KeyValuePair<DateTime, PlanType>, HashSet<string>> objects = group.Distinct().ToDictionary(n => n, n => PlanObjects(n.Key, n.Value));
                // The union covers every plan of the group across all its days, so an object found
                // in any of them is expected in each one.
                HashSet<string> all = new HashSet<string>(objects.Values.SelectMany(n => n));
                // Plans are regrouped by day so that each day yields at most one result entry per
                // group.
                foreach (var day in objects.Keys.GroupBy(n => n.Key))
                {
                    // Example: plan (D, A) has objects "1,x" and "1,y", and plan (D, B) has only
                    // "1,x"; day D then gets [("1,y", B)]. A plan with no version has an empty
                    // set, so every object of the group is reported missing for it.
                    KeyValuePair<string, PlanType>[] missing = day.SelectMany(plan => all.Where(n => !objects[plan].Contains(n))
                        .Select(n => new KeyValuePair<string, PlanType>(n, plan.Value))).ToArray();
                    if (missing.Length > 0)
                    {
                        // Days with nothing missing are left out. A day that appears in several
                        // groups can appear more than once in the result.
                        result.Add(new KeyValuePair<DateTime, KeyValuePair<string, PlanType>[]>(day.Key, missing));
                    }
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Текущие версии графиков каждого типа на сутки dt: последние версии, полученные от шлюзов и записанные ImportPlan
        /// </summary>
        public GateTaskVersion[] GetCurrentGatePlanVersionByDay(DateTime dt, string ClientId, string UserLogin)
        {
            // LatestOfType keeps the newest version of each type for the day, ordered by type.
            // Each one becomes a GateTaskVersion whose Version is the receipt time and whose
            // clientId is the passed ClientId.
            DbCommand cmd = _db.GetSqlStringCommand(Versions + "P.day = @day AND " + LatestOfType + " ORDER BY P.type");
            _db.AddInParameter(cmd, "@day", DbType.DateTime, dt);
            return Load(cmd, "MODES_PlanVersions").MODES_PlanVersions
                .Select(n => new GateTaskVersion { clientId = ClientId, DtTarget = n.day, xTask = n.type, Version = n.dtRecived }).ToArray();
        }

        /// <summary>
        /// Версии плановых графиков станций на сутки dt, полученные от шлюзов и квитированные (MODES_GateTaskVersion)
        /// </summary>
        public List<GateTaskVersion> GetShortVersion(DateTime dt)
        {
            // Only rows with gateTask = 1 for exactly this dtTarget are read; inner is quoted
            // because it is an SQL keyword.
            return ManagerBack53500.Read(_db, @"SELECT gateTask, xTask, clientId, dtTarget, version, idGate, ""inner"", accLevel
                FROM MODES_GateTaskVersion WHERE gateTask = 1 AND dtTarget = @dt", dt, null);
        }

        private HashSet<string> PlanObjects(DateTime day, PlanType type)
        {
            // DISTINCT lists each object once, however many values it has in the newest version of
            // that day and type.
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT DISTINCT V.objType, V.objName FROM MODES_PlanValues V
                JOIN MODES_PlanVersions P ON P.id = V.idVersion WHERE P.day = @day AND P.type = @type AND " + LatestOfType);
            _db.AddInParameter(cmd, "@day", DbType.DateTime, day);
            _db.AddInParameter(cmd, "@type", DbType.Int32, (int)type);
            HashSet<string> result = new HashSet<string>();
            using (IDataReader reader = _db.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    // Objects are keyed as "type,name"; for example, objType 5 with objName "G1"
                    // gives "5,G1". GetPlanNoData can then compare objects as plain strings.
                    result.Add(string.Format("{0},{1}", reader.GetInt32(0), reader.GetString(1)));
                }
            }
            return result;
        }

        /// <summary>
        /// Fills only the named table of a new PlanDataSet; the other tables stay empty.
        /// </summary>
        private PlanDataSet Load(DbCommand cmd, string table)
        {
            PlanDataSet result = new PlanDataSet();
            _db.LoadDataSet(cmd, result, table);
            return result;
        }

        /// <summary>
        /// These three parameter names must match the ones used by both ImportPlan statements.
        /// </summary>
        private void AddVersion(DbCommand cmd, DateTime day, PlanType type, DateTime version)
        {
            _db.AddInParameter(cmd, "@day", DbType.DateTime, day);
            _db.AddInParameter(cmd, "@type", DbType.Int32, (int)type);
            _db.AddInParameter(cmd, "@dtRecived", DbType.DateTime, version);
        }

        private void AddPeriod(DbCommand cmd, DateTime dtFrom, DateTime dtTo)
        {
            // dtFrom is converted with SystemToLocalHqEx, moved back one day in that time, then
            // converted back with LocalHqToSystemEx. The day step is thus taken in the converted
            // time, not in system time. dtTo is passed unchanged.
            _db.AddInParameter(cmd, "@dayFrom", DbType.DateTime, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(dtFrom).AddDays(-1)));
            _db.AddInParameter(cmd, "@dtTo", DbType.DateTime, dtTo);
        }

        private static string ObjectsFilter(int count)
        {
            // Builds one OR term per object, numbered from 0 to match AddObjects. A count of 0
            // returns FALSE, which keeps the enclosing SQL valid and matches no row instead of
            // leaving empty parentheses.
            return count == 0 ? "FALSE" : string.Join(" OR ", Enumerable.Range(0, count)
                .Select(i => string.Format("(V.objType = @objType{0} AND V.objName = @objName{0})", i)));
        }

        private void AddObjects(DbCommand cmd, SerializeGenObjectId[] genObjects)
        {
            // The Nth object gets @objTypeN and @objNameN, the same numbering that ObjectsFilter
            // writes.
            for (int i = 0; i < genObjects.Length; i++)
            {
                _db.AddInParameter(cmd, "@objType" + i, DbType.Int32, genObjects[i].IdInnerObjectType);
                _db.AddInParameter(cmd, "@objName" + i, DbType.String, genObjects[i].IdObject);
            }
        }
    }
}
