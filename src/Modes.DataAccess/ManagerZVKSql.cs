/*
 * Reads and writes repair requests and their reference tables through SQL text, loading each
 * result into one named table of a ZVKDataSet. Writes go through Update, which turns each changed
 * row into a DELETE, UPDATE or INSERT built from the table's own columns. Update runs these in
 * order of row state, optionally inside one transaction on a connection it opens and disposes
 * itself. GetZVKByRange decides overlap from the most precise dates a request has.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Modes.DataAccess.DataSets;

namespace Modes.DataAccess
{
    /// <summary>
    /// Заявки на ремонт в базе данных: заявки (MODES_zvkBody), справочники (MODES_zvkCategory, MODES_zvkUserState,
    /// MODES_zvkWorkState, MODES_zvkRepairType), связь оборудования (MODES_zvkObjectsMap) и атрибутов (MODES_zvkParamsMap)
    /// </summary>
    public class ManagerZVKSql : IManagerZVK
    {
        /// <summary>
        /// The column list ends with FROM MODES_zvkBody and a trailing space, so a WHERE clause can
        /// be appended directly.
        /// </summary>
        private const string Body = @"SELECT ID, idInnerEquipment, modelType, deviceId, RepairType, writeDate, SelfNumber, AlienNumber,
                UserState, WorkState, DeviceState, CreateDate, PlanDateBegin, PlanDateEnd, NeedRepairDateBegin, NeedRepairDateEnd,
                PermitRepairDateBegin, PermitRepairDateEnd, FactRepairDateBegin, FactRepairDateEnd, EnterpriseName, zvkCategory,
                CondConstruction, DeviceTypeId, ContentWorks, SecureInstructions, RelayInstructions, OperationalInstructions,
                RemainInWork, DerivedFromWork, Power, PowerDown, GTPGValues FROM MODES_zvkBody ";

        private readonly Database _db;

        public ManagerZVKSql(Database db)
        {
            _db = db;
        }

        /// <summary>
        /// Заявки, интервал которых (самые точные из заданных дат: фактические, разрешённые, необходимые, плановые)
        /// пересекается с [dtBegin, dtEnd); modelType - подсистема оборудования (null - все)
        /// </summary>
        public ZVKDataSet GetZVKByRange(DateTime dtBegin, DateTime dtEnd, ModelType? modelType)
        {
            // COALESCE takes the first date that is set, in the order fact, permitted, needed,
            // planned, separately for begin and end. A request with a fact begin but no fact end
            // therefore uses its permitted end. A missing begin becomes -infinity and a missing
            // end becomes infinity, so a request with no dates at all matches every range. Overlap
            // is half-open: a permitted interval 10:00-12:00 matches [11:00, 13:00) but not
            // [12:00, 13:00).
            DbCommand cmd = _db.GetSqlStringCommand(Body + @"WHERE
                COALESCE(FactRepairDateBegin, PermitRepairDateBegin, NeedRepairDateBegin, PlanDateBegin, '-infinity') < @dtEnd
                AND COALESCE(FactRepairDateEnd, PermitRepairDateEnd, NeedRepairDateEnd, PlanDateEnd, 'infinity') > @dtBegin"
                + (modelType.HasValue ? " AND modelType = @modelType" : "") + " ORDER BY ID");
            _db.AddInParameter(cmd, "@dtBegin", DbType.DateTime, dtBegin);
            _db.AddInParameter(cmd, "@dtEnd", DbType.DateTime, dtEnd);
            // The parameter is added only when the filter text was appended, which keeps the SQL
            // and its parameters in step.
            if (modelType.HasValue)
            {
                _db.AddInParameter(cmd, "@modelType", DbType.Int32, (int)modelType.Value);
            }
            return Load(cmd, "MODES_zvkBody");
        }

        public ZVKDataSet GetZVKById(int id)
        {
            // An unknown id gives an empty table, not an error.
            DbCommand cmd = _db.GetSqlStringCommand(Body + "WHERE ID = @id");
            _db.AddInParameter(cmd, "@id", DbType.Int32, id);
            return Load(cmd, "MODES_zvkBody");
        }

        /// <summary>
        /// Записывает добавленные, изменённые и удалённые заявки одной транзакцией
        /// </summary>
        public void SetZVK(ZVKDataSet zvk)
        {
            // Uses key column ID and always runs in a transaction.
            Update(zvk.MODES_zvkBody, "ID", true);
        }

        public ZVKDataSet GetDictionary()
        {
            ZVKDataSet result = new ZVKDataSet();
            // The four reference tables share the columns id, Ident and Description and are loaded
            // into one result; table names come only from this fixed list.
            foreach (string table in new[] { "MODES_zvkCategory", "MODES_zvkUserState", "MODES_zvkWorkState", "MODES_zvkRepairType" })
            {
                _db.LoadDataSet(_db.GetSqlStringCommand("SELECT id, Ident, Description FROM " + table), result, table);
            }
            return result;
        }

        public ZVKDataSet GetZVKParamsMapping()
        {
            // order is quoted because it is an SQL keyword, and the rows come back sorted by it.
            return Load(_db.GetSqlStringCommand(@"SELECT attrZVK, autofill, nameParam, ""order"" FROM MODES_zvkParamsMap ORDER BY ""order"""),
                "MODES_zvkParamsMap");
        }

        public ZVKDataSet GetMappingEquipments()
        {
            return Load(_db.GetSqlStringCommand("SELECT id, deviceId, Ident, idInnerEquipment, modelType FROM MODES_zvkObjectsMap ORDER BY id"),
                "MODES_zvkObjectsMap");
        }

        /// <summary>
        /// Записывает добавленные и удалённые связи оборудования; inTransaction - одной транзакцией
        /// </summary>
        public void SetMappingEquipments(ZVKDataSet mapping, bool inTransaction)
        {
            // Update also writes modified rows, not only added and deleted ones.
            Update(mapping.MODES_zvkObjectsMap, "id", inTransaction);
        }

        private ZVKDataSet Load(DbCommand cmd, string table)
        {
            ZVKDataSet result = new ZVKDataSet();
            _db.LoadDataSet(cmd, result, table);
            return result;
        }

        /// <summary>
        /// Удалённые, изменённые и добавленные строки таблицы по ключу key (пустые столбцы добавленной строки не пишутся)
        /// </summary>
        private void Update(DataTable table, string key, bool inTransaction)
        {
            // With inTransaction set, the method opens its own connection and transaction and
            // disposes the connection in finally. Without it, _db runs each command on its own, so
            // a failure leaves earlier statements applied. Commit is reached only after every row
            // succeeds. Row states are not reset here, so the table still reports its changes
            // after saving.
            DbConnection connection = null;
            DbTransaction transaction = null;
            if (inTransaction)
            {
                connection = _db.CreateConnection();
                connection.Open();
                transaction = connection.BeginTransaction();
            }
            try
            {
                // Rows are written by state: deletions first, then updates, then inserts.
                foreach (DataRowState state in new[] { DataRowState.Deleted, DataRowState.Modified, DataRowState.Added })
                {
                    // Rows of the current state are copied to a list before their commands are
                    // built.
                    foreach (DataRow row in table.Rows.Cast<DataRow>().Where(n => n.RowState == state).ToList())
                    {
                        // Added rows skip null columns, so those columns are not sent at all.
                        // Updated rows send every column, nulls included. Deleted rows use none of
                        // these columns.
                        DataColumn[] columns = table.Columns.Cast<DataColumn>().Where(n => state != DataRowState.Added || !row.IsNull(n)).ToArray();
                        string sql;
                        if (state == DataRowState.Deleted)
                        {
                            sql = "DELETE FROM " + table.TableName + " WHERE " + key + " = @key";
                        }
                        else if (state == DataRowState.Modified)
                        {
                            // Parameters are numbered by position in columns; for example, columns
                            // (ID, name) give "UPDATE T SET ID = @p0, name = @p1 WHERE ID = @key".
                            sql = "UPDATE " + table.TableName + " SET " + string.Join(", ", columns.Select((n, i) => n.ColumnName + " = @p" + i))
                                + " WHERE " + key + " = @key";
                        }
                        else
                        {
                            // Example: an added row with ID null and name "X" gives "INSERT INTO T
                            // (name) VALUES (@p0)".
                            sql = "INSERT INTO " + table.TableName + " (" + string.Join(", ", columns.Select(n => n.ColumnName)) + ") VALUES ("
                                + string.Join(", ", columns.Select((n, i) => "@p" + i)) + ")";
                        }

                        DbCommand cmd = _db.GetSqlStringCommand(sql);
                        if (state != DataRowState.Deleted)
                        {
                            for (int i = 0; i < columns.Length; i++)
                            {
                                _db.AddInParameter(cmd, "@p" + i, DbTypeOf(columns[i]), row[columns[i]]);
                            }
                        }
                        if (state != DataRowState.Added)
                        {
                            // The key is read from the original version because a deleted row has
                            // no current values and an updated row may have changed its key, yet
                            // the statement must still find the stored row. The key is sent as
                            // Int32.
                            _db.AddInParameter(cmd, "@key", DbType.Int32, row[key, DataRowVersion.Original]);
                        }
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
                if (transaction != null)
                {
                    transaction.Commit();
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// int, bool, DateTime and double map directly; every other column type, byte[] included,
        /// is sent as String.
        /// </summary>
        private static DbType DbTypeOf(DataColumn column)
        {
            if (column.DataType == typeof(int))
            {
                return DbType.Int32;
            }
            if (column.DataType == typeof(bool))
            {
                return DbType.Boolean;
            }
            if (column.DataType == typeof(DateTime))
            {
                return DbType.DateTime;
            }
            if (column.DataType == typeof(double))
            {
                return DbType.Double;
            }
            return DbType.String;
        }
    }
}
