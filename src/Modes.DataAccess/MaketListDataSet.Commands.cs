/*
 * Builds the SQL commands and data adapters for the maket tables of MaketListDataSet, for SQL
 * Server CE and for full SQL Server, through Enterprise Library's Database. Every statement takes
 * its column list from the typed DataTable, minus the computed columns, so the columns declared in
 * the dataset decide what is read and written. Read commands select by maket mrid, by target time,
 * or by change time for CE synchronization. For writes, the caller formats a template that has a
 * {0} table-suffix placeholder and passes it back to the matching Get...DbCommands method. That
 * method parses the table name out of the select and builds INSERT, UPDATE and DELETE commands
 * bound to one connection and transaction.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Modes.DataAccess
{
    /// <summary>
    /// Команды ManagerMaketList над таблицами макетов: выборки, шаблоны и адаптеры записи.
    /// Суффикс таблиц (tableSuffix) - "" для оперативных макетов и "OffLine" для оффлайновых;
    /// в SQL Server CE таблицы называются [dbo.MODES_X].
    /// </summary>
    public partial class MaketListDataSet
    {
        /// <summary>
        /// Вычисляемые столбцы MODES_Makets: их заполняют запросы, в таблице БД их нет
        /// </summary>
        private static readonly string[] ComputedColumns = { "URight", "StationInners" };

        /// <summary>
        /// Captures the table name after the first FROM, as either a whole bracketed name or a run
        /// of characters up to whitespace or a semicolon. The bracketed form is tried first, so for
        /// "SELECT [id] FROM [dbo.MODES_MaketValuesOffLine]" group 1 is
        /// "[dbo.MODES_MaketValuesOffLine]", dot included.
        /// </summary>
        private static readonly Regex FromTable = new Regex(@"\bFROM\s+(\[[^\]]+\]|[^\s;]+)", RegexOptions.IgnoreCase);

        /// <summary>
        /// CE is detected from the provider factory type, not from the connection string. The
        /// result switches table naming, bracket handling in adapters, and whether URight is
        /// computed.
        /// </summary>
        private static bool IsCe(Database db)
        {
            return db.DbProviderFactory is SqlCeProviderFactory;
        }

        /// <summary>
        /// Имя таблицы БД: [MODES_X{suffix}], в SQL Server CE [dbo.MODES_X{suffix}]
        /// </summary>
        private static string TableName(Database db, string table, string suffix)
        {
            // For table MODES_Makets with suffix OffLine, SQL Server gets [MODES_MaketsOffLine]
            // and CE gets [dbo.MODES_MaketsOffLine]: the dot sits inside the brackets, so it is
            // part of one identifier.
            return IsCe(db) ? "[dbo." + table + suffix + "]" : "[" + table + suffix + "]";
        }

        /// <summary>
        /// Столбцы таблицы БД: столбцы типизированной таблицы без вычисляемых
        /// </summary>
        private static string[] DbColumns(DataTable table)
        {
            // Except keeps the order of the typed table's columns, so SELECT and INSERT lists
            // follow the order of the table constructors. For MODES_Makets, 22 columns give 20
            // database columns.
            return table.Columns.Cast<DataColumn>().Select(n => n.ColumnName).Except(ComputedColumns).ToArray();
        }

        private static string ColumnList(DataTable table, string alias)
        {
            // The alias is a prefix written before each bracketed name: "M." gives "M.[mrid],
            // M.[dtCreated], ..." and an empty alias gives "[mrid], [dtCreated], ...".
            return string.Join(", ", DbColumns(table).Select(n => alias + "[" + n + "]"));
        }

        /// <summary>
        /// Условие по mrid макетов: идентификаторы вписаны в текст (в CE параметры запроса заменяются)
        /// </summary>
        private static string MridFilter(string column, Guid[] mrids)
        {
            // An empty array yields a condition that is never true, so the query returns no rows
            // instead of failing on an empty IN (). A null array throws NullReferenceException
            // here.
            if (mrids.Length == 0)
            {
                return "1 = 0";
            }
            // Each Guid is written in quotes in its default hyphenated form, so two ids give
            // "M.[mrid] IN ('…', '…')". The statement text grows with the number of mrids.
            return column + " IN ('" + string.Join("', '", mrids) + "')";
        }

        /// <summary>
        /// Reads the rows of a child table that belong to the given makets by filtering its
        /// foreign-key column in the table with the given suffix. The command carries no
        /// parameters.
        /// </summary>
        private static DbCommand SelectByMrids(Database db, DataTable table, string dbTable, string fkColumn, Guid[] mrids, string tableSuffix)
        {
            return db.GetSqlStringCommand(string.Format("SELECT {0} FROM {1} WHERE {2}",
                ColumnList(table, string.Empty), TableName(db, dbTable, tableSuffix), MridFilter("[" + fkColumn + "]", mrids)));
        }

        private static string SelectTemplate(Database db, DataTable table, string dbTable)
        {
            // Passing "{0}" as the suffix leaves a format placeholder in the table name, as in
            // "SELECT [id], ... FROM [MODES_MaketValues{0}]". The caller must string.Format it
            // with the suffix before passing it to a Get...DbCommands method. Column names contain
            // no braces, so this is the only placeholder.
            return string.Format("SELECT {0} FROM {1}", ColumnList(table, string.Empty), TableName(db, dbTable, "{0}"));
        }

        /// <summary>
        /// Выборка изменённого с dtStart для синхронизации: макеты (alias M) или их строки (alias D)
        /// </summary>
        private static DbCommand CESyncSelect(Database db, DataTable table, string dbTable, DateTime dtStart)
        {
            // Makets are read directly under alias M. Any other table is joined to MODES_Makets on
            // its maketMrid, so its rows are picked by their maket's dates and only D columns are
            // returned. No suffix is used, so only tables without the OffLine suffix are read.
            string sql = dbTable == "MODES_Makets"
                ? string.Format("SELECT {0} FROM {1} AS M", ColumnList(table, "M."), TableName(db, dbTable, string.Empty))
                : string.Format("SELECT {0} FROM {1} AS D JOIN {2} AS M ON M.[mrid] = D.[maketMrid]",
                    ColumnList(table, "D."), TableName(db, dbTable, string.Empty), TableName(db, "MODES_Makets", string.Empty));
            // A maket whose dtCreated and dtSent are both NULL or earlier than dtStart is skipped,
            // since a comparison with NULL is not true.
            DbCommand cmd = db.GetSqlStringCommand(sql + " WHERE (M.[dtCreated] >= @dtStart OR M.[dtSent] >= @dtStart)");
            db.AddInParameter(cmd, "@dtStart", DbType.DateTime, dtStart);
            return cmd;
        }

        /// <summary>
        /// Адаптер записи строк таблицы: INSERT, UPDATE и DELETE по ключу key. Имя таблицы берётся из select;
        /// identity-ключ (id) в INSERT не входит, его значение даёт БД.
        /// </summary>
        private static DbDataAdapter BuildAdapter(Database db, DataTable table, string select, string key, bool identity,
            ref DbCommand insertCommand, ref DbCommand updateCommand, ref DbCommand deleteCommand,
            DbConnection connection, DbTransaction transaction)
        {
            // команды адаптера идут в провайдер мимо Database, поэтому имена без скобок (кроме CE)
            string dbTable = FromTable.Match(select).Groups[1].Value;
            // Outside CE the outer brackets are stripped, so [MODES_MaketsOffLine] becomes
            // MODES_MaketsOffLine. CE keeps them because its table name itself contains a dot.
            if (!IsCe(db))
            {
                dbTable = dbTable.Trim('[', ']');
            }

            string[] columns = DbColumns(table);
            // For an identity key the key column is left out of INSERT so the database assigns it;
            // MODES_MaketsAccept gives INSERT INTO MODES_MaketsAccept (mridMaket, idObject,
            // idLayer) VALUES (@mridMaket, @idObject, @idLayer). For MODES_Makets (key mrid, not
            // identity), the row's own mrid is inserted.
            string[] inserted = identity ? columns.Where(n => n != key).ToArray() : columns;
            // UPDATE never sets the key column; the key appears only in the WHERE clause.
            string[] updated = columns.Where(n => n != key).ToArray();

            insertCommand = db.GetSqlStringCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", dbTable,
                string.Join(", ", inserted), string.Join(", ", inserted.Select(n => "@" + n))));
            foreach (string column in inserted)
            {
                // Each parameter is tied to its source column, so the adapter fills it from every
                // row it sends. Current is the row's present value.
                AddSourceParameter(db, insertCommand, table, column, DataRowVersion.Current);
            }

            updateCommand = db.GetSqlStringCommand(string.Format("UPDATE {0} SET {1} WHERE {2} = @{2}", dbTable,
                string.Join(", ", updated.Select(n => n + " = @" + n)), key));
            foreach (string column in updated)
            {
                AddSourceParameter(db, updateCommand, table, column, DataRowVersion.Current);
            }
            // The key is bound to the Original version, so the WHERE clause finds the stored row
            // even if the key was changed in memory.
            AddSourceParameter(db, updateCommand, table, key, DataRowVersion.Original);

            deleteCommand = db.GetSqlStringCommand(string.Format("DELETE FROM {0} WHERE {1} = @{1}", dbTable, key));
            // A Deleted row has no Current version, so the key must come from Original.
            AddSourceParameter(db, deleteCommand, table, key, DataRowVersion.Original);

            // The adapter comes from the same provider factory as the database, so it matches SQL
            // Server or CE.
            DbDataAdapter adapter = db.DbProviderFactory.CreateDataAdapter();
            adapter.SelectCommand = db.GetSqlStringCommand(select);
            adapter.InsertCommand = insertCommand;
            adapter.UpdateCommand = updateCommand;
            adapter.DeleteCommand = deleteCommand;
            // All four commands share the caller's connection and transaction, so everything the
            // adapter runs joins that transaction; the caller owns both. UpdateRowSource.None
            // reads nothing back after a write, so rows keep their negative in-memory ids after
            // INSERT.
            foreach (DbCommand cmd in new[] { adapter.SelectCommand, insertCommand, updateCommand, deleteCommand })
            {
                cmd.Connection = connection;
                cmd.Transaction = transaction;
                cmd.UpdatedRowSource = UpdateRowSource.None;
            }
            return adapter;
        }

        private static void AddSourceParameter(Database db, DbCommand cmd, DataTable table, string column, DataRowVersion version)
        {
            // Parameter name, source column and DbType all come from the column. The value is left
            // null because the adapter supplies it for each row.
            db.AddParameter(cmd, column, ToDbType(table.Columns[column].DataType), ParameterDirection.Input, column, version, null);
        }

        /// <summary>
        /// Only Guid, DateTime, int and bool are mapped. Every other type, including the string
        /// columns of these tables, is sent as DbType.String.
        /// </summary>
        private static DbType ToDbType(Type type)
        {
            if (type == typeof(Guid))
            {
                return DbType.Guid;
            }
            if (type == typeof(DateTime))
            {
                return DbType.DateTime;
            }
            if (type == typeof(int))
            {
                return DbType.Int32;
            }
            if (type == typeof(bool))
            {
                return DbType.Boolean;
            }
            return DbType.String;
        }

        public partial class MODES_MaketsDataTable
        {
            /// <summary>
            /// Заголовки макетов по mrid. mrid - первый столбец, без ORDER BY: ManagerMaketList
            /// вкладывает запрос в выборку объектов станций пользователя
            /// </summary>
            public DbCommand GetMaketsSelectByMridsDbCommand(Database db, Guid[] mrids, string tableSuffix, string userLogin)
            {
                // An empty mrids array yields "1 = 0", so no makets are returned.
                return SelectMakets(db, MridFilter("M.[mrid]", mrids), tableSuffix, userLogin);
            }

            /// <summary>
            /// Заголовки макетов с целевым временем в [dt1, dt2)
            /// </summary>
            public DbCommand GetMaketsSelectDbCommand(Database db, DateTime dt1, DateTime dt2, string tableSuffix, string userLogin)
            {
                // The condition names @dt1 and @dt2, which are added right after SelectMakets,
                // because SelectMakets adds only @userLogin.
                DbCommand cmd = SelectMakets(db, "M.[dtTarget] >= @dt1 AND M.[dtTarget] < @dt2", tableSuffix, userLogin);
                db.AddInParameter(cmd, "@dt1", DbType.DateTime, dt1);
                db.AddInParameter(cmd, "@dt2", DbType.DateTime, dt2);
                return cmd;
            }

            /// <summary>
            /// Заголовки макетов слоя layer на целевое время dt
            /// </summary>
            public DbCommand GetMaketsSelectDbCommand(Database db, DateTime dt, int layer, string tableSuffix, string userLogin)
            {
                DbCommand cmd = SelectMakets(db, "M.[dtTarget] = @dt AND M.[idLayer] = @layer", tableSuffix, userLogin);
                db.AddInParameter(cmd, "@dt", DbType.DateTime, dt);
                db.AddInParameter(cmd, "@layer", DbType.Int32, layer);
                return cmd;
            }

            /// <summary>
            /// Заголовки макетов на целевое время dtTarget
            /// </summary>
            public DbCommand GetMaketsSelectByDTTargetDbCommand(Database db, DateTime dtTarget, string tableSuffix, string userLogin)
            {
                DbCommand cmd = SelectMakets(db, "M.[dtTarget] = @dtTarget", tableSuffix, userLogin);
                db.AddInParameter(cmd, "@dtTarget", DbType.DateTime, dtTarget);
                return cmd;
            }

            /// <summary>
            /// Шаблон выборки для записи, {0} - суффикс таблицы
            /// </summary>
            public string GetSelectMaketsTemplate(Database db)
            {
                // Formatting the result with "OffLine" gives a select over [MODES_MaketsOffLine],
                // or [dbo.MODES_MaketsOffLine] in CE.
                return SelectTemplate(db, this, "MODES_Makets");
            }

            public DbDataAdapter GetMaketsDbCommands(Database db, string select, ref DbCommand insertCommand,
                ref DbCommand updateCommand, ref DbCommand deleteCommand, DbConnection connection, DbTransaction transaction)
            {
                // mrid is the key and is not an identity, so new makets are inserted with the mrid
                // already set in the row.
                return BuildAdapter(db, this, select, "mrid", false, ref insertCommand, ref updateCommand, ref deleteCommand,
                    connection, transaction);
            }

            /// <summary>
            /// Макеты, созданные или отправленные с dtStart (SQL Server CE, для передачи на ВДЦ)
            /// </summary>
            public DbCommand GetCESyncSelectDbCommand(Database db, DateTime dtStart)
            {
                return CESyncSelect(db, this, "MODES_Makets", dtStart);
            }

            /// <summary>
            /// Столбцы таблицы БД и URight: есть ли в макете станция, закреплённая за userLogin
            /// (aspnet_UsersInMap, в CE и без пользователя - 0). StationInners добавляет ManagerMaketList.
            /// </summary>
            private DbCommand SelectMakets(Database db, string where, string tableSuffix, string userLogin)
            {
                // URight is computed only on full SQL Server with a non-null login. Otherwise
                // every maket gets URight = 0 and no @userLogin parameter is added.
                bool uright = userLogin != null && !IsCe(db);
                // The EXISTS subquery reads MODES_MaketObjects with the same suffix as the makets,
                // so offline makets are checked against offline objects. StationInners is not
                // selected, so it stays DBNull in filled rows.
                string sql = string.Format("SELECT {0}, {1} AS [URight] FROM {2} AS M WHERE {3}",
                    ColumnList(this, "M."),
                    uright ? string.Format(@"CASE WHEN EXISTS(SELECT MO.[idObject] FROM {0} AS MO JOIN [aspnet_UsersInMap] AS UM
                        ON UM.[idInnerStation] = MO.[idObject] WHERE MO.[maketMrid] = M.[mrid] AND UM.[userLogin] = @userLogin)
                        THEN CAST(1 AS bit) ELSE CAST(0 AS bit) END", TableName(db, "MODES_MaketObjects", tableSuffix))
                        : "CAST(0 AS bit)",
                    TableName(db, "MODES_Makets", tableSuffix), where);
                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (uright)
                {
                    db.AddInParameter(cmd, "@userLogin", DbType.String, userLogin);
                }
                return cmd;
            }
        }

        public partial class MODES_MaketsAcceptDataTable
        {
            public DbCommand GetMaketsAcceptSelectByMridsDbCommand(Database db, Guid[] mrids, string tableSuffix)
            {
                // Accept rows are linked to their maket through mridMaket, not maketMrid as in the
                // other child tables.
                return SelectByMrids(db, this, "MODES_MaketsAccept", "mridMaket", mrids, tableSuffix);
            }

            public string GetSelectMaketsAcceptTemplate(Database db)
            {
                return SelectTemplate(db, this, "MODES_MaketsAccept");
            }

            public DbDataAdapter GetMaketsAcceptDbCommands(Database db, string select, ref DbCommand insertCommand,
                ref DbCommand updateCommand, ref DbCommand deleteCommand, DbConnection connection, DbTransaction transaction)
            {
                // id is an identity key, so it is excluded from INSERT and matched only in the
                // WHERE clauses of UPDATE and DELETE.
                return BuildAdapter(db, this, select, "id", true, ref insertCommand, ref updateCommand, ref deleteCommand,
                    connection, transaction);
            }
        }

        public partial class MODES_MaketObjectsDataTable
        {
            public DbCommand GetMaketsObjectsSelectDbCommand(Database db, Guid[] mrids, string tableSuffix)
            {
                return SelectByMrids(db, this, "MODES_MaketObjects", "maketMrid", mrids, tableSuffix);
            }

            public string GetSelectMaketObjectsTemplate(Database db)
            {
                return SelectTemplate(db, this, "MODES_MaketObjects");
            }

            public DbDataAdapter GetMaketObjectsDbCommands(Database db, string select, ref DbCommand insertCommand,
                ref DbCommand updateCommand, ref DbCommand deleteCommand, DbConnection connection, DbTransaction transaction)
            {
                return BuildAdapter(db, this, select, "id", true, ref insertCommand, ref updateCommand, ref deleteCommand,
                    connection, transaction);
            }

            public DbCommand GetCESyncSelectDbCommand(Database db, DateTime dtStart)
            {
                // Object rows are picked by their maket's dtCreated and dtSent, not by any date of
                // their own.
                return CESyncSelect(db, this, "MODES_MaketObjects", dtStart);
            }
        }

        public partial class MODES_MaketValuesDataTable
        {
            public DbCommand GetMaketsValuesSelectDbCommand(Database db, Guid[] mrids, string tableSuffix)
            {
                return SelectByMrids(db, this, "MODES_MaketValues", "maketMrid", mrids, tableSuffix);
            }

            public string GetSelectMaketValuesTemplate(Database db)
            {
                return SelectTemplate(db, this, "MODES_MaketValues");
            }

            public DbDataAdapter GetMaketValuesDbCommands(Database db, string select, ref DbCommand insertCommand,
                ref DbCommand updateCommand, ref DbCommand deleteCommand, DbConnection connection, DbTransaction transaction)
            {
                return BuildAdapter(db, this, select, "id", true, ref insertCommand, ref updateCommand, ref deleteCommand,
                    connection, transaction);
            }

            public DbCommand GetCESyncSelectDbCommand(Database db, DateTime dtStart)
            {
                // Value rows are joined to their maket and selected by the maket's change dates.
                return CESyncSelect(db, this, "MODES_MaketValues", dtStart);
            }
        }

        public partial class MODES_ChildMaketsDataTable
        {
            public DbCommand GetMaketsChildSelectDbCommand(Database db, Guid[] mrids, string tableSuffix)
            {
                // Child maket rows are selected by the parent mrid stored in maketMrid.
                return SelectByMrids(db, this, "MODES_ChildMakets", "maketMrid", mrids, tableSuffix);
            }

            public string GetSelectChildMaketsTemplate(Database db)
            {
                return SelectTemplate(db, this, "MODES_ChildMakets");
            }

            public DbDataAdapter GetChildMaketsDbCommands(Database db, string select, ref DbCommand insertCommand,
                ref DbCommand updateCommand, ref DbCommand deleteCommand, DbConnection connection, DbTransaction transaction)
            {
                return BuildAdapter(db, this, select, "id", true, ref insertCommand, ref updateCommand, ref deleteCommand,
                    connection, transaction);
            }
        }
    }
}
