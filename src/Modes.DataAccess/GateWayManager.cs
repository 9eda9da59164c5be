using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.DataAccess.DataSets;

namespace Modes.DataAccess
{
    /// <summary>
    /// Шлюзы СО в базе данных: адреса шлюзов (MODES_GateWay), подключения участников (MODES_GateWayConnect), сертификаты
    /// (MODES_Certificates) и сертификаты пользователей по задачам (MODES_GWObjectUserСertificate), абоненты макетов,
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
            _gateUrl = string.IsNullOrWhiteSpace(gateUrl) ? null : gateUrl;
        }

        /// <summary>
        /// Данные расписания: объекты подключений по задачам, для которых у подключений есть сертификаты, и квитированные версии
        /// </summary>
        public GateWayDataSet GetGateScheduleData()
        {
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT DISTINCT O.""inner"", C.idGate AS gate, U.task AS Task, C.id AS IdCP,
                    COALESCE(G.idArea, O.idArea, 0) AS idArea, O.name AS clientId, CASE WHEN T.infrangible THEN 1 ELSE 0 END AS idObjectType, O.higher
                FROM MODES_Objects O JOIN MODES_ObjectTypes T ON T.id = O.idObjectType
                JOIN MODES_GateWayConnect C ON C.clientId = O.name JOIN MODES_GateWay G ON G.id = C.idGateURI
                LEFT JOIN MODES_GWObjectUserCertificate U ON U.gateWayCP = C.id AND U.certificate IS NOT NULL
                WHERE O.dtLive1 <= @now AND (O.dtLive2 IS NULL OR O.dtLive2 > @now);
                SELECT DISTINCT ""inner"", idGate AS IdGate, dtTarget AS DtTarget, CASE gateTask WHEN 1 THEN 0 ELSE 1 END AS Type, xTask AS SubType
                FROM MODES_GateTaskVersion WHERE accLevel IS NOT NULL AND gateTask IN (1, 2) AND dtTarget > @now - interval '15 days'");
            _db.AddInParameter(cmd, "@now", DbType.DateTime, DateTime.UtcNow);
            GateWayDataSet result = new GateWayDataSet();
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
                SELECT id, name, serial, description, data FROM MODES_Certificates;
                SELECT gateWayCP AS GateWayCP, ""user"" AS User, task AS Task, certificate AS Certificate FROM MODES_GWObjectUserCertificate;
                SELECT idGate, date, name FROM MODES_MaketAbonents");
            GateWayDataSet result = new GateWayDataSet();
            _db.LoadDataSet(cmd, result, new[] { "MODES_GateWay", "MODES_GateWayConnect", "MODES_Certificates", "MODES_GWObjectUserСertificate", "MODES_MaketAbonents" });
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
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT
                (SELECT max(d) FROM (SELECT dtLive1 AS d FROM MODES_Objects UNION ALL SELECT dtLive2 FROM MODES_Objects) X WHERE d <= @date),
                (SELECT min(d) FROM (SELECT dtLive1 AS d FROM MODES_Objects UNION ALL SELECT dtLive2 FROM MODES_Objects) X WHERE d > @date)");
            _db.AddInParameter(cmd, "@date", DbType.DateTime, dt);
            DataRow row = _db.ExecuteDataSet(cmd).Tables[0].Rows[0];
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

        private DbCommand Command(string sql)
        {
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "@url", DbType.String, _gateUrl);
            return cmd;
        }
    }
}
