using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Eip.DAL.Controls
{
    /// <summary>
    /// Builds a permission table: the keys of the rows of a master table that meet every condition
    /// of a DataSet made by CentralCommon.ConvertDataSet. ConditionType 1: the column equals Data,
    /// where " [空]" means empty or NULL. ConditionType 4: the column is one of the values in table
    /// "&lt;table 0 name&gt;$&lt;id in lower case&gt;$", where a " [空]" value also admits empty or
    /// NULL. The user row (ConditionType 0) with no user number restricts nothing.
    /// </summary>
    internal static class CustomRight
    {
        internal static string NewTable(Database db, DbConnection conn, DataSet dsCondition, string masterTable, string keyColumn)
        {
            string tableName = DatabaseService.NewTempTableName();
            DataTable conditions = dsCondition.Tables[0];
            StringBuilder sql = new StringBuilder();
            sql.AppendLine("SELECT A.[" + keyColumn + "] INTO [" + tableName + "] FROM [" + masterTable + "] A WHERE 1=1");
            using (DbCommand cmd = db.GetSqlStringCommand(""))
            {
                cmd.Connection = conn;
                foreach (DataRow condition in conditions.Rows)
                {
                    string id = condition["ID"].ToString();
                    // The key "company" stands for the column Company_ID, as CentralCommon maps it.
                    string column = "A.[" + (id.Equals("company", StringComparison.OrdinalIgnoreCase) ? "Company_ID" : id) + "]";
                    switch (ConvertService.ConvertToInt(condition["ConditionType"]))
                    {
                        case 1:
                            if (condition["Data"].ToString() == " [空]")
                            {
                                sql.AppendLine("AND ISNULL(" + column + ", '') = ''");
                            }
                            else
                            {
                                sql.AppendLine("AND " + column + " = " + AddValue(db, cmd, condition["Data"]));
                            }
                            break;
                        case 4:
                            List<string> values = new List<string>();
                            string target = column;
                            foreach (DataRow value in dsCondition.Tables[conditions.TableName + "$" + id.ToLower() + "$"].Rows)
                            {
                                if (value[0].ToString() == " [空]")
                                {
                                    target = "ISNULL(" + column + ", '')";
                                    values.Add("''");
                                }
                                else
                                {
                                    values.Add(AddValue(db, cmd, value[0]));
                                }
                            }
                            sql.AppendLine("AND " + target + " IN (" + string.Join(", ", values) + ")");
                            break;
                    }
                }
                cmd.CommandText = sql.ToString();
                cmd.ExecuteNonQuery();
            }
            return tableName;
        }

        private static string AddValue(Database db, DbCommand cmd, object value)
        {
            string name = "@p" + cmd.Parameters.Count;
            db.AddInParameter(cmd, name, DbType.String, value);
            return name;
        }
    }
}
