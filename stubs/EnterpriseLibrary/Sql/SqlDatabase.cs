// Stand-in for outside code that no registry serves: Microsoft Enterprise Library, Data Access Block
// (Microsoft.Practices.EnterpriseLibrary.Data.Sql.SqlDatabase). Written from its callers in src/.
// SQL Server cannot run here: this SqlDatabase hands on to PostgreSQL through Npgsql and rewrites the
// T-SQL forms of the product's SQL strings (see TSqlRewriter).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql
{
    /// <summary>
    /// The SQL Server database of the product, served by PostgreSQL.
    /// </summary>
    public class SqlDatabase : Database
    {
        static SqlDatabase()
        {
            // DateTime values of any Kind go into "timestamp without time zone" columns, as into SQL Server's datetime.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public SqlDatabase(string connectionString)
            : base(connectionString, NpgsqlFactory.Instance)
        {
        }

        /// <summary>
        /// Fills as the base does, then gives the result columns the spelling that the SQL text uses:
        /// SQL Server returns [dtCreated] as "dtCreated", PostgreSQL folds it to "dtcreated",
        /// and DataTable.Merge matches names by case.
        /// </summary>
        public override void LoadDataSet(DbCommand command, DataSet dataSet, string[] tableNames, DbTransaction transaction)
        {
            base.LoadDataSet(command, dataSet, tableNames, transaction);

            IDictionary<string, string> spellings = TSqlRewriter.Spellings(command.CommandText);
            foreach (string tableName in tableNames)
            {
                DataTable table = dataSet.Tables[tableName];
                if (table == null)
                {
                    continue;
                }
                foreach (DataColumn column in table.Columns)
                {
                    string spelling;
                    if (column.ColumnName == column.ColumnName.ToLowerInvariant()
                        && spellings.TryGetValue(column.ColumnName, out spelling)
                        && spelling != column.ColumnName
                        && !HasColumn(table, spelling))
                    {
                        column.ColumnName = spelling;
                    }
                }
            }
        }

        protected override string RewriteSql(string commandText)
        {
            return TSqlRewriter.Rewrite(commandText);
        }

        /// <summary>
        /// "@userLogin" and "userLogin" are one parameter, which the SQL calls @userLogin.
        /// </summary>
        protected override string BuildParameterName(string name)
        {
            return name != null && name.StartsWith("@", StringComparison.Ordinal) ? name.Substring(1) : name;
        }

        private static bool HasColumn(DataTable table, string exactName)
        {
            foreach (DataColumn column in table.Columns)
            {
                if (column.ColumnName == exactName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
