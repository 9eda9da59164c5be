/*
 * Reads and writes the settings tables through one Enterprise Library Database and keeps no other
 * state. Each read loads its rows into a named table of a new OptionsDataSet. Layer and schedule
 * writes turn the row states of the passed set into INSERT, UPDATE or DELETE commands and hand the
 * whole batch to Execute, which runs it in one transaction. Schedule versions and the last NSI and
 * news sync dates are single values written with an upsert, and dates read back are always marked
 * as UTC.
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
    /// Настройки в базе данных: слои задач, задачи, ограничения слоёв шлюзом, зоны пользователя,
    /// расписание запросов к шлюзу
    /// </summary>
    public class ManagerOptionsSql : ManagerOptions, IManagerOptions, IManagerSchedule
    {
        /// <summary>
        /// "offset" is quoted because it is a reserved word in SQL. GetLayersByArea appends its own
        /// WHERE to this text, so the constant must not gain a WHERE or ORDER BY clause.
        /// </summary>
        private const string Layers = @"SELECT id, idTask, name, localOffSet, ""offset"", idArea, idTreeKind, day, period FROM MODES_Layers";

        private readonly Database _db;

        public ManagerOptionsSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Слои, задачи и ограничения слоёв шлюзом
        /// </summary>
        public OptionsDataSet GetLayers()
        {
            OptionsDataSet result = new OptionsDataSet();
            // Each table is loaded by its own command into the same set, so the three result
            // tables never depend on the order of result sets in a batch.
            _db.LoadDataSet(_db.GetSqlStringCommand(Layers), result, "MODES_Layers");
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, name FROM MODES_Tasks"), result, "MODES_Tasks");
            _db.LoadDataSet(_db.GetSqlStringCommand(@"SELECT idLayer, type, ""offset"" FROM MODES_GateWayLayer"), result, "MODES_GateWayLayer");
            return result;
        }

        public OptionsDataSet GetLayersByArea(int idArea)
        {
            OptionsDataSet result = new OptionsDataSet();
            // The filter is added as a parameter, not concatenated, so idArea reaches the query
            // only as @idArea.
            DbCommand cmd = _db.GetSqlStringCommand(Layers + " WHERE idArea = @idArea");
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            _db.LoadDataSet(cmd, result, "MODES_Layers");
            return result;
        }

        /// <summary>
        /// Записывает изменения слоёв (смещение) и ограничений слоёв шлюзом (добавленные, изменённые, удалённые)
        /// </summary>
        public void SetInfoLayers(OptionsDataSet layers)
        {
            List<DbCommand> commands = new List<DbCommand>();
            // Only modified layers are written, and only their offset. Added or deleted layer rows
            // and changes to other columns are ignored here.
            foreach (OptionsDataSet.MODES_LayersRow row in layers.MODES_Layers.Where(n => n.RowState == DataRowState.Modified))
            {
                DbCommand cmd = _db.GetSqlStringCommand(@"UPDATE MODES_Layers SET ""offset"" = @offset WHERE id = @id");
                _db.AddInParameter(cmd, "@offset", DbType.Int32, row.offset);
                _db.AddInParameter(cmd, "@id", DbType.Int32, row.id);
                commands.Add(cmd);
            }
            // Enumerating the Rows collection of a snapshot also yields deleted rows, which a
            // filter on current values would skip. An added row has no Original version and a
            // deleted row has no readable Current version, hence the key choice below.
            foreach (OptionsDataSet.MODES_GateWayLayerRow row in layers.MODES_GateWayLayer.ToArray())
            {
                DbCommand cmd;
                DataRowVersion key = DataRowVersion.Original;
                if (row.RowState == DataRowState.Added)
                {
                    cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_GateWayLayer (idLayer, type, ""offset"") VALUES (@idLayer, @type, @offset)");
                    key = DataRowVersion.Current;
                }
                else if (row.RowState == DataRowState.Modified)
                {
                    cmd = _db.GetSqlStringCommand(@"UPDATE MODES_GateWayLayer SET ""offset"" = @offset WHERE idLayer = @idLayer AND type = @type");
                }
                else if (row.RowState == DataRowState.Deleted)
                {
                    cmd = _db.GetSqlStringCommand("DELETE FROM MODES_GateWayLayer WHERE idLayer = @idLayer AND type = @type");
                }
                else
                {
                    continue;
                }
                // Reading offset from a deleted row throws, and a DELETE needs only the key.
                if (row.RowState != DataRowState.Deleted)
                {
                    _db.AddInParameter(cmd, "@offset", DbType.Int32, row.offset);
                }
                // Example: a modified row whose stored key is (5, 2) gets @idLayer 5 and @type 2
                // from its Original version. An UPDATE therefore finds the stored row even if the
                // key was edited, but it does not write the new key.
                _db.AddInParameter(cmd, "@idLayer", DbType.Int32, row["idLayer", key]);
                _db.AddInParameter(cmd, "@type", DbType.Int32, row["type", key]);
                commands.Add(cmd);
            }
            // Layer updates and gateway layer changes succeed or fail together.
            Execute(commands);
        }

        /// <summary>
        /// Зоны станций, закреплённых за пользователем (aspnet_UsersInMap)
        /// </summary>
        public int[] GetUsedZone(string login)
        {
            // Areas come from the stations mapped to the login. Stations without an area are
            // dropped, and DISTINCT leaves each area once.
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT DISTINCT O.idArea FROM aspnet_UsersInMap M
                JOIN MODES_Objects O ON O.""inner"" = M.idInnerStation WHERE M.userLogin = @login AND O.idArea IS NOT NULL ORDER BY O.idArea");
            _db.AddInParameter(cmd, "@login", DbType.String, login);
            // Convert.ToInt32 accepts whatever integer type the provider returns for idArea.
            return _db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>().Select(n => Convert.ToInt32(n[0])).ToArray();
        }

        /// <summary>
        /// Соответствие видов ремонта ПК Заявки видам ремонта Системы по подсистеме и типу объекта
        /// </summary>
        public OptionsDataSet GetZVKRepairTypeMapping()
        {
            OptionsDataSet result = new OptionsDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT idObjectType, modelType, zvkIdent, modesIdent FROM MODES_zvkRepairTypeMapping"),
                result, "MODES_zvkRepairTypeMapping");
            return result;
        }

        /// <summary>
        /// Системные параметры (имя - значение)
        /// </summary>
        public OptionsDataSet GetSysOptions()
        {
            OptionsDataSet result = new OptionsDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT name, value FROM MODES_Options"), result, "MODES_Options");
            return result;
        }

        /// <summary>
        /// Расписание запросов к шлюзу по порядку id
        /// </summary>
        public override OptionsDataSet GetSchedule()
        {
            OptionsDataSet result = new OptionsDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand(@"SELECT id, type, dayQuery, timeQuery, dtTargetOffset, uidQuery, description, idArea
                FROM MODES_Schedule ORDER BY id"), result, "MODES_Schedule");
            return result;
        }

        /// <summary>
        /// Записывает изменения расписания (добавленные, изменённые и удалённые строки) одной транзакцией
        /// </summary>
        public override void SetSchedule(OptionsDataSet schedule)
        {
            List<DbCommand> commands = new List<DbCommand>();
            // Working on a snapshot lets deleted rows be reached and their Original id read.
            foreach (OptionsDataSet.MODES_ScheduleRow row in schedule.MODES_Schedule.ToArray())
            {
                DbCommand cmd;
                if (row.RowState == DataRowState.Added)
                {
                    // The id is written by the caller, not generated by the database, so a new row
                    // must already carry a unique id.
                    cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_Schedule (type, dayQuery, timeQuery, dtTargetOffset, uidQuery, description, idArea, id)
                        VALUES (@type, @dayQuery, @timeQuery, @dtTargetOffset, @uidQuery, @description, @idArea, @id)");
                }
                else if (row.RowState == DataRowState.Modified)
                {
                    cmd = _db.GetSqlStringCommand(@"UPDATE MODES_Schedule SET type = @type, dayQuery = @dayQuery, timeQuery = @timeQuery,
                        dtTargetOffset = @dtTargetOffset, uidQuery = @uidQuery, description = @description, idArea = @idArea WHERE id = @id");
                }
                else if (row.RowState == DataRowState.Deleted)
                {
                    // A delete needs only the stored id, which is read from the Original version
                    // because a deleted row has no readable Current version.
                    cmd = _db.GetSqlStringCommand("DELETE FROM MODES_Schedule WHERE id = @id");
                    _db.AddInParameter(cmd, "@id", DbType.Int32, row["id", DataRowVersion.Original]);
                    commands.Add(cmd);
                    continue;
                }
                else
                {
                    // Unchanged rows produce no command.
                    continue;
                }
                _db.AddInParameter(cmd, "@type", DbType.Int32, row.type);
                _db.AddInParameter(cmd, "@dayQuery", DbType.Int32, row.dayQuery);
                _db.AddInParameter(cmd, "@timeQuery", DbType.Int32, row.timeQuery);
                _db.AddInParameter(cmd, "@dtTargetOffset", DbType.Int32, row.dtTargetOffset);
                _db.AddInParameter(cmd, "@uidQuery", DbType.String, row.uidQuery);
                _db.AddInParameter(cmd, "@description", DbType.String, row.description);
                _db.AddInParameter(cmd, "@idArea", DbType.Int32, row.idArea);
                // Added rows have only a Current version. Modified rows are matched by their
                // stored id, so a changed id is not written.
                _db.AddInParameter(cmd, "@id", DbType.Int32, row["id", row.RowState == DataRowState.Added ? DataRowVersion.Current : DataRowVersion.Original]);
                commands.Add(cmd);
            }
            Execute(commands);
        }

        /// <summary>
        /// Версия расписания зоны (DateTime.MinValue, если версия не записана)
        /// </summary>
        public override DateTime GetScheduleVersion(int idArea)
        {
            DbCommand cmd = _db.GetSqlStringCommand("SELECT version FROM MODES_ScheduleVersion WHERE idArea = @idArea");
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            object version = _db.ExecuteScalar(cmd);
            // MinValue covers both a missing row (null from ExecuteScalar) and a NULL column.
            return version == null || version == DBNull.Value ? DateTime.MinValue : DateTime.SpecifyKind((DateTime)version, DateTimeKind.Utc);
        }

        /// <summary>
        /// Абоненты макетов шлюзов
        /// </summary>
        public override OptionsDataSet GetAbonents()
        {
            OptionsDataSet result = new OptionsDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, idGate, date, name FROM MODES_MaketAbonents ORDER BY id"), result, "MODES_MaketAbonents");
            return result;
        }

        /// <summary>
        /// Записывает изменения абонентов макетов одной транзакцией
        /// </summary>
        public override void SetAbonents(OptionsDataSet abonents)
        {
            DataSetChanges.Save(_db, abonents, true, abonents.MODES_MaketAbonents);
        }

        /// <summary>
        /// Записывает версию НСИ зоны idArea; версии в базе есть только у расписания (NSIType.Schedule)
        /// </summary>
        public override void SetVersion(NSIType type, int idArea, DateTime version)
        {
            // Any other NSI type throws instead of being silently dropped.
            if (type != NSIType.Schedule)
            {
                throw new NotSupportedException("Версия НСИ " + type + " не хранится");
            }
            // The upsert keeps at most one version per area and replaces the previous one.
            DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_ScheduleVersion (idArea, version) VALUES (@idArea, @version)
                ON CONFLICT (idArea) DO UPDATE SET version = EXCLUDED.version");
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, idArea);
            _db.AddInParameter(cmd, "@version", DbType.DateTime, version);
            _db.ExecuteNonQuery(cmd);
        }

        /// <summary>
        /// Дата последнего обновления НСИ (1900-02-02, если НСИ не обновлялась)
        /// </summary>
        public override DateTime GetLastNSISyncDate()
        {
            return GetDateOption("LastNSISyncDate");
        }

        public override void SetLastNSISyncDate(DateTime date)
        {
            SetDateOption("LastNSISyncDate", date);
        }

        /// <summary>
        /// Дата последнего получения новостей (1900-02-02, если новости не получались)
        /// </summary>
        public override DateTime GetLastNewsSyncDate()
        {
            return GetDateOption("LastNewsSyncDate");
        }

        public override void SetLastNewsSyncDate(DateTime date)
        {
            SetDateOption("LastNewsSyncDate", date);
        }

        // дата - системным временем в MODES_Options (name, value), в формате "o" без зоны
        private DateTime GetDateOption(string name)
        {
            DbCommand cmd = _db.GetSqlStringCommand("SELECT value FROM MODES_Options WHERE name = @name");
            _db.AddInParameter(cmd, "@name", DbType.String, name);
            object value = _db.ExecuteScalar(cmd);
            // The stored text is parsed with the invariant culture and treated as UTC whatever its
            // content. A missing option yields the fixed default instead of an error.
            return value == null || value == DBNull.Value ? new DateTime(1900, 2, 2, 0, 0, 0, DateTimeKind.Utc)
                : DateTime.SpecifyKind(DateTime.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }

        private void SetDateOption(string name, DateTime date)
        {
            DbCommand cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_Options (name, value) VALUES (@name, @value)
                ON CONFLICT (name) DO UPDATE SET value = EXCLUDED.value");
            _db.AddInParameter(cmd, "@name", DbType.String, name);
            // The "s" pattern writes year through seconds with no zone suffix, so fractions of a
            // second are lost. A value read back is equal only to the seconds and comes back as
            // UTC.
            _db.AddInParameter(cmd, "@value", DbType.String, DateTime.SpecifyKind(date, DateTimeKind.Unspecified).ToString("s"));
            _db.ExecuteNonQuery(cmd);
        }

        private void Execute(List<DbCommand> commands)
        {
            // An empty batch opens no connection.
            if (commands.Count == 0)
            {
                return;
            }
            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                // If any command throws, the transaction is disposed without Commit and rolled
                // back, so earlier commands of the batch are undone as well.
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    foreach (DbCommand cmd in commands)
                    {
                        // The overload that takes the transaction runs the command on the
                        // transaction's connection, so every command shares the opened connection.
                        _db.ExecuteNonQuery(cmd, transaction);
                    }
                    transaction.Commit();
                }
            }
        }
    }
}
