using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.Common;
using Modes.DataAccess.DataSets;

namespace Modes.DataAccess
{
    /// <summary>
    /// Шлюзы СО в базе данных: адреса шлюзов (MODES_GateWay), подключения участников (MODES_GateWayConnect), сертификаты
    /// (MODES_Certificates) и сертификаты пользователей по задачам (MODES_GWObjectUserCertificate), абоненты макетов,
    /// объекты подключений, параметры обмена (MODES_AutoUpdateGW). gateUrl (настройка сервера) заменяет адреса шлюзов из базы
    /// </summary>
    public class GateWayManager
    {
        private const string Gates = @"SELECT id, idGate, COALESCE(@url, gateURL) AS gateURL,
            CASE WHEN COALESCE(gateReverseURL, '') = '' THEN gateReverseURL ELSE COALESCE(@url, gateReverseURL) END AS gateReverseURL,
            description, idArea, MailAbonents FROM MODES_GateWay ORDER BY id";

        private readonly Database _db;
        private readonly string _gateUrl;

        public GateWayManager(Database db, string gateUrl = null)
        {
            _db = db;
            // A blank setting becomes null. The SQL then falls back to the stored addresses, and
            // Save skips restoring them.
            _gateUrl = string.IsNullOrWhiteSpace(gateUrl) ? null : gateUrl;
        }

        /// <summary>
        /// Данные расписания: объекты подключений с задачами, для которых у подключений есть сертификаты (подключение без них - строкой
        /// без задачи: задач не получает, но остаётся звеном подчинённости подключений), и квитированные версии
        /// </summary>
        public GateWayDataSet GetGateScheduleData()
        {
            // The certificate test is in the LEFT JOIN, not in WHERE, so a connection without
            // certificates still gives one row with a null Task. DISTINCT merges users who share a
            // task on the same connection. The area falls back from the gate to the object, then
            // to 0.
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT DISTINCT O.""inner"", C.idGate AS gate, U.task AS Task, C.id AS IdCP,
                    COALESCE(G.idArea, O.idArea, 0) AS idArea, O.name AS clientId, CASE WHEN T.infrangible THEN 1 ELSE 0 END AS idObjectType, O.higher
                FROM MODES_Objects O JOIN MODES_ObjectTypes T ON T.id = O.idObjectType
                JOIN MODES_GateWayConnect C ON C.clientId = O.name JOIN MODES_GateWay G ON G.id = C.idGateURI
                LEFT JOIN MODES_GWObjectUserCertificate U ON U.gateWayCP = C.id AND U.certificate IS NOT NULL
                WHERE O.dtLive1 <= @now AND (O.dtLive2 IS NULL OR O.dtLive2 > @now);
                SELECT DISTINCT ""inner"", idGate AS IdGate, dtTarget AS DtTarget, CASE gateTask WHEN 1 THEN 0 ELSE 1 END AS Type, xTask AS SubType
                FROM MODES_GateTaskVersion WHERE accLevel IS NOT NULL AND gateTask IN (1, 2) AND dtTarget > @now - interval '15 days'");
            // One UtcNow value is used by both statements, so the object life check and the 15-day
            // window use the same instant.
            _db.AddInParameter(cmd, "@now", DbType.DateTime, DateTime.UtcNow);
            GateWayDataSet result = new GateWayDataSet();
            // Result sets are loaded in statement order, so the table names must follow the order
            // of the SELECTs.
            _db.LoadDataSet(cmd, result, new[] { "GateConnectByTask", "GateTaskVersion" });
            return result;
        }

        /// <summary>
        /// Шлюзы, подключения участников clientIds (null - всех), сертификаты всех пользователей и абоненты макетов
        /// </summary>
        public GateWayDataSet GetGateWayData(string user, string[] clientIds, bool fullDate)
        {
            DbCommand cmd = Command(Gates + @";
                SELECT id, clientId, idGate, idGateURI, abonentTo, abonentFrom, abonentAck, gateUserName, gatePassword, CertNSI FROM MODES_GateWayConnect ORDER BY id;
                SELECT id, name, serial, description FROM MODES_Certificates;
                SELECT gateWayCP AS GateWayCP, ""user"" AS User, task AS Task, certificate AS Certificate FROM MODES_GWObjectUserCertificate;
                SELECT idGate, date, name FROM MODES_MaketAbonents");
            GateWayDataSet result = new GateWayDataSet();
            _db.LoadDataSet(cmd, result, new[] { "MODES_GateWay", "MODES_GateWayConnect", "MODES_Certificates", "MODES_GWObjectUserCertificate", "MODES_MaketAbonents" });
            // Filtering happens in memory after every connection is loaded. A null list, or one
            // with only empty names, keeps them all. Rows.Remove detaches rows rather than marking
            // them deleted, so saving this set back never deletes them. ToArray lets rows be
            // removed while looping.
            if (clientIds != null && clientIds.Any(n => !string.IsNullOrEmpty(n)))
                foreach (GateWayDataSet.MODES_GateWayConnectRow row in result.MODES_GateWayConnect.ToArray())
                    if (!clientIds.Contains(row.clientId))
                        result.MODES_GateWayConnect.Rows.Remove(row);
            return result;
        }

        /// <summary>
        /// Адреса шлюзов
        /// </summary>
        public GateWayDataSet GetGates()
        {
            GateWayDataSet result = new GateWayDataSet();
            _db.LoadDataSet(Command(Gates), result, "MODES_GateWay");
            return result;
        }

        /// <summary>
        /// Объекты подключений на сутки dt: действующие (IsAlive) и будущие версии, неразрушимость, шлюз станции, SyntId (тип,имя)
        /// </summary>
        public GateWayDataSet GetSubObjects(DateTime dt)
        {
            // Versions that start after dt are included with IsAlive false. Ordering by dtLive1
            // puts them after the current one. SyntId for type 5 and name ABC is "5,ABC".
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT O.""inner"", O.name, O.description, O.higher, M.gate, O.idArea,
                    O.dtLive1 <= @dt AS IsAlive, TRUE AS IsUseAble, COALESCE(T.infrangible, FALSE) AS IsInfrangible,
                    O.idObjectType || ',' || O.name AS SyntId
                FROM MODES_Objects O LEFT JOIN MODES_ObjectTypes T ON T.id = O.idObjectType LEFT JOIN MODES_GateInfrMember M ON M.name = O.name
                WHERE O.dtLive2 IS NULL OR O.dtLive2 > @dt ORDER BY O.dtLive1");
            _db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
            GateWayDataSet result = new GateWayDataSet();
            _db.LoadDataSet(cmd, result, "SubObjectList");
            return result;
        }

        /// <summary>
        /// Интервал вокруг dt, в котором состав объектов (а с ним и подключения) не меняется
        /// </summary>
        public void GetPermanentGange(DateTime dt, string user, ref DateTime? dtFrom, ref DateTime? dtTo)
        {
            // Both start and end dates of all objects are treated as boundaries; max and min
            // ignore a null dtLive2. With boundaries on days 10 and 20 and dt on day 15, the range
            // is day 10 to day 20. A dt exactly on day 10 still gives day 10 as the start. With no
            // boundary on a side, that side is null.
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT
                (SELECT max(d) FROM (SELECT dtLive1 AS d FROM MODES_Objects UNION ALL SELECT dtLive2 FROM MODES_Objects) X WHERE d <= @date),
                (SELECT min(d) FROM (SELECT dtLive1 AS d FROM MODES_Objects UNION ALL SELECT dtLive2 FROM MODES_Objects) X WHERE d > @date)");
            _db.AddInParameter(cmd, "@date", DbType.DateTime, dt);
            DataRow row = _db.ExecuteDataSet(cmd).Tables[0].Rows[0];
            // Values come back without a kind and are marked UTC to match the UTC times compared
            // against them.
            dtFrom = row.IsNull(0) ? (DateTime?)null : DateTime.SpecifyKind((DateTime)row[0], DateTimeKind.Utc);
            dtTo = row.IsNull(1) ? (DateTime?)null : DateTime.SpecifyKind((DateTime)row[1], DateTimeKind.Utc);
        }

        /// <summary>
        /// Параметры обмена со шлюзом (update и save вызывающие не задают: null, false); без строки в базе - по умолчанию
        /// </summary>
        public AutoUpdateGW AutoUpdateGS(AutoUpdateGW update, bool save)
        {
            AutoUpdateGW result = new AutoUpdateGW();
            using (IDataReader reader = _db.ExecuteReader(_db.GetSqlStringCommand("SELECT * FROM MODES_AutoUpdateGW LIMIT 1")))
            {
                // Only the first row is read. Every non-null column must match exactly one
                // property, ignoring case, or Single throws. The column value must also be
                // assignable to that property, or SetValue throws.
                if (reader.Read())
                    for (int i = 0; i < reader.FieldCount; i++)
                        if (!reader.IsDBNull(i))
                            typeof(AutoUpdateGW).GetProperties().Single(n => n.Name.Equals(reader.GetName(i), StringComparison.OrdinalIgnoreCase))
                                .SetValue(result, reader.GetValue(i));
            }
            return result;
        }

        /// <summary>
        /// Участники, у которых есть подключения
        /// </summary>
        public string[] GetAllClientId(string user)
        {
            return _db.ExecuteDataSet(_db.GetSqlStringCommand("SELECT DISTINCT clientId FROM MODES_GateWayConnect ORDER BY clientId"))
                .Tables[0].Rows.Cast<DataRow>().Select(n => (string)n[0]).ToArray();
        }

        /// <summary>
        /// Записывает изменения сертификатов, адресов шлюзов, подключений и сертификатов пользователей одной транзакцией
        /// </summary>
        public ResultOperation SaveGateWayData(GateWayDataSet changes)
        {
            // Tables go parents first: certificates and gates before the connections and user
            // certificates that refer to them.
            return Save(changes, changes.MODES_Certificates, changes.MODES_GateWay, changes.MODES_GateWayConnect, changes.MODES_GWObjectUserCertificate);
        }

        /// <summary>
        /// Записывает изменения адресов шлюзов
        /// </summary>
        public ResultOperation SetGates(GateWayDataSet changes)
        {
            return Save(changes, changes.MODES_GateWay);
        }

        /// <summary>
        /// Сертификаты
        /// </summary>
        public GateWayDataSet GetCertificates()
        {
            GateWayDataSet result = new GateWayDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, name, serial, description FROM MODES_Certificates ORDER BY id"), result, "MODES_Certificates");
            return result;
        }

        /// <summary>
        /// Записывает изменения сертификатов
        /// </summary>
        public ResultOperation SaveCertificates(GateWayDataSet changes)
        {
            return Save(changes, changes.MODES_Certificates);
        }

        /// <summary>
        /// Станции, закреплённые за шлюзами
        /// </summary>
        public GateWayDataSet GetGateInfrMemberActual()
        {
            GateWayDataSet result = new GateWayDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT name, gate FROM MODES_GateInfrMember ORDER BY name"), result, "MODES_GateInfrMember");
            return result;
        }

        /// <summary>
        /// Записывает изменения станций шлюзов
        /// </summary>
        public void SaveGateInfrMemberActual(GateWayDataSet changes)
        {
            DataSetChanges.Save(_db, changes, true, changes.MODES_GateInfrMember);
        }

        /// <summary>
        /// Ведущая станция подключения: объекты подключений (GetSubObjects) читаются из оборудования и станций шлюзов
        /// при каждом запросе, хранимых сведений о ней нет - пересчитывать нечего
        /// </summary>
        public void UpdateParentStaion()
        {
        }

        /// <summary>
        /// Следующие id таблиц НСИ (новые строки задачи НСИ получают их в наборе)
        /// </summary>
        public IEnumerable<KeyValuePair<string, long>> GetTableCurrentSeed()
        {
            string[] tables = { "MODES_ConstVal", "MODES_Objects", "MODES_Modules", "MODES_MaketAbonents", "MODES_ObjectTypes", "MODES_ObjectTypes_Params",
                "MODES_ObjectTypesParams_Area", "MODES_ObjectTypesParams_Task", "MODES_Params", "MODES_PlanFactors", "MODES_Schedule" };
            // An empty table gives 1. Column i of the single row belongs to tables[i], so the list
            // and the SELECT stay in step. Only names from the fixed list are put into the SQL.
            DataRow seeds = _db.ExecuteDataSet(_db.GetSqlStringCommand("SELECT " + string.Join(", ",
                tables.Select(n => "(SELECT COALESCE(max(id), 0) + 1 FROM " + n + ")")))).Tables[0].Rows[0];
            // Convert.ToInt64 accepts whatever numeric type the server returns for max(id) + 1.
            return tables.Select((n, i) => new KeyValuePair<string, long>(n, Convert.ToInt64(seeds[i]))).ToList();
        }

        // адрес шлюза из настройки сервера не записывается вместо адреса из базы; шлюз без своего idGate - id адреса (и у его подключений)
        private ResultOperation Save(GateWayDataSet changes, params DataTable[] tables)
        {
            try
            {
                // With an override, clients read the override in place of the stored addresses. A
                // modified row that still carries it gets the stored value back, so the override
                // is never written to the database. Added rows are not checked.
                if (_gateUrl != null)
                {
                    DataTable stored = _db.ExecuteDataSet(_db.GetSqlStringCommand("SELECT id, gateURL, gateReverseURL FROM MODES_GateWay")).Tables[0];
                    foreach (GateWayDataSet.MODES_GateWayRow row in changes.MODES_GateWay.Where(n => n.RowState == DataRowState.Modified))
                    {
                        // Matched by the original id, so a row whose id was edited still finds its
                        // stored address.
                        DataRow db = stored.Rows.Cast<DataRow>().FirstOrDefault(n => (int)n[0] == (int)row["id", DataRowVersion.Original]);
                        if (db != null && row.gateURL == _gateUrl)
                        {
                            row["gateURL"] = db[1];
                        }
                        // A null reverse address is left alone; only one equal to the override is
                        // restored.
                        if (db != null && !row.IsgateReverseURLNull() && row.gateReverseURL == _gateUrl)
                        {
                            row["gateReverseURL"] = db[2];
                        }
                    }
                }
                DataSetChanges.Save(_db, changes, true, tables);
                // Negative idGate values are placeholders. Gates are fixed first so that
                // connections then copy the real idGate of the gate they point to. Both updates
                // cover every row with a negative idGate, not just the ones saved now.
                _db.ExecuteNonQuery(_db.GetSqlStringCommand("UPDATE MODES_GateWay SET idGate = id WHERE idGate < 0"));
                _db.ExecuteNonQuery(_db.GetSqlStringCommand("UPDATE MODES_GateWayConnect SET idGate = (SELECT G.idGate FROM MODES_GateWay G WHERE G.id = idGateURI) WHERE idGate < 0"));
                return new ResultOperation { Completed = true };
            }
            catch (Exception ex)
            {
                // Failures are returned, not thrown; callers must check Completed.
                return new ResultOperation { Completed = false, CompletedMessage = ex.Message };
            }
        }

        private DbCommand Command(string sql)
        {
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            // Added even when null, since the Gates text always refers to @url.
            _db.AddInParameter(cmd, "@url", DbType.String, _gateUrl);
            return cmd;
        }
    }
}
