/*
 * Reads and writes process descriptions (heads, their stations, stages, stage functions and stage
 * users) and process instances through a typed BusinessProcessesDataSet, using each row's RowState
 * to pick DELETE, INSERT or UPDATE. Both save methods run inside Save<T>, which commits the
 * transaction or rolls it back and rethrows. SaveRows and the *Command builders share one pattern:
 * Command picks the statement and the @id parameter, and the builder adds the remaining values. In
 * SaveBusinessProcessesAll, temporary ids of new heads and stages are mapped to database ids so
 * child rows can point at them. The dataset is accepted only after a successful commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.Common;
using Modes.DataAccess.DataSets;

namespace Modes.DataAccess
{
    /// <summary>
    /// Бизнес-процессы в базе данных: описания процессов (MODES_ProcessHead, MODES_ProcessStation, MODES_ProcessStage,
    /// MODES_ProcessStageFunction, MODES_ProcessStageUser) и их экземпляры по станциям и суткам (MODES_Process)
    /// </summary>
    public class BusinessProcessesManagerSql
    {
        /// <summary>
        /// Сохранённое изменение экземпляра процесса: станция, сутки, добавлен или удалён
        /// </summary>
        public class UpdDescriber
        {
            /// <summary>
            /// Station code and day of the instance, copied from innerStation and dt.
            /// </summary>
            public int inner;
            public DateTime dt;
            public State State;
        }

        /// <summary>
        /// Shared by the SELECT and the INSERT column list, so the VALUES list in SaveProcess must
        /// keep exactly this order.
        /// </summary>
        private const string ProcessColumns = "idPH, idPS, idPSPreview, mrid, login, description, innerStation, dt, SendTask, MaketSending, DtSent, dtChange";

        private readonly Database _db;

        public BusinessProcessesManagerSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Все описания процессов и экземпляры процессов на сутки с fromUtc
        /// </summary>
        public BusinessProcessesDataSet GetBusinessProcessesData(DateTime fromUtc)
        {
            BusinessProcessesDataSet result = new BusinessProcessesDataSet();
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, idTask, description, shortName, enabled FROM MODES_ProcessHead"), result, "ProcessHead");
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, innerStation, idPH, idArea, stationDescriber FROM MODES_ProcessStation"), result, "ProcessStation");
            _db.LoadDataSet(_db.GetSqlStringCommand(@"SELECT id, idPH, description, shortName, timeLimit, ""order"" FROM MODES_ProcessStage"), result, "ProcessStage");
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT idPS, function FROM MODES_ProcessStageFunction"), result, "ProcessStageFunction");
            _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, login, idPS FROM MODES_ProcessStageUser"), result, "ProcessStageUser");
            // Only instances dated fromUtc or later are loaded, ordered by id.
            DbCommand cmd = _db.GetSqlStringCommand("SELECT id, " + ProcessColumns + " FROM MODES_Process WHERE dt >= @dt ORDER BY id");
            _db.AddInParameter(cmd, "@dt", DbType.DateTime, fromUtc);
            _db.LoadDataSet(cmd, result, "Process");
            return result;
        }

        /// <summary>
        /// Сохраняет экземпляры процессов (и изменённые описания процессов - их включение).
        /// changes - по коду экземпляра: добавленные (код из базы) и удалённые (строка отсоединена от набора)
        /// </summary>
        public ResultOperation SaveBusinessProcessesDataProcess(BusinessProcessesDataSet ds, ref Dictionary<int, UpdDescriber> changes)
        {
            if (changes == null) changes = new Dictionary<int, UpdDescriber>();
            // The rows are taken before saving because AcceptChanges alters their states later.
            // Deleted rows are included and remain readable through their Original version.
            DataRow[] rows = ds.Process.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted);
            // Only modified heads are saved here, which covers changes such as enabled; new or
            // deleted heads are not handled by this method.
            DataRow[] heads = ds.ProcessHead.Select(null, null, DataViewRowState.ModifiedCurrent);
            Dictionary<DataRow, int> ids;
            try
            {
                // Instances and heads share one transaction; the returned map gives the database
                // id of each added instance row.
                ids = Save(tr =>
                {
                    Dictionary<DataRow, int> added = SaveProcess(rows, tr);
                    SaveRows(heads, tr, null, HeadCommand);
                    return added;
                });
            }
            catch (Exception ex)
            {
                return new ResultOperation { Completed = false, CompletedMessage = ex.Message };
            }

            // This loop runs only after commit, so a failure leaves row states and changes
            // untouched and the save can be repeated.
            foreach (BusinessProcessesDataSet.ProcessRow row in rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    // A deleted row has no current version, so its values are read from Original.
                    // Indexer assignment replaces an earlier entry with the same id.
                    changes[(int)row["id", DataRowVersion.Original]] = new UpdDescriber
                    {
                        inner = (int)row["innerStation", DataRowVersion.Original],
                        dt = (DateTime)row["dt", DataRowVersion.Original],
                        State = State.Delete
                    };
                }
                else if (row.RowState == DataRowState.Added)
                {
                    // The database id replaces the temporary id before the change is recorded
                    // under it.
                    row.id = ids[row];
                    changes[row.id] = new UpdDescriber { inner = row.innerStation, dt = row.dt, State = State.Add };
                }
                // On a deleted row, AcceptChanges detaches it from the table; on other rows it
                // makes them Unchanged. Modified rows add nothing to changes.
                row.AcceptChanges();
            }
            foreach (DataRow head in heads)
                head.AcceptChanges();
            return new ResultOperation { Completed = true };
        }

        /// <summary>
        /// Сохраняет все изменения набора: описания процессов с их станциями, этапами, функциями и участниками
        /// (новым строкам - коды из базы) и экземпляры процессов. Возвращает null или текст ошибки
        /// </summary>
        public string SaveBusinessProcessesAll(BusinessProcessesDataSet ds)
        {
            // These map the temporary id of each added head or stage to its database id; they are
            // filled by SaveRows and read by Map.
            Dictionary<int, int> headIds = new Dictionary<int, int>();
            Dictionary<int, int> stageIds = new Dictionary<int, int>();
            try
            {
                Save(tr =>
                {
                    // Process instances go first, before any description is touched.
                    SaveProcess(ds.Process.Select(null, null, DataViewRowState.Added | DataViewRowState.ModifiedCurrent | DataViewRowState.Deleted), tr);
                    // Deletions run children first (users, functions, stations, stages, heads), so
                    // no row is removed while rows that reference its id are still present.
                    DataViewRowState deleted = DataViewRowState.Deleted;
                    SaveRows(ds.ProcessStageUser.Select(null, null, deleted), tr, null, UserCommand);
                    SaveRows(ds.ProcessStageFunction.Select(null, null, deleted), tr, null, FunctionCommand);
                    SaveRows(ds.ProcessStation.Select(null, null, deleted), tr, null, StationCommand);
                    SaveRows(ds.ProcessStage.Select(null, null, deleted), tr, null, StageCommand);
                    SaveRows(ds.ProcessHead.Select(null, null, deleted), tr, null, HeadCommand);

                    // Inserts and updates run parents first, so each child can be given its
                    // parent's database id before it is written.
                    DataViewRowState changed = DataViewRowState.Added | DataViewRowState.ModifiedCurrent;
                    SaveRows(ds.ProcessHead.Select(null, null, changed), tr, headIds, HeadCommand);
                    // Example: if headIds holds -1 → 42, an added stage with idPH -1 is saved with
                    // 42, while idPH 7, absent from the map, stays 7.
                    foreach (BusinessProcessesDataSet.ProcessStageRow row in ds.ProcessStage.Select(null, null, DataViewRowState.Added))
                        row.idPH = Map(headIds, row.idPH);
                    SaveRows(ds.ProcessStage.Select(null, null, changed), tr, stageIds, StageCommand);
                    foreach (BusinessProcessesDataSet.ProcessStationRow row in ds.ProcessStation.Select(null, null, DataViewRowState.Added))
                        row.idPH = Map(headIds, row.idPH);
                    // A fresh dictionary makes SaveRows write database ids back into new station
                    // rows; no child refers to stations, so the map itself is discarded.
                    SaveRows(ds.ProcessStation.Select(null, null, changed), tr, new Dictionary<int, int>(), StationCommand);
                    foreach (BusinessProcessesDataSet.ProcessStageFunctionRow row in ds.ProcessStageFunction.Select(null, null, DataViewRowState.Added))
                        row.idPS = Map(stageIds, row.idPS);
                    // null makes every function row run through ExecuteNonQuery; these rows have
                    // no id, and their INSERT returns nothing.
                    SaveRows(ds.ProcessStageFunction.Select(null, null, changed), tr, null, FunctionCommand);
                    foreach (BusinessProcessesDataSet.ProcessStageUserRow row in ds.ProcessStageUser.Select(null, null, DataViewRowState.Added))
                        row.idPS = Map(stageIds, row.idPS);
                    SaveRows(ds.ProcessStageUser.Select(null, null, changed), tr, new Dictionary<int, int>(), UserCommand);
                    // Save<T> requires a result; this one is ignored.
                    return 0;
                });
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            // Reached only after commit: deleted rows are removed and the rest become Unchanged,
            // with the new ids already written into the rows by SaveRows.
            ds.AcceptChanges();
            return null;
        }

        /// <summary>
        /// Returns the database id for a temporary id, or the id unchanged when it belongs to an
        /// already stored row.
        /// </summary>
        private static int Map(Dictionary<int, int> ids, int id)
        {
            int newId;
            return ids.TryGetValue(id, out newId) ? newId : id;
        }

        /// <summary>
        /// Opens a connection for one transaction, runs save inside it and commits. Any exception
        /// rolls the transaction back and is rethrown for the caller to turn into a message.
        /// </summary>
        private T Save<T>(Func<DbTransaction, T> save)
        {
            using (DbConnection connection = _db.CreateConnection())
            {
                connection.Open();
                DbTransaction transaction = connection.BeginTransaction();
                try
                {
                    T result = save(transaction);
                    transaction.Commit();
                    return result;
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Записывает строки экземпляров процессов; возвращает коды из базы добавленных строк
        /// </summary>
        private Dictionary<DataRow, int> SaveProcess(DataRow[] rows, DbTransaction tr)
        {
            // Keyed by the row object; callers write these ids into the rows only after commit.
            Dictionary<DataRow, int> added = new Dictionary<DataRow, int>();
            foreach (DataRow row in rows)
            {
                if (row.RowState == DataRowState.Deleted)
                {
                    DbCommand delete = _db.GetSqlStringCommand("DELETE FROM MODES_Process WHERE id = @id");
                    // Deleted rows are identified by their original id, because the current
                    // version cannot be read.
                    _db.AddInParameter(delete, "@id", DbType.Int32, row["id", DataRowVersion.Original]);
                    _db.ExecuteNonQuery(delete, tr);
                    continue;
                }
                DbCommand cmd = _db.GetSqlStringCommand(row.RowState == DataRowState.Added
                    ? "INSERT INTO MODES_Process (" + ProcessColumns + @") VALUES (@idPH, @idPS, @idPSPreview, @mrid, @login, @description,
                        @innerStation, @dt, @SendTask, @MaketSending, @DtSent, @dtChange) RETURNING id"
                    : @"UPDATE MODES_Process SET idPH = @idPH, idPS = @idPS, idPSPreview = @idPSPreview, mrid = @mrid, login = @login,
                        description = @description, innerStation = @innerStation, dt = @dt, SendTask = @SendTask, MaketSending = @MaketSending,
                        DtSent = @DtSent, dtChange = @dtChange WHERE id = @id");
                _db.AddInParameter(cmd, "@idPH", DbType.Int32, row["idPH"]);
                _db.AddInParameter(cmd, "@idPS", DbType.Int32, row["idPS"]);
                _db.AddInParameter(cmd, "@idPSPreview", DbType.Int32, row["idPSPreview"]);
                _db.AddInParameter(cmd, "@mrid", DbType.Guid, row["mrid"]);
                _db.AddInParameter(cmd, "@login", DbType.String, row["login"]);
                _db.AddInParameter(cmd, "@description", DbType.String, row["description"]);
                _db.AddInParameter(cmd, "@innerStation", DbType.Int32, row["innerStation"]);
                _db.AddInParameter(cmd, "@dt", DbType.DateTime, row["dt"]);
                _db.AddInParameter(cmd, "@SendTask", DbType.Int32, row["SendTask"]);
                _db.AddInParameter(cmd, "@MaketSending", DbType.Int32, row["MaketSending"]);
                _db.AddInParameter(cmd, "@DtSent", DbType.DateTime, row["DtSent"]);
                _db.AddInParameter(cmd, "@dtChange", DbType.DateTime, row["dtChange"]);
                // Added rows use the scalar returned by RETURNING id. Updated rows need @id too,
                // which is added only here, after the shared parameters.
                if (row.RowState == DataRowState.Added)
                {
                    added.Add(row, Convert.ToInt32(_db.ExecuteScalar(cmd, tr)));
                }
                else
                {
                    _db.AddInParameter(cmd, "@id", DbType.Int32, row["id"]);
                    _db.ExecuteNonQuery(cmd, tr);
                }
            }
            return added;
        }

        /// <summary>
        /// Записывает строки описания процессов командой, которую command строит по строке; код из базы
        /// добавленной строки (команда с RETURNING id) - в ids по её временному коду и в саму строку
        /// </summary>
        private void SaveRows(DataRow[] rows, DbTransaction tr, Dictionary<int, int> ids, Func<DataRow, DbCommand> command)
        {
            foreach (DataRow row in rows)
            {
                DbCommand cmd = command(row);
                // Only when a map is given and the row is new is the returned id read; any other
                // row, including an added one with ids null, runs without reading a result.
                if (ids != null && row.RowState == DataRowState.Added)
                {
                    int id = Convert.ToInt32(_db.ExecuteScalar(cmd, tr));
                    // The temporary id is read from the row before it is overwritten. A repeated
                    // temporary id makes Add throw, which rolls back the whole transaction.
                    ids.Add((int)row["id"], id);
                    row["id"] = id;
                }
                else
                    _db.ExecuteNonQuery(cmd, tr);
            }
        }

        private DbCommand HeadCommand(DataRow row)
        {
            DbCommand cmd = Command(row, "DELETE FROM MODES_ProcessHead WHERE id = @id",
                "INSERT INTO MODES_ProcessHead (idTask, description, shortName, enabled) VALUES (@idTask, @description, @shortName, @enabled) RETURNING id",
                "UPDATE MODES_ProcessHead SET idTask = @idTask, description = @description, shortName = @shortName, enabled = @enabled WHERE id = @id");
            // A delete needs only @id, which Command has already added; reading current values
            // from a deleted row would throw.
            if (row.RowState == DataRowState.Deleted) return cmd;
            _db.AddInParameter(cmd, "@idTask", DbType.Int32, row["idTask"]);
            _db.AddInParameter(cmd, "@description", DbType.String, row["description"]);
            _db.AddInParameter(cmd, "@shortName", DbType.String, row["shortName"]);
            _db.AddInParameter(cmd, "@enabled", DbType.Boolean, row["enabled"]);
            return cmd;
        }

        private DbCommand StageCommand(DataRow row)
        {
            DbCommand cmd = Command(row, "DELETE FROM MODES_ProcessStage WHERE id = @id",
                @"INSERT INTO MODES_ProcessStage (idPH, description, shortName, timeLimit, ""order"") VALUES (@idPH, @description, @shortName, @timeLimit, @order) RETURNING id",
                @"UPDATE MODES_ProcessStage SET description = @description, shortName = @shortName, timeLimit = @timeLimit, ""order"" = @order WHERE id = @id");
            if (row.RowState == DataRowState.Deleted) return cmd;
            _db.AddInParameter(cmd, "@idPH", DbType.Int32, row["idPH"]);
            _db.AddInParameter(cmd, "@description", DbType.String, row["description"]);
            _db.AddInParameter(cmd, "@shortName", DbType.String, row["shortName"]);
            _db.AddInParameter(cmd, "@timeLimit", DbType.Int32, row["timeLimit"]);
            _db.AddInParameter(cmd, "@order", DbType.Int32, row["order"]);
            return cmd;
        }

        private DbCommand StationCommand(DataRow row)
        {
            DbCommand cmd = Command(row, "DELETE FROM MODES_ProcessStation WHERE id = @id",
                "INSERT INTO MODES_ProcessStation (innerStation, idPH, idArea, stationDescriber) VALUES (@innerStation, @idPH, @idArea, @stationDescriber) RETURNING id", null);
            if (row.RowState == DataRowState.Deleted) return cmd;
            _db.AddInParameter(cmd, "@innerStation", DbType.Int32, row["innerStation"]);
            _db.AddInParameter(cmd, "@idPH", DbType.Int32, row["idPH"]);
            _db.AddInParameter(cmd, "@idArea", DbType.Int32, row["idArea"]);
            _db.AddInParameter(cmd, "@stationDescriber", DbType.String, row["stationDescriber"]);
            return cmd;
        }

        private DbCommand FunctionCommand(DataRow row)
        {
            // Stage functions have no id column, so each row is identified by its (idPS, function)
            // pair, not through Command.
            DbCommand cmd = _db.GetSqlStringCommand(row.RowState == DataRowState.Deleted
                ? "DELETE FROM MODES_ProcessStageFunction WHERE idPS = @idPS AND function = @function"
                : "INSERT INTO MODES_ProcessStageFunction (idPS, function) VALUES (@idPS, @function)");
            // Deleted rows expose only their Original values, so the pair is read from that
            // version.
            DataRowVersion version = row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current;
            _db.AddInParameter(cmd, "@idPS", DbType.Int32, row["idPS", version]);
            _db.AddInParameter(cmd, "@function", DbType.Int32, row["function", version]);
            return cmd;
        }

        private DbCommand UserCommand(DataRow row)
        {
            DbCommand cmd = Command(row, "DELETE FROM MODES_ProcessStageUser WHERE id = @id",
                "INSERT INTO MODES_ProcessStageUser (login, idPS) VALUES (@login, @idPS) RETURNING id", null);
            if (row.RowState == DataRowState.Deleted) return cmd;
            _db.AddInParameter(cmd, "@login", DbType.String, row["login"]);
            _db.AddInParameter(cmd, "@idPS", DbType.Int32, row["idPS"]);
            return cmd;
        }

        /// <summary>
        /// Команда удаления (по исходному коду), добавления или изменения (по коду) строки по её состоянию
        /// </summary>
        private DbCommand Command(DataRow row, string delete, string insert, string update)
        {
            if (row.RowState == DataRowState.Deleted)
            {
                DbCommand cmd = _db.GetSqlStringCommand(delete);
                _db.AddInParameter(cmd, "@id", DbType.Int32, row["id", DataRowVersion.Original]);
                return cmd;
            }
            if (row.RowState == DataRowState.Added) return _db.GetSqlStringCommand(insert);
            DbCommand upd = _db.GetSqlStringCommand(update);
            _db.AddInParameter(upd, "@id", DbType.Int32, row["id"]);
            return upd;
        }
    }
}
