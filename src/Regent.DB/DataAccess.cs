using System.Data;
using System.Data.Common;
using Torvoza.Core;

namespace Regent.DB
{
    /// <summary>
    /// The older access style: one open connection to the database DatabaseService names, and
    /// commands built from a CommandStruct.
    /// </summary>
    public class DataAccess
    {
        public enum DataType
        {
            Varchar,
        }

        public class CommandStruct
        {
            public string CommandText { get; set; }
            public CommandType CommandType { get; set; }
            public IDataParameter[] Parameters { get; set; }
        }

        public DataAccess()
        {
            Connection = DatabaseService.NewDatabase().CreateConnection();
            Connection.Open();
        }

        public DbConnection Connection { get; private set; }

        /// <summary>A new parameter; Varchar, the only type the callers use, is sent as AnsiString.</summary>
        public IDataParameter AddParameter(string name, DataType type, int size)
        {
            DbParameter parameter = Connection.CreateCommand().CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = DbType.AnsiString;
            parameter.Size = size;
            return parameter;
        }

        public IDbCommand NewCommand(CommandStruct cmd, IDbConnection conn, IDbTransaction trans)
        {
            IDbCommand command = conn.CreateCommand();
            command.CommandText = cmd.CommandText;
            command.CommandType = cmd.CommandType;
            command.Transaction = trans;
            foreach (IDataParameter parameter in cmd.Parameters)
            {
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }
}
