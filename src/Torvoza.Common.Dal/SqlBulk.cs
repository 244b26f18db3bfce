/*
 * Copies a DataTable into a new database table on the given connection. It first runs one CREATE
 * TABLE built from the columns, then one parameterised INSERT for each row. A column's SQL type
 * comes from SqlTypes by its .NET type, and any other type, string included, becomes
 * NVARCHAR(4000). For example, columns Id (int) and Name (string) give "[Id] INT, [Name]
 * NVARCHAR(4000)". The name is new on every call and is returned to the caller, and nothing here
 * drops the table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common.Dal
{
    public static class SqlBulk
    {
        private static readonly Dictionary<Type, string> SqlTypes = new Dictionary<Type, string>
        {
            { typeof(int), "INT" },
            { typeof(long), "BIGINT" },
            { typeof(bool), "BIT" },
            { typeof(decimal), "DECIMAL(18, 4)" },
            { typeof(double), "FLOAT" },
            { typeof(DateTime), "DATETIME" },
        };

        /// <summary>
        /// Creates a new table on the connection with the DataTable's columns, copies its rows in,
        /// and returns the table's name.
        /// </summary>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt)
        {
            string tableName = DatabaseService.NewTempTableName();
            IEnumerable<DataColumn> columns = dt.Columns.Cast<DataColumn>();
            string sql = "CREATE TABLE [" + tableName + "] ("
                + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "] " + (SqlTypes.ContainsKey(c.DataType) ? SqlTypes[c.DataType] : "NVARCHAR(4000)")))
                + ")";
            using (DbCommand cmd = db.GetSqlStringCommand(sql))
            {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }

            // Parameter names follow each column's Ordinal, so @p0 is the first column. This one
            // text is reused for every row, and only the bound values change.
            sql = "INSERT INTO [" + tableName + "] (" + string.Join(", ", columns.Select(c => "[" + c.ColumnName + "]")) + ")"
                + " VALUES (" + string.Join(", ", columns.Select(c => "@p" + c.Ordinal)) + ")";
            foreach (DataRow row in dt.Rows)
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    cmd.Connection = conn;
                    foreach (DataColumn column in dt.Columns)
                    {
                        // DbType.Object leaves the provider to take the type from the value
                        // itself. A DBNull cell inserts NULL, and a table with no rows is left
                        // empty.
                        db.AddInParameter(cmd, "p" + column.Ordinal, DbType.Object, row[column]);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            return tableName;
        }
    }
}
