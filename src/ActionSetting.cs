/*
 * Decides whether a module's action should be pushed to the central platform by reading
 * configuration tables in the database. The two-argument overload forwards to the three-argument
 * one and discards its rows. The three-argument overload and the string-action overload each call
 * CheckIsExistsTable first and answer false when their table is absent; otherwise they open their
 * own connection and query it. The enum-based path reads CentralActionSettingEnable and returns
 * the matching rows to the caller, while the string-based path reads a single value from
 * CentralActionSetting. Inputs are passed as SQL parameters, and each negative outcome is logged.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Common.Dal;

namespace Torvoza.Central
{
    public class ActionSetting
    {
        /// <summary>
        /// Convenience form for callers that only need the yes/no answer; the matched rows are
        /// thrown away.
        /// </summary>
        public static bool IsExecuteAction(String ModuleID, CentralActionEnum Cae)
        {
            DataTable dtOutParam;
            return IsExecuteAction(ModuleID, Cae, out dtOutParam);
        }

        /// <summary>
        /// Returns true when at least one enabled row matches the module and action, and dtDetail
        /// then holds those rows; dtDetail stays null when the table does not exist.
        /// </summary>
        public static bool IsExecuteAction(String ModuleID, CentralActionEnum Cae, out DataTable dtDetail)
        {
            dtDetail = null;
            Log.Instance.SaveLog("数据中台", "正在检查模块 [" + ModuleID + "]是否推送中台"); 
            //如果模块ID中包含前缀标记，则认为是ERP模块ID传递进来的推送参数
            Boolean bIsRegent = ModuleID.Contains("regent");
            // An ID containing "regent" is treated as an ERP module ID: the "regent_" prefix is
            // stripped and the query below filters on ModuleID. Any other ID is matched against
            // CentralID. For example, "regent_1001" becomes "1001" and is compared with
            // A.ModuleID.
            if (bIsRegent)
            {
                Log.Instance.SaveLog("数据中台", "正在检查模块 [" + ModuleID + "]是ERP模块ID");
                ModuleID = ModuleID.Replace("regent_", "");
            }


            // Checked before any query, using a separate connection, so that a database without
            // this table answers false instead of failing on the SELECT.
            if (!CheckIsExistsTable("CentralActionSettingEnable"))
            {
                Log.Instance.SaveLog("数据中台", "CentralActionSettingEnable 不存在，不推送");
                return false;
            }

            StringBuilder sql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            bool bResult = false;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                sql.Clear();
                // TEMP1 numbers the enabled, matching rows within each CentralID, and ROWID 1
                // keeps one ModuleID/CentralID pair per CentralID; the outer SELECT then returns
                // every row of the table carrying such a pair.
                sql.AppendLine("WITH TEMP1 AS");
                sql.AppendLine("(");
                sql.AppendLine("    SELECT ROW_NUMBER() OVER(PARTITION BY A.CentralID ORDER BY A.CentralID) ROWID,A.ModuleID,A.CentralID");
                sql.AppendLine("    FROM CentralActionSettingEnable A WITH (NOLOCK) ");
                sql.AppendLine("    WHERE 1=1");
                if (bIsRegent)
                {
                    
                    Log.Instance.SaveLog("判断模块是否推送中台", String.Format("ERP模块:{0}", ModuleID));
                    sql.AppendLine("AND A.ModuleID = @ModuleID ");
                }
                else
                {
                    Log.Instance.SaveLog("判断模块是否推送中台", String.Format("中台模块:{0}", ModuleID));
                    sql.AppendLine("AND A.CentralID = @ModuleID ");
                }
                // Any other enum value adds no Action filter, so rows for every action qualify.
                switch (Cae)
                {
                    case CentralActionEnum.Post:
                        sql.AppendLine(" AND A.Action = 'Post' ");
                        break;
                    case CentralActionEnum.UnPost:
                        sql.AppendLine(" AND A.Action = 'UnPost' ");
                        break;
                    default:
                        break;
                }
                sql.AppendLine(" AND A.Enable = 1");
                sql.AppendLine(")");

                sql.AppendLine("SELECT A.* ");
                sql.AppendLine("FROM CentralActionSettingEnable A");
                sql.AppendLine("INNER JOIN TEMP1 C ON A.ModuleID=C.ModuleID AND A.CentralID=C.CentralID AND C.ROWID=1");
                sql.AppendLine("WHERE 1 = 1  ");
                
                // The action and Enable filters are repeated because the join brings back all rows
                // of the chosen pairs, which would otherwise include other actions and disabled
                // rows.
                switch (Cae)
                {
                    case CentralActionEnum.Post:
                        sql.AppendLine(" AND A.Action = 'Post' ");
                        break;
                    case CentralActionEnum.UnPost:
                        sql.AppendLine(" AND A.Action = 'UnPost' ");
                        break;
                    default:
                        break;
                }
                sql.AppendLine(" AND A.Enable = 1");
                DbCommand cmdDetail = db.GetSqlStringCommand(sql.ToString());
                cmdDetail.Connection = conn;
                // One @ModuleID parameter serves both branches; its value is the stripped ID when
                // the prefix was present.
                db.AddInParameter(cmdDetail, "ModuleID", DbType.AnsiString, ModuleID);
                IDataReader objReader = db.ExecuteReader(cmdDetail);
                dtDetail = Task.ConvertDataReaderToDataTable(objReader);
                // Zero rows, or no table from the conversion, means nothing is pushed.
                if (dtDetail == null || !(dtDetail.Rows.Count > 0))
                {
                    Log.Instance.SaveLog("数据中台", "CentralActionSettingEnable 无记录或设置为 false，不推送!");
                    bResult = false;
                }
                else
                {
                    bResult = true;
                }

            }

            return bResult;
        }

        /// <summary>
        /// Looks up CentralActionSetting.Value for the central ID and action name and returns true
        /// only when that value converts to 1. A missing table, a missing row or any other value
        /// gives false; for example, Value 2 gives false.
        /// </summary>
        public static bool IsExecuteAction(String CentralID, String CentralAction)
        {
            Log.Instance.SaveLog("数据中台", "正在检查模块 [" + CentralID + "]是否推送中台"); 
            if (!CheckIsExistsTable("CentralActionSetting"))
            {
                Log.Instance.SaveLog("数据中台", "CentralActionSetting 表不存在，不推送!");
                return false;
            }

            StringBuilder sql = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            bool bResult = false;
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                sql.Clear();
                // ISNULL turns a NULL Value into 0, so a null or DBNull result below can only mean
                // that no row matched.
                sql.AppendLine("SELECT ISNULL(Value,0) AS Data ");
                sql.AppendLine("FROM CentralActionSetting A WITH (NOLOCK) ");
                sql.AppendLine("WHERE A.CentralID = @CentralID ");
                sql.AppendLine("AND A.Action = @CentralAction");
                DbCommand cmd = db.GetSqlStringCommand(sql.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "CentralID", DbType.AnsiString, CentralID);
                db.AddInParameter(cmd, "CentralAction", DbType.AnsiString, CentralAction);
                object objData = db.ExecuteScalar(cmd);
                if (objData == null || objData == DBNull.Value)
                {
                    Log.Instance.SaveLog("数据中台", "CentralActionSetting 无记录或为false，不推送!");
                    bResult = false;
                }
                else
                {
                    bResult = Convert.ToInt32(objData) == 1;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Queries SYSOBJECTS with type 'U', which covers user tables only, on a connection of its
        /// own. The result is true only when the count is exactly 1.
        /// </summary>
        private static bool CheckIsExistsTable(String TableName)
        {
            bool bResult = false;
            Database db = DatabaseService.NewDatabase();
            StringBuilder sql = new StringBuilder();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                sql.Length = 0;
                sql.AppendLine("SELECT COUNT(*) ");
                sql.AppendLine("FROM SYSOBJECTS A ");
                sql.AppendLine("WHERE A.Name = @TableName AND A.Type = 'U' ");
                DbCommand cmd = db.GetSqlStringCommand(sql.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "@TableName", DbType.AnsiString, TableName);
                bResult = ConvertService.ConvertToInt(cmd.ExecuteScalar()) == 1;
            }
            return bResult;
        }
    }
}
