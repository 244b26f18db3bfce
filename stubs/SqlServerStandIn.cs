// Stand-in for SQL Server, the back end's database server: an ADO.NET provider over SQLite
// (Mono.Data.Sqlite). All connections with one connection string share one SQLite connection, as
// sessions of one server would. Each command's T-SQL is rewritten into SQLite's dialect for the
// constructs the library sends; everything else runs as it is.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Stubs
{
    /// <summary>Registered in App.config under the invariant name "Stubs.SqlServer".</summary>
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new SqliteParameter();
        }
    }

    public sealed class SqlServerConnection : DbConnection
    {
        private static readonly Dictionary<string, SqliteConnection> Shared = new Dictionary<string, SqliteConnection>();
        private ConnectionState state = ConnectionState.Closed;

        internal SqliteConnection Inner { get; private set; }

        public override string ConnectionString { get; set; }
        /// <summary>
        /// This always gives "main", whereas SqlConnection.Database gives the name of the
        /// connection's current database.
        /// </summary>
        public override string Database { get { return "main"; } }
        public override string DataSource { get { return ConnectionString; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return state; } }

        public override void Open()
        {
            lock (Shared)
            {
                SqliteConnection inner;
                if (!Shared.TryGetValue(ConnectionString, out inner))
                {
                    inner = new SqliteConnection(ConnectionString);
                    inner.Open();
                    using (SqliteCommand cmd = inner.CreateCommand())
                    {
                        // This view lists only tables, each with type 'U' and a name compared
                        // without case. SQL Server's sysobjects holds every object type and many
                        // more columns.
                        cmd.CommandText = "CREATE TEMP VIEW SYSOBJECTS AS SELECT name COLLATE NOCASE AS Name, 'U' AS Type FROM sqlite_master WHERE type = 'table'";
                        cmd.ExecuteNonQuery();
                    }
                    Shared.Add(ConnectionString, inner);
                }
                Inner = inner;
            }
            state = ConnectionState.Open;
        }

        /// <summary>
        /// This only marks the wrapper closed, and the shared SQLite connection stays open.
        /// SqlConnection.Close returns its connection to the pool.
        /// </summary>
        public override void Close()
        {
            state = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
            // This always throws, whereas SqlConnection.ChangeDatabase switches to the named
            // database.
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // The isolation level is ignored here, whereas SqlConnection.BeginTransaction applies
            // it.
            return Inner.BeginTransaction();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlServerCommand { Connection = this };
        }
    }

    public sealed class SqlServerCommand : DbCommand
    {
        private readonly SqliteCommand inner = new SqliteCommand();

        public override string CommandText { get; set; }
        /// <summary>
        /// CommandTimeout is stored but never passed on to the SQLite command, whereas SqlCommand
        /// applies its timeout.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

        /// <summary>
        /// This does nothing, unlike SqlCommand.Cancel, which tries to stop a running command.
        /// Prepare below also does nothing.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            lock (Bind()) return inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            lock (Bind()) return inner.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            lock (Bind()) return inner.ExecuteReader(behavior);
        }

        /// <summary>Points the SQLite command at the shared connection and the rewritten text.</summary>
        private SqliteConnection Bind()
        {
            SqliteConnection connection = ((SqlServerConnection)Connection).Inner;
            inner.Connection = connection;
            inner.Transaction = (SqliteTransaction)Transaction;
            inner.CommandText = TSql.Rewrite(CommandText);
            return connection;
        }
    }

    /// <summary>Rewrites the T-SQL the library sends into SQLite's dialect.</summary>
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly HashSet<string> StatementStarts = new HashSet<string> { "SELECT", "INSERT", "DELETE", "UPDATE", "CREATE", "DROP", "WITH" };

        public static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", "", Options);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", Options);
            sql = Regex.Replace(sql, @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", Options);
            List<string> statements = Split(sql);
            for (int i = 0; i < statements.Count; i++)
            {
                statements[i] = RewriteStatement(statements[i]);
            }
            return string.Join(";\n", statements);
        }

        private static string RewriteStatement(string sql)
        {
            // INSERT T(...) without INTO
            sql = Regex.Replace(sql, @"^(\s*INSERT\s+)(?!INTO\b)", "$1INTO ", Options);
            // DELETE A FROM T A
            sql = Regex.Replace(sql, @"^(\s*DELETE\s+)(\w+)\s+FROM\s+(\S+)\s+\2\b", "$1FROM $3 AS $2", Options);
            // SELECT [DISTINCT] TOP n
            Match top = Regex.Match(sql, @"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s", Options);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length) + "\nLIMIT " + top.Groups[2].Value;
            }
            // SELECT ... INTO [t] FROM
            sql = Regex.Replace(sql, @"^\s*(SELECT\b.*?)\bINTO\s+(\[[^\]]+\]|\w+)\s+(FROM\b.*)$", "CREATE TABLE $2 AS $1 $3", Options);
            // INSERT ... OUTPUT inserted.x INTO [t] SELECT ...: a trigger copies each inserted row
            Match output = Regex.Match(sql, @"^(\s*INSERT\s+INTO\s+(\[[^\]]+\]|\w+)\s*\([^)]*\))\s*OUTPUT\s+(.*?)\s+INTO\s+(\[[^\]]+\]|\w+)\s+(.*)$", Options);
            if (output.Success)
            {
                sql = "CREATE TEMP TRIGGER output_into AFTER INSERT ON " + output.Groups[2].Value
                    + " BEGIN INSERT INTO " + output.Groups[4].Value + " VALUES ("
                    + Regex.Replace(output.Groups[3].Value, @"\binserted\.", "NEW.", Options) + "); END;\n"
                    + output.Groups[1].Value + "\n" + output.Groups[5].Value + ";\nDROP TRIGGER output_into";
            }
            if (Regex.IsMatch(sql, @"^\s*CREATE\s+TABLE\b", Options))
            {
                sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", Options);
                // SQL Server compares text case-insensitively
                sql = Regex.Replace(sql, @"\b(N?VARCHAR|N?CHAR)\s*\(\s*\d+\s*\)", "$0 COLLATE NOCASE", Options);
            }
            return sql;
        }

        /// <summary>
        /// Splits a batch into statements at each statement keyword outside parentheses. The SELECT
        /// that an INSERT or a WITH is still waiting for stays in that statement.
        /// </summary>
        private static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            int start = 0;
            int depth = 0;
            bool awaitsQuery = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[')
                {
                    int close = sql.IndexOf(c == '[' ? ']' : '\'', i + 1);
                    i = close < 0 ? sql.Length : close;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                else if (depth == 0 && char.IsLetter(c) && (i == 0 || !IsWordChar(sql[i - 1])))
                {
                    int end = i;
                    while (end < sql.Length && IsWordChar(sql[end])) end++;
                    string word = sql.Substring(i, end - i).ToUpperInvariant();
                    if (word == "VALUES" || (word == "SELECT" && awaitsQuery))
                    {
                        awaitsQuery = false;
                    }
                    else if (StatementStarts.Contains(word))
                    {
                        if (sql.Substring(start, i - start).Trim().Length > 0)
                        {
                            statements.Add(sql.Substring(start, i - start));
                            start = i;
                        }
                        awaitsQuery = word == "INSERT" || word == "WITH";
                    }
                    i = end - 1;
                }
            }
            if (sql.Substring(start).Trim().Length > 0)
            {
                statements.Add(sql.Substring(start));
            }
            return statements;
        }

        private static bool IsWordChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '@';
        }
    }
}
