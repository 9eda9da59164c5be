/*
 * Reads and writes MODES_VarVal values one day at a time. Every reader goes through Load, which
 * binds a half-open [date, next day) window built with TimeConverter and fills the MODES_VarVal
 * table of a new DataDataSet, optionally inside the caller's transaction. Update turns the row
 * states of such a set into INSERT, UPDATE or DELETE statements. SetUneditableParamsValuesToLayer
 * adds rows to a set in memory, and a later Update inserts them as Added rows.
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
    /// Значения условно-переменных характеристик в базе данных (MODES_VarVal) по суткам
    /// </summary>
    public class ManagerDataSql : IManagerData
    {
        private const string Select = @"SELECT idObject, idParam, idLayer, idSource, dt, value, manual, ""user"", comment FROM MODES_VarVal
            WHERE dt >= @dtFrom AND dt < @dtTo";

        private readonly Database _db;

        public ManagerDataSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Все значения суток, начинающихся в date (UTC)
        /// </summary>
        public DataDataSet GetActualDataForDay(DateTime date)
        {
            return Load(Select, date, null);
        }

        /// <summary>
        /// Значения суток date для объектов с внутренними кодами objInners
        /// </summary>
        public DataDataSet GetActualDataForObjects(IList<int> objInners, DateTime date, int sourceType, int idTask, DbTransaction transaction = null)
        {
            // The inner codes are compared with idObject and written into the SQL text as
            // integers. An empty list becomes IN (NULL), which matches no row, so an empty set is
            // returned.
            return Load(Select + " AND idObject IN (" + ManagerEquipmentSql.InnersList(objInners) + ")", date, transaction);
        }

        /// <summary>
        /// Значения объекта за dataWnd суток, начиная с date: по набору на сутки
        /// </summary>
        public DataDataSet[] GetActualDataForObjectDataWnd(int objInner, DateTime date, int dataWnd, int sourceType, int idTask)
        {
            // This runs one query per day. dataWnd = 0 gives an empty array, and a negative value
            // throws when the array is created.
            DataDataSet[] result = new DataDataSet[dataWnd];
            for (int i = 0; i < dataWnd; i++)
            {
                // Day i starts at date converted by SystemToLocalHqEx, advanced i days and
                // converted back. Load uses the same step for the end of a day, so result[i] lines
                // up with Load's window for that day.
                DateTime day = TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(date).AddDays(i));
                result[i] = GetActualDataForObjects(new[] { objInner }, day, sourceType, idTask);
            }
            return result;
        }

        /// <summary>
        /// Записывает изменения MODES_VarVal: добавленные, изменённые и удалённые строки
        /// </summary>
        public void Update(DataDataSet data, int idUser, bool isBackData, DbConnection connection = null, DbTransaction transaction = null)
        {
            // ToArray takes a snapshot that includes deleted rows. Row states are not reset here,
            // so calling Update twice with the same set repeats the statements.
            foreach (DataDataSet.MODES_VarValRow row in data.MODES_VarVal.ToArray())
            {
                DbCommand cmd;
                if (row.RowState == DataRowState.Added)
                {
                    cmd = _db.GetSqlStringCommand(@"INSERT INTO MODES_VarVal (idObject, idParam, idLayer, idSource, dt, value, manual, ""user"", comment)
                        VALUES (@idObject, @idParam, @idLayer, @idSource, @dt, @value, @manual, @user, @comment)");
                    AddValues(cmd, row, idUser);
                    // A new row has no original version, so its key comes from Current.
                    AddKey(cmd, row, DataRowVersion.Current);
                }
                else if (row.RowState == DataRowState.Modified)
                {
                    cmd = _db.GetSqlStringCommand(@"UPDATE MODES_VarVal SET value = @value, manual = @manual, ""user"" = @user, comment = @comment
                        WHERE idObject = @idObject AND idParam = @idParam AND idLayer = @idLayer AND idSource = @idSource AND dt = @dt");
                    AddValues(cmd, row, idUser);
                    // The stored row is found by the key it was loaded with. Only value, manual,
                    // user and comment are written, so a changed key column does not reach the
                    // table.
                    AddKey(cmd, row, DataRowVersion.Original);
                }
                else if (row.RowState == DataRowState.Deleted)
                {
                    cmd = _db.GetSqlStringCommand(@"DELETE FROM MODES_VarVal
                        WHERE idObject = @idObject AND idParam = @idParam AND idLayer = @idLayer AND idSource = @idSource AND dt = @dt");
                    // A deleted row exposes only its Original values; reading Current would throw.
                    AddKey(cmd, row, DataRowVersion.Original);
                }
                else
                {
                    // Unchanged and detached rows need no statement.
                    continue;
                }
                // With a transaction the statement joins it. Otherwise each statement runs and
                // commits on its own.
                if (transaction != null)
                {
                    _db.ExecuteNonQuery(cmd, transaction);
                }
                else
                {
                    _db.ExecuteNonQuery(cmd);
                }
            }
        }

        /// <summary>
        /// Добавляет в слой idLayer значения нередактируемых характеристик (dontEditInUI), которых в нём нет,
        /// из слоя с наибольшим локальным смещением, где они есть
        /// </summary>
        public void SetUneditableParamsValuesToLayer(DataDataSet data, DateTime dt, int idLayer)
        {
            // These are the dontEditInUI characteristics that are not const. DISTINCT is needed
            // because one idParam can appear for several object types.
            DbCommand cmd = _db.GetSqlStringCommand(@"SELECT DISTINCT idParam FROM MODES_ObjectTypes_Params WHERE dontEditInUI AND NOT ""const""");
            HashSet<int> uneditable = new HashSet<int>(_db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>().Select(n => Convert.ToInt32(n[0])));
            cmd = _db.GetSqlStringCommand("SELECT id, localOffSet FROM MODES_Layers");
            // Maps layer id to localOffSet. Rows whose layer is missing from MODES_Layers are
            // never used as a source.
            Dictionary<int, int> offsets = _db.ExecuteDataSet(cmd).Tables[0].Rows.Cast<DataRow>().ToDictionary(n => Convert.ToInt32(n[0]), n => Convert.ToInt32(n[1]));

            var rows = data.MODES_VarVal.Where(n => n.RowState != DataRowState.Deleted && uneditable.Contains(n.idParam)).ToList();
            // These keys (idObject, idParam, idSource, dt) already exist in the target layer and
            // are never overwritten.
            var present = new HashSet<Tuple<int, int, int, DateTime>>(rows.Where(n => n.idLayer == idLayer)
                .Select(n => Tuple.Create(n.idObject, n.idParam, n.idSource, n.dt)));
            // For each missing key, the source is the row whose layer has the largest offset.
            // Example: a key in layer 2 (offset 3) and layer 4 (offset 5) but not in target layer
            // 1 is copied from layer 4. Because OrderByDescending is stable, equal offsets keep
            // the earlier row in table order.
            var latest = rows.Where(n => n.idLayer != idLayer && offsets.ContainsKey(n.idLayer))
                .GroupBy(n => Tuple.Create(n.idObject, n.idParam, n.idSource, n.dt))
                .Where(n => !present.Contains(n.Key))
                .Select(n => n.OrderByDescending(r => offsets[r.idLayer]).First()).ToList();
            foreach (DataDataSet.MODES_VarValRow source in latest)
            {
                DataDataSet.MODES_VarValRow row = data.MODES_VarVal.NewMODES_VarValRow();
                // Every column is copied and then only idLayer is replaced. The row is added in
                // state Added, so Update inserts it.
                row.ItemArray = source.ItemArray;
                row.idLayer = idLayer;
                data.MODES_VarVal.AddMODES_VarValRow(row);
            }
        }

        private DataDataSet Load(string sql, DateTime date, DbTransaction transaction)
        {
            DataDataSet result = new DataDataSet();
            DbCommand cmd = _db.GetSqlStringCommand(sql);
            _db.AddInParameter(cmd, "@dtFrom", DbType.DateTime, date);
            // dtTo is date converted to local time, advanced one day and converted back. The set
            // therefore holds one local day rather than a fixed span added to date.
            _db.AddInParameter(cmd, "@dtTo", DbType.DateTime, TimeConverter.LocalHqToSystemEx(TimeConverter.SystemToLocalHqEx(date).AddDays(1)));
            if (transaction != null)
            {
                // The transaction overload takes the table names as an array.
                _db.LoadDataSet(cmd, result, new[] { "MODES_VarVal" }, transaction);
            }
            else
            {
                _db.LoadDataSet(cmd, result, "MODES_VarVal");
            }
            return result;
        }

        private void AddValues(DbCommand cmd, DataDataSet.MODES_VarValRow row, int idUser)
        {
            // Empty columns get defaults: manual becomes false, user becomes the caller's idUser,
            // and value and comment become null.
            _db.AddInParameter(cmd, "@value", DbType.String, row.IsvalueNull() ? null : row.value);
            _db.AddInParameter(cmd, "@manual", DbType.Boolean, row.IsNull("manual") ? false : row.manual);
            _db.AddInParameter(cmd, "@user", DbType.Int32, row.IsNull("user") ? idUser : row.user);
            _db.AddInParameter(cmd, "@comment", DbType.String, row.IsNull("comment") ? null : row.comment);
        }

        private void AddKey(DbCommand cmd, DataRow row, DataRowVersion version)
        {
            // Values are read from the requested row version, so this helper serves both new rows
            // (Current) and stored rows (Original).
            _db.AddInParameter(cmd, "@idObject", DbType.Int32, row["idObject", version]);
            _db.AddInParameter(cmd, "@idParam", DbType.Int32, row["idParam", version]);
            _db.AddInParameter(cmd, "@idLayer", DbType.Int32, row["idLayer", version]);
            _db.AddInParameter(cmd, "@idSource", DbType.Int32, row["idSource", version]);
            _db.AddInParameter(cmd, "@dt", DbType.DateTime, row["dt", version]);
        }
    }
}
