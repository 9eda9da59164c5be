/*
 * Writes the pending row changes of a DataSet to a PostgreSQL database one row at a time, building
 * DELETE, UPDATE and INSERT statements from each table's primary key and columns. Save walks the
 * tables and, within each table, the Deleted, Modified and Added rows, gets each statement from
 * RowCommand and runs it through the Enterprise Library Database. It runs either in one
 * transaction on its own connection or as separate calls. Rows with negative temporary keys are
 * renumbered by Renumber from the RETURNING value, and after explicit-key inserts the serial
 * sequence is moved to max(id). Row states are not reset here, so the set still holds its changes
 * after Save returns.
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
    /// Запись изменений типизированного набора в базу: удалённые, изменённые и добавленные строки таблиц по первичному ключу
    /// таблицы набора (имя таблицы базы - имя таблицы набора в нижнем регистре)
    /// </summary>
    internal static class DataSetChanges
    {
        /// <summary>
        /// Записывает изменения таблиц tables (все таблицы набора, если не заданы) в их порядке. В добавленной строке пустые
        /// столбцы получают значения по умолчанию; временный отрицательный id (AutoIncrement с шагом -1) задаёт база, и новый id
        /// переходит в строки дочерних связей набора; после явных id счётчик serial продвигается.
        /// inTransaction - одной транзакцией: при ошибке не записывается ничего
        /// </summary>
        public static void Save(Database db, DataSet changes, bool inTransaction, params DataTable[] tables)
        {
            DbConnection connection = null;
            DbTransaction transaction = null;
            // Only the transactional path opens its own connection. Without it, each ExecuteScalar
            // runs on its own, so statements that succeeded before an error stay in the database.
            if (inTransaction)
            {
                connection = db.CreateConnection();
                connection.Open();
                transaction = connection.BeginTransaction();
            }
            try
            {
                // Tables are written in array order; with an empty array they are written in the
                // order of changes.Tables.
                foreach (DataTable table in tables.Length == 0 ? changes.Tables.Cast<DataTable>().ToArray() : tables)
                {
                    bool inserted = false;
                    // Within a table, deletions run first, then updates, then inserts, so an
                    // insert can reuse a key that a row deleted in the same call released.
                    foreach (DataRowState state in new[] { DataRowState.Deleted, DataRowState.Modified, DataRowState.Added })
                    {
                        // The matching rows are copied to a list before any statement runs, so key
                        // changes made by Renumber during the loop cannot disturb the enumeration
                        // of Rows.
                        foreach (DataRow row in table.Rows.Cast<DataRow>().Where(n => n.RowState == state).ToList())
                        {
                            // The database generates the key only for an Added row in a table with
                            // a single key column, a negative AutoIncrementStep and a current
                            // value below zero. For example, a row holding id -2 is inserted
                            // without id, while a row given id 15 is inserted with it.
                            DataColumn newId = state == DataRowState.Added && table.PrimaryKey.Length == 1 && table.PrimaryKey[0].AutoIncrementStep < 0
                                && (int)row[table.PrimaryKey[0]] < 0 ? table.PrimaryKey[0] : null;
                            DbCommand cmd = RowCommand(db, table, row, newId);
                            object result = transaction != null ? db.ExecuteScalar(cmd, transaction) : db.ExecuteScalar(cmd);
                            if (newId != null)
                            {
                                // ExecuteScalar returns the RETURNING value, and Convert.ToInt32
                                // accepts whichever integer type the provider gives back.
                                Renumber(table, newId, (int)row[newId], Convert.ToInt32(result));
                            }
                            // Only inserts that wrote their own key value count here, because
                            // those can leave the serial sequence behind the stored ids.
                            inserted |= state == DataRowState.Added && newId == null;
                        }
                    }
                    if (inserted && table.Columns.Contains("id"))
                    {
                        string name = TableName(table);
                        // setval moves the id sequence to the current maximum, so the next
                        // generated id is max(id)+1 rather than a value an explicit insert already
                        // used.
                        DbCommand cmd = db.GetSqlStringCommand("SELECT setval(pg_get_serial_sequence('" + name + "', 'id'), max(id)) FROM " + name);
                        if (transaction != null)
                        {
                            db.ExecuteScalar(cmd, transaction);
                        }
                        else
                        {
                            db.ExecuteScalar(cmd);
                        }
                    }
                }
                if (transaction != null)
                {
                    transaction.Commit();
                }
            }
            catch
            {
                // The rollback runs before the rethrow, so the database is left as it was before
                // Save and the caller still receives the original exception.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                throw;
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }

        // id, заданный базой, - в строку и в строки дочерних связей
        private static void Renumber(DataTable table, DataColumn id, int oldId, int newId)
        {
            // Only the first child column of each relation is followed. Child rows still holding
            // oldId, including Added ones waiting for their own insert, get newId, so their later
            // INSERT carries the real key.
            foreach (DataRelation relation in table.ChildRelations)
            {
                DataColumn child = relation.ChildColumns[0];
                foreach (DataRow row in relation.ChildTable.Rows.Cast<DataRow>().Where(n => n.RowState != DataRowState.Deleted
                    && !n.IsNull(child) && (int)n[child] == oldId).ToList())
                {
                    row[child] = newId;
                }
            }
            // The key column may be read-only, so the flag is lifted just for this assignment and
            // then restored; Find still locates the row because its key holds oldId at this point.
            bool readOnly = id.ReadOnly;
            id.ReadOnly = false;
            table.Rows.Find(oldId)[id] = newId;
            id.ReadOnly = readOnly;
        }

        private static DbCommand RowCommand(Database db, DataTable table, DataRow row, DataColumn newId)
        {
            string name = TableName(table);
            DataColumn[] key = table.PrimaryKey;
            // Key parameters are numbered by key position; for example, a key of (idObject, dt)
            // gives "idobject" = @k0 AND "dt" = @k1.
            string where = string.Join(" AND ", key.Select((n, i) => ColumnName(n) + " = @k" + i));
            // Updates and deletes take every column. An Added row takes only its non-null columns
            // and never the generated key, so the omitted columns get the database defaults; &&
            // binds before || here.
            DataColumn[] columns = table.Columns.Cast<DataColumn>()
                .Where(n => row.RowState != DataRowState.Added || !row.IsNull(n) && n != newId).ToArray();
            string sql;
            if (row.RowState == DataRowState.Deleted)
            {
                sql = "DELETE FROM " + name + " WHERE " + where;
            }
            else if (row.RowState == DataRowState.Modified)
            {
                // UPDATE writes every column, key columns included, so a changed key is stored
                // while WHERE still finds the row by its original key.
                sql = "UPDATE " + name + " SET " + string.Join(", ", columns.Select((n, i) => ColumnName(n) + " = @p" + i)) + " WHERE " + where;
            }
            else
            {
                sql = "INSERT INTO " + name + " (" + string.Join(", ", columns.Select(ColumnName)) + ") VALUES ("
                    + string.Join(", ", columns.Select((n, i) => "@p" + i)) + ")" + (newId == null ? null : " RETURNING " + ColumnName(newId));
            }

            DbCommand cmd = db.GetSqlStringCommand(sql);
            if (row.RowState != DataRowState.Deleted)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    db.AddInParameter(cmd, "@p" + i, DbTypeOf(columns[i]), row[columns[i]]);
                }
            }
            // Key values come from the Original version because a deleted row has no current
            // values and a modified row may have changed its key.
            if (row.RowState != DataRowState.Added)
            {
                for (int i = 0; i < key.Length; i++)
                {
                    db.AddInParameter(cmd, "@k" + i, DbTypeOf(key[i]), row[key[i], DataRowVersion.Original]);
                }
            }
            return cmd;
        }

        // имя таблицы базы: латинская "с" вместо кириллической (MODES_GWObjectUserCertificate)
        private static string TableName(DataTable table)
        {
            // Lowercasing runs before the replace, so an uppercase Cyrillic letter in the name
            // also ends up as the Latin c.
            return table.TableName.ToLowerInvariant().Replace('\u0441', 'c');
        }

        private static string ColumnName(DataColumn column)
        {
            // Names are lowercased and double-quoted, so PostgreSQL matches them exactly and a
            // column such as user is not read as a keyword.
            return "\"" + column.ColumnName.ToLowerInvariant() + "\"";
        }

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
            if (column.DataType == typeof(byte[]))
            {
                return DbType.Binary;
            }
            // Any type not listed above, including string and numeric types other than int, is
            // sent as DbType.String.
            return DbType.String;
        }
    }
}
