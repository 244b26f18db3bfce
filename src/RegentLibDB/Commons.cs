/*
 * Reads one SystemOption value through a connection that it opens and disposes on every call,
 * binding the name as an AnsiString parameter. If several rows match, ExecuteScalar yields the
 * Data of the first row.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace RegentLibDB
{
    public class Commons
    {
        /// <summary>The value of the system option with this name, or "" when there is none.</summary>
        public static string GetOptionDataByName(string name)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd = db.GetSqlStringCommand("SELECT Data FROM SystemOption WHERE Name = @Name");
                cmd.Connection = conn;
                db.AddInParameter(cmd, "Name", DbType.AnsiString, name);
                return ConvertService.ConvertToString(db.ExecuteScalar(cmd));
            }
        }
    }
}
