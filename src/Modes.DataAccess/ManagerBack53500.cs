/*
 * Stores and reads rows of MODES_GateTaskVersion, where a received gate version and a sent receipt
 * are each a separate row. SetAcc inserts rows one statement at a time. The three readers append a
 * condition to the shared Select text and pass it to Read, which adds the ordering, binds only the
 * parameters it is given and maps each row to a GateTaskVersion. A receipt counts as pending while
 * its row has a null accLevel and no row with the same key has a non-null one.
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
    /// Версии данных шлюза и квитанции (MODES_GateTaskVersion): каждая полученная версия и каждая отправленная квитанция -
    /// строка; accLevel null - квитанция ещё не отправлена (пока нет строки квитанции с тем же ключом)
    /// </summary>
    public class ManagerBack53500
    {
        /// <summary>
        /// The column order here fixes the ordinals Read uses (0 = gateTask … 7 = accLevel), and
        /// callers append their conditions after the trailing WHERE.
        /// </summary>
        private const string Select = @"SELECT gateTask, xTask, clientId, dtTarget, version, idGate, ""inner"", accLevel FROM MODES_GateTaskVersion V WHERE ";

        private readonly Database _db;

        public ManagerBack53500(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Версии обратного хода на сутки dt
        /// </summary>
        public List<GateTaskVersion> GetBack53500Versions(DateTime dt)
        {
            // Only @dt is bound, because the condition has no client filter and clientId goes to
            // Read as null.
            return Read(_db, Select + "gateTask = 2 AND dtTarget = @dt", dt, null);
        }

        /// <summary>
        /// Версии обратного хода участника clientId на сутки dt
        /// </summary>
        public GateTaskVersion[] GetCurrentBackVersionByDay(DateTime dt, string clientId, string userLogin)
        {
            return Read(_db, Select + "gateTask = 2 AND dtTarget = @dt AND clientId = @clientId", dt, clientId).ToArray();
        }

        /// <summary>
        /// Записывает версии и квитанции
        /// </summary>
        public void SetAcc(GateTaskVersion[] versions)
        {
            // Each element is a separate INSERT with no transaction, so an exception leaves the
            // rows before it already written. An empty array writes nothing.
            foreach (GateTaskVersion v in versions)
            {
                DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_GateTaskVersion (gateTask, xTask, clientId, dtTarget, version, idGate, ""inner"", accLevel)
                    VALUES (@gateTask, @xTask, @clientId, @dtTarget, @version, @idGate, @inner, @accLevel)");
                _db.AddInParameter(cmd, "@gateTask", DbType.Int32, (int)v.GateTask);
                _db.AddInParameter(cmd, "@xTask", DbType.Int32, v.xTask);
                _db.AddInParameter(cmd, "@clientId", DbType.String, v.clientId);
                _db.AddInParameter(cmd, "@dtTarget", DbType.DateTime, v.DtTarget);
                _db.AddInParameter(cmd, "@version", DbType.DateTime, v.Version);
                _db.AddInParameter(cmd, "@idGate", DbType.Int32, v.idGate);
                _db.AddInParameter(cmd, "@inner", DbType.Int32, v.inner);
                // A null AccLevel is sent as DBNull.Value so that it is stored as SQL NULL, which
                // is the state the receipt queries test for.
                _db.AddInParameter(cmd, "@accLevel", DbType.Int32, (object)v.AccLevel ?? DBNull.Value);
                _db.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Неотправленные квитанции участников clientIds ("c1;c2;")
        /// </summary>
        public List<GateTaskVersion> GetTargetAcc(string clientIds)
        {
            // A row is returned when its own accLevel is null and no row with the same gateTask,
            // xTask, clientId, dtTarget, idGate and inner has a non-null accLevel. Version is not
            // part of that key, so one receipt row covers every version of the key.
            // string_to_array splits the ';'-separated text bound as @clientId.
            return Read(_db, Select + @"accLevel IS NULL AND clientId = ANY(string_to_array(@clientId, ';'))
                AND NOT EXISTS (SELECT 1 FROM MODES_GateTaskVersion A WHERE A.accLevel IS NOT NULL AND A.gateTask = V.gateTask AND A.xTask = V.xTask
                AND A.clientId = V.clientId AND A.dtTarget = V.dtTarget AND A.idGate = V.idGate AND A.""inner"" = V.""inner"")", null, clientIds);
        }

        internal static List<GateTaskVersion> Read(Database db, string sql, DateTime? dt, string clientId)
        {
            // Rows come back in id order. Parameters are added only when given, since the SQL text
            // holds only the placeholders its caller wrote.
            DbCommand cmd = db.GetSqlStringCommand(sql + " ORDER BY id");
            if (dt != null)
                db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
            if (clientId != null)
                db.AddInParameter(cmd, "@clientId", DbType.String, clientId);
            List<GateTaskVersion> result = new List<GateTaskVersion>();
            using (IDataReader reader = db.ExecuteReader(cmd))
            {
                while (reader.Read())
                {
                    result.Add(new GateTaskVersion((GateTasks)reader.GetInt32(0))
                    {
                        xTask = reader.GetInt32(1),
                        clientId = reader.GetString(2),
                        DtTarget = DateTime.SpecifyKind(reader.GetDateTime(3), DateTimeKind.Utc),
                        Version = reader.GetDateTime(4),
                        idGate = reader.GetInt32(5),
                        inner = reader.GetInt32(6),
                        AccLevel = reader.IsDBNull(7) ? (int?)null : reader.GetInt32(7)
                    });
                }
            }
            return result;
        }
    }
}
