// Stand-in for outside code that no registry serves: Microsoft Enterprise Library, Data Access Block
// (Microsoft.Practices.EnterpriseLibrary.Data.Database). Written from its callers in src/: only the
// members the product calls, over a plain ADO.NET DbProviderFactory.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    /// <summary>
    /// A database reached through an ADO.NET provider factory.
    /// A command without a connection gets a new one for the call, closed afterwards;
    /// with a transaction the command runs on the transaction's connection.
    /// </summary>
    public abstract class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory dbProviderFactory;

        protected Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentException("The connection string is empty.", "connectionString");
            }
            if (dbProviderFactory == null)
            {
                throw new ArgumentNullException("dbProviderFactory");
            }

            this.connectionString = connectionString;
            this.dbProviderFactory = dbProviderFactory;
        }

        public string ConnectionString
        {
            get { return connectionString; }
        }

        public DbProviderFactory DbProviderFactory
        {
            get { return dbProviderFactory; }
        }

        /// <summary>
        /// A new connection with the connection string, not opened.
        /// </summary>
        public virtual DbConnection CreateConnection()
        {
            DbConnection connection = dbProviderFactory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return CreateCommand(CommandType.Text, query);
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return CreateCommand(CommandType.StoredProcedure, storedProcedureName);
        }

        public DbDataAdapter GetDataAdapter()
        {
            return dbProviderFactory.CreateDataAdapter();
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            AddParameter(command, name, dbType, ParameterDirection.Input, string.Empty, DataRowVersion.Default, value);
        }

        public virtual void AddParameter(DbCommand command, string name, DbType dbType, ParameterDirection direction,
            string sourceColumn, DataRowVersion sourceVersion, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = BuildParameterName(name);
            parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.SourceColumn = sourceColumn ?? string.Empty;
            parameter.SourceVersion = sourceVersion;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return ExecuteDataSet(command, null);
        }

        public virtual DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            DataSet dataSet = new DataSet();
            dataSet.Locale = CultureInfo.InvariantCulture;
            LoadDataSet(command, dataSet, new string[] { "Table" }, transaction);
            return dataSet;
        }

        public void LoadDataSet(DbCommand command, DataSet dataSet, string tableName)
        {
            LoadDataSet(command, dataSet, new string[] { tableName }, null);
        }

        public void LoadDataSet(DbCommand command, DataSet dataSet, string[] tableNames)
        {
            LoadDataSet(command, dataSet, tableNames, null);
        }

        /// <summary>
        /// Fills the data set: the n-th result set of the command goes to tableNames[n].
        /// </summary>
        public virtual void LoadDataSet(DbCommand command, DataSet dataSet, string[] tableNames, DbTransaction transaction)
        {
            Run(command, transaction, delegate(DbCommand cmd)
            {
                using (DbDataAdapter adapter = GetDataAdapter())
                {
                    adapter.SelectCommand = cmd;
                    for (int i = 0; i < tableNames.Length; i++)
                    {
                        adapter.TableMappings.Add(i == 0 ? "Table" : "Table" + i, tableNames[i]);
                    }
                    return adapter.Fill(dataSet);
                }
            });
        }

        /// <summary>
        /// A reader; when the connection was opened for it, disposing the reader closes it.
        /// </summary>
        public IDataReader ExecuteReader(DbCommand command)
        {
            return ExecuteReader(command, null);
        }

        public virtual IDataReader ExecuteReader(DbCommand command, DbTransaction transaction)
        {
            bool opened = Connect(command, transaction);
            try
            {
                PrepareCommand(command);
                return command.ExecuteReader(opened ? CommandBehavior.CloseConnection : CommandBehavior.Default);
            }
            catch
            {
                if (opened)
                {
                    command.Connection.Close();
                }
                throw;
            }
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return ExecuteNonQuery(command, null);
        }

        public virtual int ExecuteNonQuery(DbCommand command, DbTransaction transaction)
        {
            return Run(command, transaction, delegate(DbCommand cmd) { return cmd.ExecuteNonQuery(); });
        }

        public object ExecuteScalar(DbCommand command)
        {
            return ExecuteScalar(command, null);
        }

        public virtual object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            return Run(command, transaction, delegate(DbCommand cmd) { return cmd.ExecuteScalar(); });
        }

        /// <summary>
        /// Called on each command just before it runs: hands the text of a text command to RewriteSql.
        /// </summary>
        protected virtual void PrepareCommand(DbCommand command)
        {
            if (command.CommandType == CommandType.Text)
            {
                command.CommandText = RewriteSql(command.CommandText);
            }
        }

        /// <summary>
        /// The SQL the provider gets for the SQL the caller wrote; as it is here.
        /// </summary>
        protected virtual string RewriteSql(string commandText)
        {
            return commandText;
        }

        /// <summary>
        /// The parameter name as the provider takes it; as it is here.
        /// </summary>
        protected virtual string BuildParameterName(string name)
        {
            return name;
        }

        private DbCommand CreateCommand(CommandType commandType, string commandText)
        {
            DbCommand command = dbProviderFactory.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;
            return command;
        }

        private T Run<T>(DbCommand command, DbTransaction transaction, Func<DbCommand, T> action)
        {
            bool opened = Connect(command, transaction);
            try
            {
                PrepareCommand(command);
                return action(command);
            }
            finally
            {
                if (opened)
                {
                    command.Connection.Close();
                }
            }
        }

        /// <summary>
        /// Gives the command its connection; true when the connection was opened here and must be closed after the call.
        /// </summary>
        private bool Connect(DbCommand command, DbTransaction transaction)
        {
            if (transaction != null)
            {
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
            }
            else if (command.Connection == null)
            {
                command.Connection = CreateConnection();
            }

            if (command.Connection.State == ConnectionState.Open)
            {
                return false;
            }
            command.Connection.Open();
            return true;
        }
    }
}
