// Stand-in for Enterprise Library Data (Microsoft's Data Access Application Block), which NuGet does
// not serve: the Database members the library calls, and GenericDatabase. A command runs on the
// connection and transaction already set on it.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory dbProviderFactory;

        protected Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            this.connectionString = connectionString;
            this.dbProviderFactory = dbProviderFactory;
        }

        public DbConnection CreateConnection()
        {
            DbConnection connection = dbProviderFactory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand command = dbProviderFactory.CreateCommand();
            command.CommandType = CommandType.Text;
            command.CommandText = query;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name.StartsWith("@") ? name : "@" + name;
            parameter.DbType = dbType;
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// This method, ExecuteScalar and ExecuteDataSet run on whatever connection the command
        /// already has. Enterprise Library instead opens a connection of its own from the
        /// connection string and sets it on the command first.
        /// </summary>
        public IDataReader ExecuteReader(DbCommand command)
        {
            return command.ExecuteReader();
        }

        public object ExecuteScalar(DbCommand command)
        {
            return command.ExecuteScalar();
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            command.Transaction = transaction;
            return command.ExecuteScalar();
        }

        /// <summary>One table per result set, in order.</summary>
        public DataSet ExecuteDataSet(DbCommand command)
        {
            DataSet ds = new DataSet();
            using (DataSetAdapter adapter = new DataSetAdapter())
            {
                adapter.SelectCommand = command;
                adapter.Fill(ds);
            }
            return ds;
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            command.Transaction = transaction;
            return ExecuteDataSet(command);
        }

        private class DataSetAdapter : DbDataAdapter
        {
        }
    }

    public class GenericDatabase : Database
    {
        public GenericDatabase(string connectionString, DbProviderFactory dbProviderFactory)
            : base(connectionString, dbProviderFactory)
        {
        }
    }
}
