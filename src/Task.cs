/*
 * Records sync tasks in the Task table for business bills and master records that were added,
 * updated or deleted, so another process can push them to the target applications listed in
 * CentralTargetAppSetting. Each AddTask overload checks the configured API base address and the
 * action settings, maps the task type to a post or unpost action, and loads enabled targets
 * through GetCentralInfo. It then drops targets whose condition groups reject the bill by
 * customer, warehouse or supply rights, and writes one Task row per remaining target in a single
 * INSERT inside the caller's transaction. The methods come in two parallel sets running the same
 * SQL: one over Enterprise Library Database, DbConnection and DbTransaction, and one over
 * DataAccess and IDbTransaction. DataTable overloads fan a changed table out into one call per
 * row, PostTask queues Add tasks for every key of a mapped source table, and GetCentralDetail
 * returns the targets a given customer, warehouse or supplier may reach.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Regent.DB;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Eip.DAL.Controls;
using Newtonsoft.Json;
using RestSharp;
using Torvoza.Common.Dal;


namespace Torvoza.Central
{
    /// <summary>
    /// 中台任务
    /// </summary>
    public class Task
    {
        /// <summary>
        /// Maps the enum to "Add", "Update" or "Delete" and delegates to the string overload below.
        /// That overload lowercases the value only for its switch, so this capitalised form is what
        /// ends up stored in Task_Type.
        /// </summary>
        public static int AddTask(Database db, DbConnection conn, DbTransaction trans, string billType, string billID, TaskType taskType)
        {
            return AddTask(db, conn, trans, billType, billID, TaskTypeToString(taskType));
        }

        /// <summary>
        /// 添加中台任务
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="billType"></param>
        /// <param name="billID"></param>
        /// <param name="taskType">任务类型</param>
        /// <returns></returns>
        public static int AddTask(Database db, DbConnection conn, DbTransaction trans, string billType, string billID, string taskType)
        {
            //获取中台基础地址
            var centralApiAddress = CentralAPI.GetOptions("CentralApiAddress");
            // The address is only checked, not used further in this method. The "#Null#" value
            // from GetOptions and a blank or whitespace-only address both stop the method with a
            // log entry and a return of 0, so no tasks are queued when the API is not configured.
            if (centralApiAddress == "#Null#" || string.IsNullOrEmpty(centralApiAddress.Trim()))
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("数据中台", "中台基础地址为空.");
                return 0;
            }

            var strAction = string.Empty;
            var IsExeAction = false;
            // Lowercasing makes "Add", "add" and "ADD" equivalent. Add and update always become a
            // post, and delete depends on the settings checks below. Any other string leaves
            // IsExeAction false, so the method returns 0 before touching the database again.
            switch (taskType.ToLower())
            {
                case "add":
                case "update":
                    strAction = "post";
                    IsExeAction = ActionSetting.IsExecuteAction(billType, CentralActionEnum.Post);
                    break;
                case "delete":
                    // A delete is queued as a post when CheckBillTypeOnlyAction finds exactly one
                    // CentralActionSetting row for the resolved central ID. Otherwise it becomes
                    // an unpost, except for bill types listed in IsBillType, which are never
                    // unposted. Example: "Delete" for BILLTYPE_PURCHASE without a single matching
                    // setting row reaches IsBillType, which returns true, so IsExeAction stays
                    // false and 0 is returned.
                    if (CheckBillTypeOnlyAction(db, conn, trans, billType))
                    {  
                        //普通单据删除时,则添加或修改任务表
                        strAction = "post";
                        IsExeAction = ActionSetting.IsExecuteAction(billType, CentralActionEnum.Post);
                    }
                    else
                    {
                        //中台单据删除时,则反审任务表
                        if (IsBillType(billType))//如果是单据就不进行反审
                        {
                            IsExeAction = false;//反审条件都是不允许

                        }
                        else
                        {
                            // Only types outside the IsBillType list reach here, and whether the
                            // unpost runs still depends on the UnPost action setting for billType.
                            strAction = "unpost";
                            IsExeAction = ActionSetting.IsExecuteAction(billType, CentralActionEnum.UnPost);
                        }
                    }
                    break;
                default:
                    break;
            }
            // Returning here skips all further database reads. The caller gets 0 just as it would
            // when no target passes the filters, so 0 alone does not tell the two cases apart.
            if(IsExeAction==false)
                return 0;




            // One builder is reused for every SQL text below, and each use starts with Clear, so
            // building a text and executing it must stay paired.
            var sb = new StringBuilder();

            // Reads the enabled targets for this bill type and action on the caller's connection
            // and transaction. Each returned row is one target application with its AppKey.
            DataTable dtCenterInfo = GetCentralInfo(db, conn, trans, billType, strAction);   
            int taskID = 0;
            if (dtCenterInfo == null || dtCenterInfo.Rows.Count <= 0)
                return taskID;

            //数据库改为每个业务单据只能对一个应用进行推送
            var taskValues = new StringBuilder();
            // taskValues collects one VALUES tuple per accepted target, each starting with a
            // comma, and taskTargets keeps the matching CentralID and AppKey pair. The list index
            // is the suffix that ties a tuple to its two numbered parameters.
            var taskTargets = new List<string[]>();
            // The condition-set and condition lookups and the rights-table helpers run on this
            // separate connection outside the caller's transaction, while the final rights check
            // and the INSERT use conn and trans. The connection is closed when the using block
            // ends, after the INSERT has run.
            using (DbConnection newConn = db.CreateConnection())
            {
                // Opened once and reused for every target row and every rights-helper call in the
                // loop.
                newConn.Open();

                // Each row is one combination of module, central ID, action and target app, and it
                // is either accepted into taskValues or skipped by the condition check.
                foreach (DataRow dr in dtCenterInfo.Rows)
                {
                    // Values are read with ToString, so a DBNull in any of these columns becomes
                    // an empty string.
                    string moduleID = dr["ModuleID"].ToString();
                    string centralId = dr["CentralID"].ToString();
                    string action = dr["Action"].ToString();
                    string targetApp = dr["TargetApp"].ToString();
                    var dtCentralActionSettingConditionSet = default(DataTable);

                    // Condition groups depend only on the module, not on the target app. Each
                    // group row names a GroupID, an entity Type, and the bill table plus the two
                    // columns that link a bill to that entity.
                    sb.Clear();
                    sb.AppendLine("SELECT A.[ModuleID], A.[GroupID],A.[Type],A.[TableName],A.[ColumnName],A.[BillColumnName]");
                    sb.AppendLine("FROM CentralActionSettingConditionSet A WITH (NOLOCK) ");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine("AND A.ModuleID=@ModuleID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = newConn;
                        db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, moduleID);
                        dtCentralActionSettingConditionSet = db.ExecuteDataSet(cmd).Tables[0];
                    }

                    // Set when a condition group rejects the bill for this target, and reset for
                    // every target row.
                    var ifSkipUpdate = false;
                    var dtCentralActionSettingCondition = default(DataTable);
                    // A module without condition groups accepts every target. So does a target
                    // that has groups but no condition values, as checked below.
                    if (null != dtCentralActionSettingConditionSet && dtCentralActionSettingConditionSet.Rows.Count > 0)
                    {
                        // Condition values are specific to this module, central ID, action and
                        // target app, and are matched to the groups above by GroupID.
                        sb.Clear();
                        sb.AppendLine("SELECT A.GroupID,A.[FieldName], A.[Value]");
                        sb.AppendLine("FROM CentralActionSettingCondition A WITH (NOLOCK) ");
                        sb.AppendLine("WHERE 1=1");
                        sb.AppendLine("AND A.ModuleID=@ModuleID");
                        sb.AppendLine("AND A.CentralID=@CentralID");
                        sb.AppendLine("AND A.Action=@Action");
                        sb.AppendLine("AND A.TargetApp=@TargetApp");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = newConn;
                            db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, moduleID);
                            db.AddInParameter(cmd, "CentralID", DbType.AnsiString, centralId);
                            db.AddInParameter(cmd, "Action", DbType.AnsiString, action);
                            db.AddInParameter(cmd, "TargetApp", DbType.AnsiString, targetApp);
                            dtCentralActionSettingCondition = db.ExecuteDataSet(cmd).Tables[0];
                        }

                        if (null != dtCentralActionSettingCondition && dtCentralActionSettingCondition.Rows.Count > 0)
                        {
                            // Every group that has at least one value for this target must pass,
                            // and the first failing group ends the loop. A group with no matching
                            // values is ignored and does not block the target.
                            foreach (DataRow drCentralActionSettingConditionSet in dtCentralActionSettingConditionSet.Rows)
                            {
                                var intGroupID = ConvertService.ConvertToInt(drCentralActionSettingConditionSet["GroupID"]);
                                // The query is deferred, so Count() and ConvertDataSet each
                                // enumerate the condition rows again. A group with no match is
                                // skipped.
                                var rows = dtCentralActionSettingCondition.AsEnumerable().Where(a => ConvertService.ConvertToInt(a["GroupID"]) == intGroupID);
                                if (rows.Count() > 0)
                                {
                                    var tableName = drCentralActionSettingConditionSet["TableName"].ToString();
                                    var columnName = drCentralActionSettingConditionSet["ColumnName"].ToString();
                                    var billColumnName = drCentralActionSettingConditionSet["BillColumnName"].ToString();
                                    // The lowercased Type selects the entity: "customer",
                                    // BILLTYPE_WAREHOUSE (whose value is "warehouse"), or the
                                    // literal "supply". That last one is not BILLTYPE_SUPPLY,
                                    // whose value is "supplier".
                                    var typeValue = drCentralActionSettingConditionSet["Type"].ToString().ToLower();

                                    var customRightTableName = string.Empty;
                                    var columnNameValue = string.Empty;
                                    // ConvertDataSet packs the group's condition rows, which are
                                    // then handed to the matching rights helper. The string the
                                    // helper returns is used below as the name of a table holding
                                    // the allowed Customer_ID, Warehouse_No or Supply_No values.
                                    var ds = CentralCommon.ConvertDataSet(typeValue, typeValue, rows, string.Empty);
                                    switch (typeValue)
                                    {
                                        case "customer":
                                            {
                                                columnNameValue = "Customer_ID";
                                                // The same two trailing true arguments are passed to
                                                // all three rights helpers here and in the other
                                                // overloads.
                                                customRightTableName = Customer.GetCustomerTableCustomRight(db, newConn, ds, true, true);
                                                break;
                                            }
                                        case BILLTYPE_WAREHOUSE:
                                            {
                                                columnNameValue = "Warehouse_No";
                                                customRightTableName = Warehouse.GetWarehouseTableCustomRight(db, newConn, ds, true, true);
                                                break;
                                            }
                                        case "supply":
                                            {
                                                columnNameValue = "Supply_No";
                                                customRightTableName = Supply.GetSupplyTableCustomRight(db, newConn, ds, true, true);
                                                break;
                                            }
                                        default:
                                            break;
                                    }

                                    // The check asks whether the bill references at least one
                                    // allowed entity. It finds the bill in tableName by
                                    // billColumnName and joins that row's columnName value to the
                                    // rights table. For instance, a group set to tableName
                                    // Purchase, billColumnName PurchaseID and columnName
                                    // Warehouse_No passes when that bill's warehouse is in the
                                    // warehouse rights table.
                                    sb.Clear();
                                    sb.AppendLine("SELECT 1");
                                    sb.AppendLine("FROM [" + customRightTableName + "] A");
                                    sb.AppendLine("WHERE 1=1");
                                    // Table and column names come from the condition-set row and
                                    // the rights helper and are placed in the SQL text inside
                                    // brackets, because identifiers cannot be passed as
                                    // parameters. Only the bill ID is a parameter.
                                    sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tableName + "] CA WHERE CA.[" + billColumnName + "]=@BillID AND CA.[" + columnName + "]=A.[" + columnNameValue + "])");
                                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                                    {
                                        // Runs on the caller's connection and transaction, so it
                                        // sees bill rows written earlier in that same transaction.
                                        cmd.Connection = conn;
                                        cmd.Transaction = trans;
                                        db.AddInParameter(cmd, "BillID", DbType.AnsiString, billID);
                                        var result = cmd.ExecuteScalar();
                                        // ExecuteScalar gives the first column of the first row,
                                        // or null when no row matches. Null or any value other
                                        // than 1 rejects this target.
                                        if (null == result || ConvertService.ConvertToInt(result) != 1)
                                        {
                                            ifSkipUpdate = true;
                                            // Leaving the group loop here means later groups are
                                            // not checked once the target is rejected.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A rejected target adds nothing, and the remaining target rows are still
                    // checked.
                    if (ifSkipUpdate)
                        continue;

                    // The tuple suffix is the number of targets accepted so far, not the row
                    // position. Example: with three target rows where the second is rejected, the
                    // tuples use @Target_Type0/@Receiver_App_Key0 and
                    // @Target_Type1/@Receiver_App_Key1, matching taskTargets indexes 0 and 1.
                    var receiverAppKey = dr["AppKey"].ToString();
                    taskValues.AppendLine(",(@Task_Type,@Target_Type" + taskTargets.Count + ", @Target_ID, @Grouping,@Receiver_App_Key" + taskTargets.Count + ")");
                    taskTargets.Add(new string[] { centralId, receiverAppKey });
                }

                // Skipped when no target was accepted, which leaves taskID at 0.
                if (taskValues.Length > 0)
                {
                    var sql = "INSERT INTO Task(Task_Type, Target_Type, Target_ID, [Grouping],[Receiver_App_Key]) \r\n" +
                        "                VALUES ";
                    // Drops the comma in front of the first tuple. Example: ",(…0)" newline
                    // ",(…1)" becomes "(…0)" newline ",(…1)", a valid multi-row VALUES list.
                    taskValues.Remove(0, 1);
                    sb.Clear();
                    sb.AppendLine(sql + taskValues.ToString());
                    // SCOPE_IDENTITY() returns the last identity value generated in this scope.
                    // With several tuples, the ID returned belongs to the last inserted Task row
                    // only.
                    sb.AppendLine("SELECT SCOPE_IDENTITY()");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        // Task_Type, Target_ID and Grouping are shared by every tuple. Target_Type
                        // and Receiver_App_Key are numbered per tuple in the loop below.
                        db.AddInParameter(cmd, "Task_Type", DbType.AnsiString, taskType);
                        db.AddInParameter(cmd, "Target_ID", DbType.AnsiString, billID);
                        // Grouping is always an empty string for tasks created here.
                        db.AddInParameter(cmd, "Grouping", DbType.AnsiString, "");
                        // Adds @Target_Type{i} and @Receiver_App_Key{i} for each accepted target,
                        // matching the suffixes used when the tuples were built.
                        for (int i = 0; i < taskTargets.Count; i++)
                        {
                            db.AddInParameter(cmd, "Target_Type" + i, DbType.AnsiString, taskTargets[i][0]);
                            db.AddInParameter(cmd, "Receiver_App_Key" + i, DbType.AnsiString, taskTargets[i][1]);
                        }
                        taskID = ConvertService.ConvertToInt(cmd.ExecuteScalar());
                    }
                }
            }
            
            // Holds the identity of the last inserted Task row, or 0 when the settings, the
            // targets or the conditions left nothing to insert.
            return taskID;
        }

        /// <summary>
        /// Same enum-to-string mapping as above, delegating to the DataAccess string overload,
        /// which stores the capitalised value as Task_Type.
        /// </summary>
        public static int AddTask(DataAccess da, IDbTransaction trans, string billType, string billID, TaskType taskType)
        {
            return AddTask(da, trans, billType, billID, TaskTypeToString(taskType));
        }


        /// <summary>
        /// 添加到中台任务
        /// </summary>
        /// <returns>添加成功返回指示符 </returns>
        public static int AddTask(DataAccess da, IDbTransaction trans, string billType, string billID, string taskType)
        {
            //获取中台基础地址
            var centralApiAddress = CentralAPI.GetOptions("CentralApiAddress");
            // Unlike the Database overload, a missing or "#Null#" address returns 0 here without
            // writing a log entry.
            if (centralApiAddress == "#Null#" || string.IsNullOrEmpty(centralApiAddress.Trim()))
            {
                return 0;
            }

            var strAction = string.Empty;
            var IsExeAction = false;
            // Same action selection as the Database overload, but CheckBillTypeOnlyAction and
            // GetCentralInfo run through DataAccess on da.Connection with trans.
            switch (taskType.ToLower())
            {
                case "add":
                case "update":
                    strAction = "post";
                    IsExeAction = ActionSetting.IsExecuteAction(billType, CentralActionEnum.Post);
                    break;
                case "delete":
                    //普通单据删除时,则添加或修改任务表
                    if (CheckBillTypeOnlyAction(da, trans, billType))
                    {
                        strAction = "post";
                        IsExeAction = ActionSetting.IsExecuteAction(billType, CentralActionEnum.Post);
                    }
                    else
                    {
                        //中台单据删除时,则反审任务表
                        if (IsBillType(billType))//如果是单据就不进行反审
                        {
                            IsExeAction = false;//反审条件都是不允许
                        }
                        else
                        {
                            strAction = "unpost";
                            IsExeAction = ActionSetting.IsExecuteAction(billType, CentralActionEnum.UnPost);
                        }
                    }
                    break;
                default:
                    break;
            }
            // Logs the bill type and the push decision (yes or no) on every call that gets this
            // far, including calls that stop right after.
            Common.Dal.Log.Instance.SaveLog("判断是否允许推送", "模块名称:" + billType + ",是否推送:" + ((IsExeAction == true) ? "是" : "否"));
            if (IsExeAction == false)
                return 0;

            var sb = new StringBuilder();
            // Targets are read within the caller's transaction.
            DataTable dtCenterInfo = GetCentralInfo(da, trans, billType, strAction);
            int taskID = 0;
            // As in the Database overload, no targets means 0 is returned before any extra
            // connection is opened.
            if (dtCenterInfo == null || dtCenterInfo.Rows.Count <= 0)
                return taskID;

            //数据库改为每个业务单据只能对一个应用进行推送
            var db = DatabaseService.NewDatabase();
            // Same tuple and parameter bookkeeping as the Database overload: one comma-led tuple
            // and one CentralID/AppKey pair per accepted target.
            var taskValues = new StringBuilder();
            var taskTargets = new List<string[]>();
            // db and this connection feed only the rights-table helpers, which take a Database and
            // a DbConnection. Every SQL command in this method itself goes through da.Connection
            // and trans.
            using (DbConnection newConn = db.CreateConnection())
            {
                newConn.Open();

                foreach (DataRow dr in dtCenterInfo.Rows)
                {
                    string moduleID = dr["ModuleID"].ToString();
                    string centralId = dr["CentralID"].ToString();
                    string action = dr["Action"].ToString();
                    string targetApp = dr["TargetApp"].ToString();
                    var dtCentralActionSettingConditionSet = default(DataTable);


                    // Unlike the Database overload, the condition queries here run on the caller's
                    // connection and transaction.
                    sb.Clear();
                    sb.AppendLine("SELECT A.[ModuleID], A.[GroupID],A.[Type],A.[TableName],A.[ColumnName],A.[BillColumnName]");
                    sb.AppendLine("FROM CentralActionSettingConditionSet A  WITH (NOLOCK) ");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine("AND A.ModuleID=@ModuleID");
                    var pars = new IDataParameter[]{
                        da.AddParameter("@ModuleID", DataAccess.DataType.Varchar, 50),
                    };
                    pars[0].Value = moduleID;
                    var cmdSt = new DataAccess.CommandStruct()
                    {
                        CommandText = sb.ToString(),
                        CommandType = CommandType.Text,
                        Parameters = pars
                    };
                    // ConvertDataReaderToDataTable reads and then closes the reader. The reader
                    // must be closed before the next command runs on da.Connection, since without
                    // multiple active result sets a connection allows only one open reader.
                    var readerConditionSet = da.NewCommand(cmdSt, da.Connection, trans).ExecuteReader();
                    dtCentralActionSettingConditionSet = ConvertDataReaderToDataTable(readerConditionSet);
                    var ifSkipUpdate = false;
                    var dtCentralActionSettingCondition = default(DataTable);
                    // As above, having no condition groups, or no values for this target, means
                    // the target is accepted.
                    if (null != dtCentralActionSettingConditionSet && dtCentralActionSettingConditionSet.Rows.Count > 0)
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT A.GroupID,A.[FieldName], A.[Value]");
                        sb.AppendLine("FROM CentralActionSettingCondition A WITH (NOLOCK) ");
                        sb.AppendLine("WHERE 1=1");
                        sb.AppendLine("AND A.ModuleID=@ModuleID");
                        sb.AppendLine("AND A.CentralID=@CentralID");
                        sb.AppendLine("AND A.Action=@Action");
                        sb.AppendLine("AND A.TargetApp=@TargetApp");

                        // All four filter values are bound as Varchar(50).
                        var pars1 = new IDataParameter[]{
                            da.AddParameter("@ModuleID", DataAccess.DataType.Varchar, 50),
                            da.AddParameter("@CentralID", DataAccess.DataType.Varchar, 50),
                            da.AddParameter("@Action", DataAccess.DataType.Varchar, 50),
                            da.AddParameter("@TargetApp", DataAccess.DataType.Varchar, 50),
                        };
                        pars1[0].Value = moduleID;
                        pars1[1].Value = centralId;
                        pars1[2].Value = action;
                        pars1[3].Value = targetApp;
                        var cmdSt1 = new DataAccess.CommandStruct()
                        {
                            CommandText = sb.ToString(),
                            CommandType = CommandType.Text,
                            Parameters = pars1
                        };
                        var readerCondition = da.NewCommand(cmdSt1, da.Connection, trans).ExecuteReader();
                        dtCentralActionSettingCondition = ConvertDataReaderToDataTable(readerCondition);

                        if (null != dtCentralActionSettingCondition && dtCentralActionSettingCondition.Rows.Count > 0)
                        {
                            // Same group loop as the Database overload: each group with values for
                            // this target must pass, the first failure rejects the target, and
                            // groups without values are ignored.
                            foreach (DataRow drCentralActionSettingConditionSet in dtCentralActionSettingConditionSet.Rows)
                            {
                                var intGroupID = ConvertService.ConvertToInt(drCentralActionSettingConditionSet["GroupID"]);
                                var rows = dtCentralActionSettingCondition.AsEnumerable().Where(a => ConvertService.ConvertToInt(a["GroupID"]) == intGroupID);
                                if (rows.Count() > 0)
                                {
                                    var tableName = drCentralActionSettingConditionSet["TableName"].ToString();
                                    var columnName = drCentralActionSettingConditionSet["ColumnName"].ToString();
                                    var billColumnName = drCentralActionSettingConditionSet["BillColumnName"].ToString();
                                    var typeValue = drCentralActionSettingConditionSet["Type"].ToString().ToLower();

                                    var customRightTableName = string.Empty;
                                    var columnNameValue = string.Empty;
                                    // The rights helpers receive db and newConn, not da, so the
                                    // rights table is built on the separate connection, while the
                                    // EXISTS query below is issued through da.Connection.
                                    var ds = CentralCommon.ConvertDataSet(typeValue, typeValue, rows, string.Empty);
                                    switch (typeValue)
                                    {
                                        case "customer":
                                            {
                                                columnNameValue = "Customer_ID";
                                                customRightTableName = Customer.GetCustomerTableCustomRight(db, newConn, ds, true, true);
                                                break;
                                            }
                                        case BILLTYPE_WAREHOUSE:
                                            {
                                                columnNameValue = "Warehouse_No";
                                                customRightTableName = Warehouse.GetWarehouseTableCustomRight(db, newConn, ds, true, true);
                                                break;
                                            }
                                        case "supply":
                                            {
                                                columnNameValue = "Supply_No";
                                                customRightTableName = Supply.GetSupplyTableCustomRight(db, newConn, ds, true, true);
                                                break;
                                            }
                                        default:
                                            break;
                                    }

                                    // Same EXISTS check as in the Database overload. Here it runs
                                    // through da.Connection with trans, so it also sees rows
                                    // written earlier in the caller's transaction.
                                    sb.Clear();
                                    sb.AppendLine("SELECT 1");
                                    sb.AppendLine("FROM [" + customRightTableName + "] A");
                                    sb.AppendLine("WHERE 1=1");
                                    sb.AppendLine("AND EXISTS(SELECT 1 FROM [" + tableName + "] CA WHERE CA.[" + billColumnName + "]=@BillID AND CA.[" + columnName + "]=A.[" + columnNameValue + "])");


                                    var pars2 = new IDataParameter[]{
                                        da.AddParameter("@BillID", DataAccess.DataType.Varchar, 50),
                                    };
                                    // The bill ID is bound as Varchar(50).
                                    pars2[0].Value = billID;
                                    var cmdSt2 = new DataAccess.CommandStruct()
                                    {
                                        CommandText = sb.ToString(),
                                        CommandType = CommandType.Text,
                                        Parameters = pars2
                                    };
                                    // A null scalar (no allowed entity referenced) or any value
                                    // other than 1 rejects this target and stops checking further
                                    // groups.
                                    var result =da.NewCommand(cmdSt2,da.Connection,trans).ExecuteScalar();
                                    if (null == result || ConvertService.ConvertToInt(result) != 1)
                                    {
                                        ifSkipUpdate = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (ifSkipUpdate)
                        continue;

                    var receiverAppKey = dr["AppKey"].ToString();
                    // Suffixes count accepted targets only, so the numbered parameters added later
                    // line up with taskTargets indexes.
                    taskValues.AppendLine(",(@Task_Type,@Target_Type" + taskTargets.Count + ", @Target_ID, @Grouping,@Receiver_App_Key" + taskTargets.Count + ")");
                    taskTargets.Add(new string[] { centralId, receiverAppKey });
                }

                // Builds and runs the same multi-row INSERT as the Database overload. The result
                // is the identity of the last inserted row, or 0 when nothing was accepted.
                if (taskValues.Length > 0)
                {
                    var sql = "INSERT INTO Task(Task_Type, Target_Type, Target_ID, [Grouping],[Receiver_App_Key]) \r\n" +
                        "                VALUES ";
                    taskValues.Remove(0, 1);
                    sb.Clear();
                    sb.AppendLine(sql + taskValues.ToString());
                    sb.AppendLine("SELECT SCOPE_IDENTITY()");

                    // Task_Type, Target_ID and each Target_Type are Varchar(50); Grouping and each
                    // Receiver_App_Key are Varchar(100). The list starts with the three shared
                    // parameters and gains two per target.
                    var cmdSt = new DataAccess.CommandStruct();
                    var pars = new List<IDataParameter>{
                        da.AddParameter("@Task_Type", DataAccess.DataType.Varchar, 50),
                        da.AddParameter("@Target_ID", DataAccess.DataType.Varchar, 50),
                        da.AddParameter("@Grouping", DataAccess.DataType.Varchar, 100),
                    };
                    // Task_Type keeps the caller's casing, so the enum overload stores "Add",
                    // "Update" or "Delete".
                    pars[0].Value = taskType;
                    pars[1].Value = billID;
                    pars[2].Value = "";
                    for (int i = 0; i < taskTargets.Count; i++)
                    {
                        var parTargetType = da.AddParameter("@Target_Type" + i, DataAccess.DataType.Varchar, 50);
                        parTargetType.Value = taskTargets[i][0];
                        pars.Add(parTargetType);
                        var parAppKey = da.AddParameter("@Receiver_App_Key" + i, DataAccess.DataType.Varchar, 100);
                        parAppKey.Value = taskTargets[i][1];
                        pars.Add(parAppKey);
                    }

                    cmdSt.CommandText = sb.ToString();
                    cmdSt.Parameters = pars.ToArray();
                    cmdSt.CommandType = CommandType.Text;
                    // The insert runs inside the caller's transaction, so these Task rows are gone
                    // if that transaction rolls back.
                    taskID = ConvertService.ConvertToInt(da.NewCommand(cmdSt, da.Connection, trans).ExecuteScalar());
                }
            }

            // Last inserted ID, or 0, as in the Database overload.
            return taskID;
        }

        /// <summary>
        /// 检查单据是否进行中心操作
        /// </summary>
        /// <param name="da"></param>
        /// <param name="trans"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        public static bool CheckBillTypeOnlyAction(DataAccess da, IDbTransaction trans, string billType)
        {
            // Resolves the central ID for billType and reports whether CentralActionSetting holds
            // exactly one row for it. AddTask uses true to queue a delete as a post and false to
            // take the unpost path. Example: with two setting rows for the same CentralID the
            // count is 2 and the result is false.
            var sb = new StringBuilder();

            var cmdSt = new DataAccess.CommandStruct();

            // A bill type carrying the module prefix is looked up by ModuleID; any other bill type
            // is used as the CentralID directly.
            string strCentralID = GetCentralID(da, trans, billType);

            sb.Clear();
            // Counts all setting rows for the central ID, regardless of module or action.
            sb.AppendLine(" SELECT COUNT(1)  ");
            sb.AppendLine(" FROM CentralActionSetting WITH (NOLOCK) ");
            sb.AppendLine(" WHERE CentralID = @Target_Type");
            var pars1 = new IDataParameter[]{
                da.AddParameter("@Target_Type", DataAccess.DataType.Varchar, 50),
            };
            pars1[0].Value = strCentralID;
            cmdSt.CommandText = sb.ToString();
            cmdSt.Parameters = pars1;
            cmdSt.CommandType = CommandType.Text;

            // Zero rows and two or more rows both give false.
            return ConvertService.ConvertToInt(da.NewCommand(cmdSt, da.Connection, trans).ExecuteScalar()) == 1 ? true : false;
        }

        /// <summary>
        /// 检查单据是否进行中心操作
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="billType"></param>
        /// <returns></returns>
        public static bool CheckBillTypeOnlyAction(Database db, DbConnection conn, DbTransaction trans, string billType)
        {
            // Database counterpart of the method above. The count query here has no NOLOCK hint
            // and runs through db.ExecuteScalar with trans.
            var sb = new StringBuilder();

            string strCentralID = GetCentralID(db, conn, trans, billType);

            sb.Clear();
            sb.AppendLine(" SELECT COUNT(1)");
            sb.AppendLine(" FROM CentralActionSetting");
            sb.AppendLine(" WHERE CentralID = @Target_Type");

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;
            cmd.Transaction = trans;
            db.AddInParameter(cmd, "Target_Type", DbType.AnsiString, strCentralID);

            // The scalar is converted to int and compared with 1, as in the DataAccess overload.
            return ConvertService.ConvertToInt(db.ExecuteScalar(cmd, trans)) == 1 ? true : false;
        }

        /// <summary>
        /// 判断是否单据
        /// </summary>
        /// <param name="billType"></param>
        /// <returns></returns>
        public static bool IsBillType(string billType)
        {
            // Returns true for the bill types listed below and false for everything else. False
            // cases include the master-data types and some bill constants not listed, such as
            // BILLTYPE_WARE_BALANCE, BILLTYPE_CUST_BALANCE, BILLTYPE_TOKENCOIL and
            // BILLTYPE_VIPGRADE. The match is an exact, case-sensitive string comparison.
            // BILLTYPE_CCHARGES has the same value as BILLTYPE_CHARGE, so it also returns true.
            // AddTask calls this only on the delete path to block an unpost.
            bool result = false;
            switch (billType)
            {
                //单据数据列表
                case BILLTYPE_PURCHASE://wpurchase 采购订单
                case BILLTYPE_ARRIVAL://wall 采购收货通知单
                case BILLTYPE_PURECEIPT://wall 采购入库
                case BILLTYPE_PURENOTICE://wpurenotice采购入库通知单
                case BILLTYPE_PURETURN://wpurchasertn 采购退货
                case BILLTYPE_ORDER://orderfutures 采购就单
                case BILLTYPE_SORTING://wsorting 配货通知单
                case BILLTYPE_WAREOUT://前置仓发货
                case BILLTYPE_APPLYOUT://applyout 仓库调拨申请
                case BILLTYPE_WARELOADOUT://wmoveout 仓库调拨
                case BILLTYPE_WARELOADIN://wmovein 仓库调拨
                case BILLTYPE_WARERECEIVERETURN://退仓指引
                case BILLTYPE_CHECK://pos 销售 
                case BILLTYPE_REGENT_MYREGENT_CHECK://shopcheck01  门店 1.1 销售 
                case BILLTYPE_REGENT_MYREGENT_CHECK2://shopcheck02 门店 1.2 销售 
                case BILLTYPE_RENOTICE://renotice 批发轻零售订货
                case BILLTYPE_SHOPDEALERETURN://cshoprtn 批发退货
                case BILLTYPE_SHOPRECEIVE://crecive 门店直接收货
                case BILLTYPE_SHOPAPPLYOUT://shopapplyout 门店 调拨申请
                case BILLTYPE_SHOPLOADOUT://cmoveout 门店调拨单
                case BILLTYPE_SHOPLOADIN://cmovein 门店调拨单
                case BILLTYPE_SHOPARRIVALBYSUPPLY://shoparrivalbysupply 门店采购通知单  
                case BILLTYPE_SHOPRECEIVEBYSUPPLY://shopreceivebysupply 门店采购入库单 
                case BILLTYPE_SHOPRENOTICEBYSUPPLY://shoprenoticebysupply 门店采购入库通知单
                case BILLTYPE_SHOPRETURNBYSUPPLY://shopreturnbysupply 门店采购退货单
                case BILLTYPE_CHECKORDER://checkorder 销售预订单
                case BILLTYPE_PDSTOCK://wpdstock 盘点抬头
                case BILLTYPE_BALANCE://cbalance 调仓
                case BILLTYPE_VIPADDINTEGRAL://积分调整
                case BILLTYPE_VIPADDVALUE://储值调整
                case BILLTYPE_CHARGE://收款单
                case BILLTYPE_RETAILCHARGE://零售收款单
                case BILLTYPE_RETURNRECEIPT://退款单
                case BILLTYPE_SUBSCRIPTION://subscription
                case BILLTYPE_CREDITAPPLY://creditshort
                case BILLTYPE_PAYABLECHARGE://应付款单
                case BILLTYPE_PAYMENT://应付款付款单
                case BILLTYPE_KS_DELIVERY://快送出库单推送单wout_kuaisong
                case BILLTYPE_KS_RETURNBYOFFLINE:
                case BILLTYPE_KS2_RETAILORDERSEND:
                case BILLTYPE_O2OSORTING://o2o配货单wsorting_o2o

                    // Logged only for matches; a false result writes nothing.
                    Common.Dal.Log.Instance.SaveLog("判断是否单据", "是");
                    result = true;
                    break;
            }

            return result;
        }



        #region Protected Methods

        /// <summary>
        /// 任务类型枚举
        /// </summary>
        public enum TaskType
        {
            /// <summary>
            /// The numeric values are not used by this class. TaskTypeToString turns each member
            /// into the string that AddTask stores.
            /// </summary>
            Add = 0, Update = 1, Delete = 2
        }


        /// <summary>
        /// 任务类型转换string形式
        /// </summary>
        /// <param name="taskType">任务类型</param>
        /// <returns></returns>
        private static string TaskTypeToString(TaskType taskType)
        {
            // A value outside the three members, such as one produced by casting an int, yields an
            // empty string. AddTask's switch does not match it, so no task is queued.
            switch (taskType)
            {
                case TaskType.Add:
                    return "Add";
                case TaskType.Update:
                    return "Update";
                case TaskType.Delete:
                    return "Delete";
                default:
                    return "";
            }
        }

        #endregion

        /// <summary>
        /// These values serve two roles. A bill type without the module prefix is used directly as
        /// the CentralID in the settings lookups and so becomes the stored Target_Type. A bill type
        /// with the prefix has it removed and is looked up as a ModuleID. IsBillType, the
        /// condition-type switch and PostTask compare against these values. BILLTYPE_CCHARGES and
        /// BILLTYPE_CHARGE share the value "charge".
        /// </summary>
        public const string BILLTYPE_DICT_BRAND = "brand";
        //品类		DictCategory	基础表-可引用
        public const string BILLTYPE_DICT_CATEGORY = "category";
        //大类		DictCategory	基础表-可引用
        public const string BILLTYPE_DICT_CATEGORY2 = "bigCategory";
        //范围		DictRange	基础表-可引用
        public const string BILLTYPE_DICT_RANGE = "range";
        //款式 		DictPattern	基础表-可引用
        public const string BILLTYPE_DICT_PATTERN = "pattern";
        //项目名称		DictItem	基础表-可引用
        public const string BILLTYPE_DICT_ITEM = "item";
        //商品管理类型		DictAuthorisation	基础表-可引用
        public const string BILLTYPE_DICT_AUTHORISATION = "accredit";
        //性别		DictSex	基础表-可引用
        public const string BILLTYPE_DICT_SEX = "sex";
        //季别 		DictSeason	基础表-可引用
        public const string BILLTYPE_DICT_SEASON = "season";
        //年份				基础表-可引用
        public const string BILLTYPE_DICT_YEAR = "year";
        //成份属性		DictXingZhi	基础表-可引用
        public const string BILLTYPE_DICT_XINGZHI = "xingzhi";
        //计量单位		DictUnit	基础表-可引用
        public const string BILLTYPE_DICT_UNIT = "unit";
        //货期	DictGoodsDate	基础表-可引用
        public const string BILLTYPE_DICT_GOODSDATE = "goodsdate";
        //设计师	DictDesigner	基础表-可引用
        public const string BILLTYPE_DICT_DESIGNER = "designer";
        //面料	DictMaterial	基础表-可引用
        public const string BILLTYPE_DICT_MATERIAL = "material";
        //面料1	DictMaterial1	基础表-可引用
        public const string BILLTYPE_DICT_MATERIAL1 = "material1";
        //面料2	DictMaterial2	基础表-可引用
        public const string BILLTYPE_DICT_MATERIAL2 = "material2";
        //面料3	DictMaterial3	基础表-可引用
        public const string BILLTYPE_DICT_MATERIAL3 = "material3";
        //内部面料  DictInsideMaterial	基础表-可引用
        public const string BILLTYPE_DICT_INSIDEMATERIAL = "insideMaterial";
        //填充物  DictFillMaterial	基础表-可引用
        public const string BILLTYPE_DICT_FILLMATERIAL = "fillMaterial";
        //产地  DictProducingArea	基础表-可引用
        public const string BILLTYPE_DICT_PRODUCINGAREA = "producingArea";
        //执行标准  DictExecuteStandard	基础表-可引用
        public const string BILLTYPE_DICT_EXECUTESTANDARD = "executeStandard";
        //颜色 		DictColor	基础表-可引用
        public const string BILLTYPE_COLOR = "color";
        //长度		DictLong	基础表-可引用
        public const string BILLTYPE_LONG = "long";
        //尺码		DictSize	基础表-可引用
        public const string BILLTYPE_SIZE = "size";
        //供应商		Supply	基本档案-管理档案-可引用
        public const string BILLTYPE_SUPPLY = "supplier";
        //客户		Customer	基本档案-管理档案-可引用
        public const string BILLTYPE_CUSTOMER = "channel";
        //单位		Warehouse	基本档案-管理档案-可引用
        public const string BILLTYPE_WAREHOUSE = "warehouse";
        //商品资料		Goods	商品档案-商品资料
        public const string BILLTYPE_GOODS = "goods";
        //商品条码 		BarCode	商品档案-商品条码
        public const string BILLTYPE_BARCODE = "barcode";
        //业务员		BuisnessMan	用户管理-业务员

        public const string BILLTYPE_SALESPERSON = "salesPerson";

        //采购订单		Purchase	采购管理-采购订单
        public const string BILLTYPE_PURCHASE = "purchase";
        //采购收货通知单		Arrival	采购管理-采购收货通知单
        public const string BILLTYPE_ARRIVAL = "arrivalNotice";
        //采购入库		PuReceipt	采购管理-采购入库
        public const string BILLTYPE_PURECEIPT = "purchaseReceipt";
        //采购入库通知单		PuReNotice	采购管理-采购入库通知单
        public const string BILLTYPE_PURENOTICE = "purchaseRenotice";
        //采购退货		PurchaseReturn	采购管理-采购退货
        public const string BILLTYPE_PURETURN = "purchaseReturn";
        //采购就单	Orders	采购管理-采购就单
        public const string BILLTYPE_ORDER = "order";
        //配货通知单	Sorting	采购管理-配货通知单
        public const string BILLTYPE_SORTING = "sendNotice";
        //0前置门店仓发货		regent_wout_wmove_shopmove	仓库管理-调拨管理-前置门店仓调拨
        public const string BILLTYPE_WAREOUT = "regent_Wout";
        //仓库调拨申请		applyout	仓库管理-调拨管理-申请单
        public const string BILLTYPE_APPLYOUT = "warehouseAllocOutNotice";
        //仓库调拨		wmoveout	仓库管理-调拨管理-调出单
        public const string BILLTYPE_WARELOADOUT = "warehouseAllocOut";
        //仓库调拨		wmovein	仓库管理-调拨管理-调入单
        public const string BILLTYPE_WARELOADIN = "warehouseAllocIn";
        //退仓指引	退仓指引		门店管理-门店收货管理-退仓指引
        public const string BILLTYPE_WARERECEIVERETURN = "warehouseReceiveReturn";
        //02	销售	pos	门店管理-销售出库
        public const string BILLTYPE_CHECK = "regent_POS";
        //03	销售	shopcheck1	微店-销售出库1.1
        public const string BILLTYPE_REGENT_MYREGENT_CHECK = "regent_ShopCheck1";
        //04	销售	shopcheck2	微店-销售出库1.2
        public const string BILLTYPE_REGENT_MYREGENT_CHECK2 = "regent_ShopCheck2";
        //	批发轻零售订货 renotice	门店管理-门店店内订货-批发轻零售订货
        public const string BILLTYPE_RENOTICE = "channelRenotice";
        //	批发轻零售退货	cshoprtn	门店管理-门店收货管理-批发轻零售退货
        public const string BILLTYPE_SHOPDEALERETURN = "channelReturn";
        //	门店直接收货	crecive	门店管理-门店收货管理-门店直接收货
        public const string BILLTYPE_SHOPRECEIVE = "channelReceipt";
        //	调拨申请	shopapplyout	门店管理-门店收货管理-门店调拨申请
        public const string BILLTYPE_SHOPAPPLYOUT = "channelAllocOutNotice";
        //	门店 调拨出库	cmoveout	门店管理-门店收货管理-门店调拨出库
        public const string BILLTYPE_SHOPLOADOUT = "channelAllocOut";
        //	门店 调拨入库	cmovein	门店管理-门店收货管理-门店调拨入库
        public const string BILLTYPE_SHOPLOADIN = "channelAllocIn";
        //	门店采购通知单	shoparrivalbysupply	门店管理-门店采购管理-门店采购通知单
        public const string BILLTYPE_SHOPARRIVALBYSUPPLY = "channelArrivalNotice";
        //	门店采购入库单	shopreceivebysupply	门店管理-门店采购管理-门店采购入库单
        public const string BILLTYPE_SHOPRECEIVEBYSUPPLY = "channelPurchaseReceipt";
        //	门店采购入库通知单	shoprenoticebysupply	门店管理-门店采购管理-门店采购入库通知单
        public const string BILLTYPE_SHOPRENOTICEBYSUPPLY = "channelPurchaseRenotice";
        //	门店采购退货单	shopreturnbysupply	门店管理-门店采购管理-门店采购退货单
        public const string BILLTYPE_SHOPRETURNBYSUPPLY = "channelPurchaseReturn";
        //	销售预订单	checkorder	门店管理-门店销售管理-销售预订单
        public const string BILLTYPE_CHECKORDER = "regent_CheckOrder";
        //	盘点	wpdstock	仓库管理-盘点管理-盘点抬头
        public const string BILLTYPE_PDSTOCK = "stockCheck";
        //	调仓	cbalance	柜台收银-调仓
        public const string BILLTYPE_BALANCE = "stockAdjustment";
        //新增仓库调仓 wbalance  仓库管理-货品调仓-仓调仓调整单
        public const string BILLTYPE_WARE_BALANCE = "regent_Wbalance";
        //新增客户调仓 cbalance  门店管理-门店调仓-客户调仓调整单
        public const string BILLTYPE_CUST_BALANCE = "regent_Cbalance";
        //会员验证	vip	会员档案-会员验证
        public const string BILLTYPE_CUSTOMERVIP = "member";
        //会员等级变更	vipgrade	会员档案-会员等级变更
        public const string BILLTYPE_VIPGRADE = "memberGrade";
        //	会员优惠劵分配记录单	tokencoil	会员档案-会员优惠劵分配
        public const string BILLTYPE_TOKENCOIL = "coupon";
        //	积分调整	vipaddintegral	会员档案-积分调整
        public const string BILLTYPE_VIPADDINTEGRAL = "memberPointsAdjustment";
        //	储值调整	vipaddvalue	会员档案-储值调整
        public const string BILLTYPE_VIPADDVALUE = "memberValueAdjustment";
        //	收款单	ccharges	门店管理-收款退款-收款单
        public const string BILLTYPE_CHARGE = "charge";
        //	零售收款单	cchargesex	门店管理-其他业务-零售收款单
        public const string BILLTYPE_RETAILCHARGE = "retailCharge";
        //	退款单	cpayment	门店管理-其他业务-退款单
        public const string BILLTYPE_RETURNRECEIPT = "returnReceipt";
        //	经销商年度业务折扣申请单	subscription		经销商年度业务折扣申请单
        public const string BILLTYPE_SUBSCRIPTION = "subscription";
        //	经销商授信次数提升申请单	creditshort	经销商管理-经销商授信次数提升申请单
        public const string BILLTYPE_CREDITAPPLY = "creditApply";
        //应付款单	paycharge	门店管理-其他业务-应付款单
        public const string BILLTYPE_PAYABLECHARGE = "payableCharge";
        //付款单	cpayment	门店管理-其他业务-付款单
        public const string BILLTYPE_PAYMENT = "payment";
        //	快送出库单	wout_kuaisong	门店管理-门店销售管理-快送出库单
        public const string BILLTYPE_KS_DELIVERY = "regent_KS_Delivery";
        //	快送100退单	shopreturn_kuaisong	门店管理-门店收货-快送100退单
        public const string BILLTYPE_KS_RETURNBYOFFLINE = "regent_KS_ReturnByOffLine";
        //	零售单拆单推送单	cpayment	零售单拆单推送单，只推送创建操作
        public const string BILLTYPE_KS2_RETAILORDERSEND = "regent_KS2_RetailOrderSend";
        //	o2o配货单	wsorting_o2o	门店管理-前置发货管理-o2o配货单
        public const string BILLTYPE_O2OSORTING = "o2oSendNotice";

        //收款单2	cchargesex	电商业务-收款单
        public const string BILLTYPE_CCHARGES = "charge";


        /// <summary>
        /// 添加中台任务
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="trans">事务</param>
        /// <param name="dt">单据</param>
        /// <param name="billType">关联业务单据类型</param>
        /// <param name="fieldName">关联业务单据主键</param>
        /// <param name="byRowStatus">由根据列状态</param>
        /// <returns>添加成功返回指示符</returns>
        public static int AddTask(Database db, DbConnection conn, DbTransaction trans, DataTable dt, string billType, string fieldName, bool byRowStatus)
        {
            // Only the "#Null#" value is checked here. A blank address is caught again by each
            // per-row AddTask call, which then returns 0 for every row. When byRowStatus is true,
            // the table must still carry its pending changes (AcceptChanges not yet called), since
            // GetChanges returns null for a state with no changed rows.
            if (CentralAPI.GetOptions("CentralApiAddress") == "#Null#")
                return 0;

            int taskID = 0;
            // Rows are processed as deletes, then updates, then adds, with one AddTask call per
            // row. taskID keeps only the result of the last call, which is 0 if that call queued
            // nothing.
            if (byRowStatus)
            {
                // Each GetChanges call returns a copy of the matching rows, or null. The copies
                // keep their row state and original values.
                DataTable dtData = dt.GetChanges(DataRowState.Deleted);
                DataTable dtAdd = dt.GetChanges(DataRowState.Added);
                DataTable dtModify = dt.GetChanges(DataRowState.Modified);
                // Rows from the Detached set are also queued as deletes, reading the key from the
                // original version like the Deleted set.
                DataTable dtDetached = dt.GetChanges(DataRowState.Detached);

                if (null != dtDetached)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 删除行数:{1}", billType, dtDetached.Rows.Count.ToString()));
                    foreach (DataRow dr in dtDetached.Rows)
                    {
                        // The key is read from DataRowVersion.Original, since the current version
                        // of a deleted row cannot be read.
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName, DataRowVersion.Original]), TaskType.Delete);
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有删除行", billType));
                }

                if (null != dtData)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 删除行数:{1}", billType, dtData.Rows.Count.ToString()));
                    foreach (DataRow dr in dtData.Rows)
                    {
                        // Deleted rows get their key from the original version; reading
                        // dr[fieldName] alone would throw for a row in the Deleted state.
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName, DataRowVersion.Original]), TaskType.Delete);
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有删除行", billType));
                }

                if (null != dtModify)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 修改行数:{1}", billType, dtModify.Rows.Count));
                    foreach (DataRow dr in dtModify.Rows)
                    {
                        // Modified rows use the current key value, so a row whose key itself
                        // changed is queued under its new key only.
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName]), TaskType.Update);
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有修改行", billType));
                }

                if (null != dtAdd)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 新增行数:{1}", billType, dtAdd.Rows.Count));
                    foreach (DataRow dr in dtAdd.Rows)
                    {
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName]), TaskType.Add);
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有新增行", billType));
                }
            }
            else
            {
                // Without byRowStatus, every row is queued as an Add whatever its state.
                foreach (DataRow dr in dt.Rows)
                {
                    taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName]), TaskType.Add);
                }
            }

            // With no changed rows, or an empty table, no call is made and 0 is returned.
            return taskID;
        }


        /// <summary>
        /// Same fan-out as the overload above, but every per-row result is appended to taskList,
        /// including 0 for rows that queued nothing; taskList must be non-null. Returns false only
        /// when the API address is missing or neither Post nor UnPost is set for billType;
        /// otherwise true, however many tasks were created.
        /// </summary>
        public static bool AddTask(Database db, DbConnection conn, DbTransaction trans, DataTable dt, string billType, string fieldName, bool byRowStatus, ref List<int> taskList)
        {
            var centralApiAddress = CentralAPI.GetOptions("CentralApiAddress");
            if (centralApiAddress == "#Null#" || string.IsNullOrEmpty(centralApiAddress.Trim()))
                return false;

            // These checks read the settings once for the whole table. Each per-row AddTask still
            // repeats its own checks for that row's task type.
            bool IsExeAction = ActionSetting.IsExecuteAction(billType, CentralActionEnum.Post);
            bool blnNeedUnPost = ActionSetting.IsExecuteAction(billType, CentralActionEnum.UnPost);
            // If only one of Post or UnPost is set, the table is still processed. Rows whose
            // action is not set then add 0 to taskList.
            if (!IsExeAction && !blnNeedUnPost)
                return false;

            int taskID = 0;
            if (byRowStatus)
            {
                DataTable dtData = dt.GetChanges(DataRowState.Deleted);
                DataTable dtAdd = dt.GetChanges(DataRowState.Added);
                DataTable dtModify = dt.GetChanges(DataRowState.Modified);
                DataTable dtDetached = dt.GetChanges(DataRowState.Detached);

                if (null != dtDetached)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 删除行数:{1}", billType, dtDetached.Rows.Count.ToString()));
                    foreach (DataRow dr in dtDetached.Rows)
                    {
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName, DataRowVersion.Original]), TaskType.Delete);
                        // Each ID is appended right after its call, so taskList follows the
                        // processing order: deletes, updates, then adds.
                        taskList.Add(taskID);//把添加的任务ID获取
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有删除行", billType));
                }

                if (null != dtData)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 删除行数:{1}", billType, dtData.Rows.Count.ToString()));
                    foreach (DataRow dr in dtData.Rows)
                    {
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName, DataRowVersion.Original]), TaskType.Delete);
                        taskList.Add(taskID);//把添加的任务ID获取
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有删除行", billType));
                }

                if (null != dtModify)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 修改行数:{1}", billType, dtModify.Rows.Count.ToString()));
                    foreach (DataRow dr in dtModify.Rows)
                    {
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName]), TaskType.Update);
                        taskList.Add(taskID);//把添加的任务ID获取
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有修改行", billType));
                }

                if (null != dtAdd)
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 新增行数:{1}", billType, dtAdd.Rows.Count.ToString()));
                    foreach (DataRow dr in dtAdd.Rows)
                    {
                        taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName]), TaskType.Add);
                        taskList.Add(taskID);//把添加的任务ID获取
                    }
                }
                else
                {
                    Torvoza.Common.Dal.Log.Instance.SaveLog("添加中台任务", string.Format("模块 [{0}], 没有新增行", billType));
                }
            }
            else
            {
                // One entry per row, in dt.Rows order, so taskList positions line up with dt.Rows
                // positions in this branch.
                foreach (DataRow dr in dt.Rows)
                {
                    taskID = AddTask(db, conn, trans, billType, ConvertService.ConvertToString(dr[fieldName]), TaskType.Add);
                    taskList.Add(taskID);
                }
            }
            // True even when every entry added to taskList is 0.
            return true;
        }

        /// <summary>
        /// 获取CentralID
        /// </summary>
        /// <param name="da">数据库</param>
        /// <param name="trans">事务</param>
        /// <param name="billType">关联业务单据类型</param>
        /// <returns></returns>
        private static string GetCentralID(DataAccess da, IDbTransaction trans, string billType)
        {
            // Returns billType unchanged unless it contains the module prefix. In that case the
            // prefix is removed and the CentralID of one CentralActionSetting row with that
            // ModuleID is returned. Example: BILLTYPE_CHECK carries the prefix and is looked up as
            // ModuleID "POS". TOP 1 has no ORDER BY, so when several rows share the ModuleID, any
            // one of them may be picked.
            var sb = new StringBuilder();
            var cmdSt = new DataAccess.CommandStruct();
            string strCentralID = billType;

            if (billType.Contains("regent_"))
            {
                sb.Clear();
                sb.Append("SELECT TOP 1 CentralID FROM CentralActionSetting WITH (NOLOCK)  ");
                sb.Append("WHERE ModuleID = @ModuleID");
                Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送", sb.ToString());
                var pars = new IDataParameter[]{
                    da.AddParameter("@ModuleID", DataAccess.DataType.Varchar, 50),
                };
                // Replace removes every occurrence of the prefix, and Contains above accepts it
                // anywhere in the string, not only at the start.
                pars[0].Value = billType.Replace("regent_", "");
                cmdSt.CommandText = sb.ToString();
                cmdSt.CommandType = CommandType.Text;
                cmdSt.Parameters = pars;

                // The scalar is converted by ConvertService.ConvertToString and returned as the
                // CentralID.
                strCentralID = ConvertService.ConvertToString(da.NewCommand(cmdSt, da.Connection, trans).ExecuteScalar());
            }

            Torvoza.Common.Dal.Log.Instance.SaveLog("获取中台ID", strCentralID);

            return strCentralID;
        }

        /// <summary>
        /// 获取CentralID
        /// </summary>
        /// <param name="da">数据库</param>
        /// <param name="trans">事务</param>
        /// <param name="billType">关联业务单据类型</param>
        /// <param name="dtDetail">中台设置明细</param>
        /// <returns></returns>
        private static string GetCentralID(DataAccess da, IDbTransaction trans, string billType, out DataTable dtDetail)
        {
            // Same resolution as the overload above, but it also returns the whole matching
            // CentralActionSetting row in dtDetail. When no row is found, dtDetail is empty and
            // the original billType is returned, prefix included.
            var strCentralID = billType;
            var strTargetValue = strCentralID;

            var sb = new StringBuilder();
            // Prefixed bill types are matched on ModuleID, all others on CentralID; both queries
            // return whole rows with TOP 1.
            if (billType.Contains("regent_"))
            {
                sb.Clear();
                sb.Append("SELECT TOP 1 A.*   ");
                sb.Append("FROM CentralActionSetting A ");
                sb.Append("WHERE A.ModuleID = @TargetValue");
                strTargetValue = billType.Replace("regent_", "");
            }
            else
            {
                sb.Clear();
                sb.AppendLine("SELECT TOP 1 A.* ");
                sb.AppendLine("FROM CentralActionSetting A ");
                sb.AppendLine("WHERE A.CentralID = @TargetValue");
            }
            Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送", sb.ToString());

            var pars = new IDataParameter[]{
                da.AddParameter("@TargetValue", DataAccess.DataType.Varchar, 50),
            };
            pars[0].Value = strTargetValue;
            var cmdSt = new DataAccess.CommandStruct();
            cmdSt.CommandText = sb.ToString();
            cmdSt.CommandType = CommandType.Text;
            cmdSt.Parameters = pars;
            Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送 ", "[" + billType + "]含事务.");

            IDataReader dr = da.NewCommand(cmdSt, da.Connection, trans).ExecuteReader();
            dtDetail = ConvertDataReaderToDataTable(dr);
            // With TOP 1 the table holds zero or one row, so this branch runs exactly when a
            // setting row was found. The CentralID is trimmed of surrounding spaces.
            if (dtDetail.Rows.Count == 1)
            {
                strCentralID = dtDetail.Rows[0]["CentralID"].ToString().Trim();
            }
            Torvoza.Common.Dal.Log.Instance.SaveLog("获取中台ID", strCentralID);

            return strCentralID;
        }

        /// <summary>
        /// 获取推送目标
        /// </summary>
        /// <param name="da">数据库</param>
        /// <param name="trans">事务</param>
        /// <param name="billType">关联业务单据类型</param>
        /// <param name="strAction">目标动作</param>
        /// <returns></returns>
        public static DataTable GetCentralInfo(DataAccess da, IDbTransaction trans, string billType, string strAction)
        {
            // Returns every enabled target row for billType and strAction, each with the AppKey of
            // its target app. Bill types with the module prefix are matched on ModuleID after the
            // prefix is removed; all others are matched on CentralID.
            var strTargetValue = billType;
            var sb = new StringBuilder();

            sb.Clear();
            sb.AppendLine("WITH TEMP1 AS");
            sb.AppendLine("(");
            // The CTE numbers the enabled rows within each CentralID, and the join below keeps
            // only the module of row 1, so all targets come from a single module per CentralID.
            // The ORDER BY uses the partition column itself, so when several modules share a
            // CentralID, which one gets row 1 is not fixed by the query.
            sb.AppendLine("    SELECT ROW_NUMBER() OVER(PARTITION BY A.CentralID ORDER BY A.CentralID) ROWID,A.ModuleID,A.CentralID");
            sb.AppendLine("    FROM CentralActionSettingEnable A WITH (NOLOCK) ");
            sb.AppendLine("    WHERE 1=1");
            // The prefix decides which column @TargetValue is compared against; the parameter
            // itself is bound once below.
            if (billType.Contains("regent_"))
            {
                sb.AppendLine("AND A.ModuleID = @TargetValue");
                strTargetValue = billType.Replace("regent_", "");
            }
            else
            {
                sb.AppendLine("AND A.CentralID = @TargetValue");
            }
            // The action filter appears both in the CTE and in the outer query. Row 1 is therefore
            // chosen among rows for this action only, and the outer rows are limited to it too.
            sb.AppendLine("AND A.[Action]=@Action");
            sb.AppendLine(" AND A.Enable = 1");
            sb.AppendLine(")");
            // DISTINCT folds rows identical in all six columns, for instance when
            // CentralTargetAppSetting holds the same App twice with the same AppKey.
            sb.AppendLine("SELECT DISTINCT A.[ModuleID], A.[CentralID], A.[Action], A.[TargetApp], A.[Enable],B.AppKey  ");
            sb.AppendLine("FROM CentralActionSettingEnable A ");
            // ROWID=1 keeps the single chosen module per CentralID, while all of that module's
            // enabled target apps are kept.
            sb.AppendLine("INNER JOIN TEMP1 C ON A.ModuleID=C.ModuleID AND A.CentralID=C.CentralID AND C.ROWID=1");
            // The inner join drops any target whose TargetApp has no row in
            // CentralTargetAppSetting, so such a target never gets a task.
            sb.AppendLine("INNER JOIN CentralTargetAppSetting B WITH (NOLOCK)  ON A.TargetApp=B.App");
            sb.AppendLine("WHERE 1=1");
            sb.AppendLine("AND A.[Action]=@Action");
            sb.AppendLine(" AND A.Enable = 1");

            Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送", sb.ToString());

            var pars = new IDataParameter[]{
                da.AddParameter("@TargetValue", DataAccess.DataType.Varchar, 50),
                da.AddParameter("@Action", DataAccess.DataType.Varchar, 50),
            };
            pars[0].Value = strTargetValue;
            pars[1].Value = strAction;
            var cmdSt = new DataAccess.CommandStruct();
            cmdSt.CommandText = sb.ToString();
            cmdSt.CommandType = CommandType.Text;
            cmdSt.Parameters = pars;
            Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送 ", "[" + billType + "]含事务.");

            // The reader runs inside the caller's transaction and is closed by the conversion
            // helper before this method returns.
            IDataReader dr = da.NewCommand(cmdSt, da.Connection, trans).ExecuteReader();
            var dt = ConvertDataReaderToDataTable(dr);
            Torvoza.Common.Dal.Log.Instance.SaveLog("获取中台ID", string.Format("找到中台[{0}]个ID", dt.Rows.Count));

            return dt;
        }


        /// <summary>
        /// 将IDataReader转DataTable
        /// </summary>
        /// <param name="dataReader"></param>
        /// <returns></returns>
        public static DataTable ConvertDataReaderToDataTable(IDataReader dataReader)
        {
            // Copies a reader into a new DataTable whose columns take the reader's names and field
            // types, then closes the reader on success and on failure. Each value is stored as its
            // ToString() text, and the DataTable converts it back to the column's type on
            // assignment.
            DataTable objDataTable = new DataTable();
            try
            {
                int intFieldCount = dataReader.FieldCount;
                for (int intCounter = 0; intCounter < intFieldCount; ++intCounter)
                {
                    DataColumn objDataColumn = new DataColumn();
                    objDataColumn.DataType = dataReader.GetFieldType(intCounter);
                    objDataColumn.ColumnName = dataReader.GetName(intCounter);

                    objDataTable.Columns.Add(objDataColumn);
                }

                // Each row is filled by column position, matching the order in which the columns
                // were added above.
                while (dataReader.Read())
                {
                    DataRow objDataRow = objDataTable.NewRow();
                    for (int intCounter = 0; intCounter < dataReader.FieldCount; ++intCounter)
                    {
                        // DBNull.ToString() is an empty string, so a database null in a string
                        // column arrives as "" rather than DBNull.
                        objDataRow[intCounter] = dataReader[intCounter].ToString();
                    }
                    objDataTable.Rows.Add(objDataRow);
                    objDataRow = null;
                }
                // Closing the reader frees the connection for the next command; callers must not
                // read from it afterwards.
                dataReader.Close();

                return objDataTable;
            }
            catch (Exception Exp)
            {
                // Wrapping the exception keeps the original as the InnerException. The reader is
                // closed on this path too.
                dataReader.Close();
                throw new Exception(Exp.Message, Exp);
            }
        }



        /// <summary>
        /// 获取CentralID
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="trans">事务</param>
        /// <param name="billType">关联业务单据类型</param>
        /// <returns></returns>
        private static string GetCentralID(Database db, DbConnection conn, DbTransaction trans, string billType)
        {
            // Database counterpart of the DataAccess GetCentralID: plain bill types are returned
            // as they are, and prefixed ones are looked up by ModuleID.
            var sb = new StringBuilder();
            string strCentralID = billType;

            if (billType.Contains("regent_"))
            {
                sb.Clear();
                // This query has no TOP 1, but ExecuteScalar still returns only the first column
                // of the first row.
                sb.Append("SELECT CentralID FROM CentralActionSetting ");
                sb.Append("WHERE ModuleID = @ModuleID");
                Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送", sb.ToString());
                DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
                cmd.Connection = conn;
                cmd.Transaction = trans;
                db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, billType.Replace("regent_", ""));
                return ConvertService.ConvertToString(db.ExecuteScalar(cmd, trans));
            }
            else
                return strCentralID;
        }

        /// <summary>
        /// 获取CentralID
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="trans">事务</param>
        /// <param name="billType">关联业务单据类型</param>
        /// <param name="dtDetail">中台设置明细</param>
        /// <returns></returns>
        private static string GetCentralID(Database db, DbConnection conn, DbTransaction trans, string billType, out DataTable dtDetail)
        {
            // Database counterpart of the overload with dtDetail, using the same queries. The
            // CentralID is replaced only when a row was found; otherwise billType is returned.
            var sb = new StringBuilder();
            var strCentralID = billType;
            var strTargetValue = strCentralID;

            if (billType.Contains("regent_"))
            {
                sb.Clear();
                sb.AppendLine("SELECT TOP 1  A.* ");
                sb.AppendLine("FROM CentralActionSetting A ");
                sb.Append("WHERE ModuleID = @TargetValue");
                strTargetValue = billType.Replace("regent_", "");
            }
            else
            {
                sb.Clear();
                sb.AppendLine("SELECT TOP 1 A.* ");
                sb.AppendLine("FROM CentralActionSetting A ");
                sb.AppendLine("WHERE A.CentralID = @TargetValue");
            }
            Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送", sb.ToString());

            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Transaction = trans;
            cmd.Connection = conn;
            db.AddInParameter(cmd, "TargetValue", DbType.AnsiString, strTargetValue);
            // The row is loaded with ExecuteDataSet inside trans, and the first table of the
            // result becomes dtDetail.
            dtDetail = db.ExecuteDataSet(cmd, trans).Tables[0];
            if (dtDetail.Rows.Count == 1)
            {
                strCentralID = dtDetail.Rows[0]["CentralID"].ToString().Trim();
            }

            return strCentralID;
        }

        /// <summary>
        /// 获取推送目标
        /// </summary>
        /// <param name="db">数据库</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="trans">事务</param>
        /// <param name="billType">关联业务单据类型</param>
        /// <param name="strAction">目标动作</param>
        /// <returns></returns>
        private static DataTable GetCentralInfo(Database db, DbConnection conn, DbTransaction trans, string billType, string strAction)
        {
            // Same SQL as the DataAccess GetCentralInfo. trans may be null: GetCentralDetail
            // passes null and the query runs without a transaction, while AddTask passes the
            // caller's transaction.
            var sb = new StringBuilder();
            var strTargetValue = billType;

            sb.Clear();
            sb.AppendLine("WITH TEMP1 AS");
            sb.AppendLine("(");
            sb.AppendLine("    SELECT ROW_NUMBER() OVER(PARTITION BY A.CentralID ORDER BY A.CentralID) ROWID,A.ModuleID,A.CentralID");
            sb.AppendLine("    FROM CentralActionSettingEnable A WITH (NOLOCK) ");
            sb.AppendLine("    WHERE 1=1");
            if (billType.Contains("regent_"))
            {
                sb.AppendLine("AND A.ModuleID = @TargetValue");
                strTargetValue = billType.Replace("regent_", "");
            }
            else
            {
                sb.AppendLine("AND A.CentralID = @TargetValue");
            }
            sb.AppendLine("AND A.[Action]=@Action");
            sb.AppendLine(" AND A.Enable = 1");
            sb.AppendLine(")");
            sb.AppendLine("SELECT DISTINCT A.[ModuleID], A.[CentralID], A.[Action], A.[TargetApp], A.[Enable],B.AppKey  ");
            sb.AppendLine("FROM CentralActionSettingEnable A ");
            sb.AppendLine("INNER JOIN TEMP1 C ON A.ModuleID=C.ModuleID AND A.CentralID=C.CentralID AND C.ROWID=1");
            sb.AppendLine("INNER JOIN CentralTargetAppSetting B WITH (NOLOCK)  ON A.TargetApp=B.App");
            sb.AppendLine("WHERE 1=1");
            sb.AppendLine("AND A.[Action]=@Action");
            sb.AppendLine(" AND A.Enable = 1");

            Torvoza.Common.Dal.Log.Instance.SaveLog("查找中台推送", sb.ToString());
            DbCommand cmd = db.GetSqlStringCommand(sb.ToString());
            cmd.Connection = conn;
            db.AddInParameter(cmd, "TargetValue", DbType.AnsiString, strTargetValue);
            db.AddInParameter(cmd, "Action", DbType.AnsiString, strAction);
            // Without a transaction the command runs through ExecuteDataSet(cmd) alone; with one,
            // the command is enlisted in trans first.
            if (null == trans)
            {
                return db.ExecuteDataSet(cmd).Tables[0];
            }
            cmd.Transaction = trans;

            return db.ExecuteDataSet(cmd, trans).Tables[0];
        }

        /// <summary>
        /// 订阅的测试方法
        /// </summary>
        public static DataSet PostTask(string ModuleID, string CentralID, string UserNo)
        {
            // Queues Add tasks in bulk for every key of the source table mapped from a ModuleID
            // and CentralID pair, for each enabled Post target app. Keys already present in Task
            // or Task_History for that app are skipped. Returns the inserted rows as a table named
            // "ExecTask", or null when the pair lacks exactly one distinct row in
            // CentralActionSetting. All steps share one open connection, and none runs in a
            // transaction.
            var tempTableName = string.Empty;
            var tableName = string.Empty;
            var noName = string.Empty;
            var fillter = string.Empty;
            DataSet ds = null;
            var sb = new StringBuilder();
            Database db = DatabaseService.NewDatabase();
            // Opens its own connection; the work table, the insert and the read-back all happen on
            // it.
            using (var conn = db.CreateConnection())
            {
                conn.Open();
                //以防测试人员把业务的key_id给搞错啊
                sb.Clear();
                // Confirms the pair exists. DISTINCT on both columns makes the count 1 whenever
                // any setting row holds this exact pair.
                sb.AppendLine("SELECT DISTINCT ModuleID, CentralID  ");
                sb.AppendLine("FROM CentralActionSetting CA");
                sb.AppendLine("WHERE ModuleID = @ModuleID ");
                sb.AppendLine("AND CentralID = @CentralID ");
                var cmd = db.GetSqlStringCommand(sb.ToString());
                cmd.Connection = conn;
                db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, ModuleID);
                db.AddInParameter(cmd, "CentralID", DbType.AnsiString, CentralID);
                var table = db.ExecuteDataSet(cmd).Tables[0];
                // Any count other than 1 leaves ds null, and null is returned.
                if (table.Rows.Count == 1)
                {
                    //获取基础资料的必要信息 
                    if (ModuleID.ToLower() == "abarcode" && CentralID.ToLower() == BILLTYPE_BARCODE)
                    {
                        // Pairs are matched case-insensitively through ToLower() on both sides.
                        // Each if is separate, not else-if, so a later match would overwrite an
                        // earlier one. When no branch matches, tableName and noName stay empty for
                        // the INSERT below. noName is the key column whose values become
                        // Target_ID.
                        tableName = "BarCode";
                        noName = "BarCode";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_AUTHORISATION)//商品管理类型
                    {
                        tableName = "DictAuthorisation";
                        noName = "Authorisation";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == "bigcategory")//大类
                    {
                        tableName = "DictCategoryTwo";
                        noName = "Category";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_CATEGORY)
                    {
                        tableName = "DictCategory";
                        noName = "Category";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_BRAND)//品牌
                    {
                        tableName = "DictBrand";
                        noName = "Brand";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_SIZE)
                    {
                        tableName = "DictSize";
                        noName = "Size_Class";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_COLOR)
                    {
                        tableName = "DictColor";
                        noName = "ColorID";
                    }

                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_DESIGNER)//设计师
                    {
                        tableName = "DictDesigner";
                        noName = "Designer";
                    }

                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == "executestandard")//执行标准
                    {
                        tableName = "DictExecuteStandard";
                        noName = "ExecuteStandard";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == "fillmaterial")//填充物
                    {
                        tableName = "DictFillMaterial";
                        noName = "FillMaterial";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_GOODSDATE)//货期
                    {
                        tableName = "DictGoodsDate";
                        noName = "GoodsDate";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == "insidematerial")//内部面料
                    {
                        tableName = "DictInsideMaterial";
                        noName = "InsideMaterial";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_ITEM)
                    {
                        tableName = "DictItem";
                        noName = "Item";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_LONG)
                    {
                        tableName = "DictLong";
                        noName = "Long";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_MATERIAL)//面料
                    {
                        tableName = "DictMaterial";
                        noName = "Material";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_MATERIAL1)//面料1
                    {
                        tableName = "DictMaterial1";
                        noName = "Material";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_MATERIAL2)//面料2
                    {
                        tableName = "DictMaterial2";
                        noName = "Material";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_MATERIAL3)//面料3
                    {
                        tableName = "DictMaterial3";
                        noName = "Material";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_PATTERN)//款式
                    {
                        tableName = "DictPattern";
                        noName = "Pattern";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == "producingarea")//产地
                    {
                        tableName = "DictProducingArea";
                        noName = "ProducingArea";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_RANGE)
                    {
                        tableName = "DictRange";
                        noName = "Range";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_SEASON)
                    {
                        tableName = "DictSeason";
                        noName = "Season";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_SEX)
                    {
                        tableName = "DictSex";
                        noName = "Sex";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_UNIT)//计量单位
                    {
                        tableName = "DictUnit";
                        noName = "Unit";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_XINGZHI)//成份属性
                    {
                        tableName = "DictXingZhi";
                        noName = "XingZhi";
                    }
                    if (ModuleID.ToLower() == "abase" && CentralID.ToLower() == BILLTYPE_DICT_YEAR)//年份
                    {
                        tableName = "DictYear";
                        noName = "Year";
                    }
                    if (ModuleID.ToLower() == "abuisnessman" && CentralID.ToLower() == "salesperson")
                    {
                        tableName = "BuisnessMan";
                        noName = "BuisnessManID";
                    }
                    if (ModuleID.ToLower() == "agentcustomer" && CentralID.ToLower() == BILLTYPE_CUSTOMER)
                    {
                        tableName = "customer";
                        noName = "customer_id";
                        //不加条件 就推送全部
                    }
                    if (ModuleID.ToLower() == "agoods" && CentralID.ToLower() == BILLTYPE_GOODS)
                    {
                        tableName = "Goods";
                        noName = "Goods_No";
                    }

                    #region 仓储
                    // The document pairs are matched in this same chain. Some share a source
                    // table; for example cmovein, crecive and shopreceivebysupply all read
                    // ShopTin.
                    if (ModuleID.ToLower() == "applyout" && CentralID.ToLower() == "warehouseallocoutnotice")
                    {
                        tableName = "Applyout";
                        noName = "ApplyOutID";
                    }
                    if (ModuleID.ToLower() == "arrival" && CentralID.ToLower() == "arrivalnotice")
                    {
                        tableName = "Arrival";
                        noName = "ArrivalID";
                    }

                    if (ModuleID.ToLower() == "asupply" && CentralID.ToLower() == BILLTYPE_SUPPLY)
                    {
                        tableName = "Supply";
                        noName = "Supply_No";
                    }
                    if (ModuleID.ToLower() == "awarehouse" && CentralID.ToLower() == BILLTYPE_WAREHOUSE)
                    {
                        tableName = "Warehouse";
                        noName = "Warehouse_No";
                    }
                    if (ModuleID.ToLower() == "cbalance" && CentralID.ToLower() == "stockadjustment")
                    {
                        tableName = "Balance";
                        noName = "BalanceID";
                    }
                    if (ModuleID.ToLower() == "ccharges" && CentralID.ToLower() == "charge")
                    {
                        tableName = "Charges";
                        noName = "Charge_No";
                    }
                    if (ModuleID.ToLower() == "cchargesex" && CentralID.ToLower() == "retailcharge")
                    {
                        tableName = "ChargesEx";
                        noName = "Charge_No";
                    }
                    if (ModuleID.ToLower() == "checkorder" && CentralID.ToLower() == "salesorder")
                    {
                        tableName = "CheckOrder";
                        noName = "CheckOrderID";
                    }
                    if (ModuleID.ToLower() == "cmovein" && CentralID.ToLower() == "channelallocin")
                    {
                        tableName = "ShopTin";
                        noName = "ShopTinID";
                    }
                    if (ModuleID.ToLower() == "cmoveout" && CentralID.ToLower() == "channelallocout")
                    {
                        tableName = "ShopTout";
                        noName = "ShopToutID";
                    }
                    if (ModuleID.ToLower() == "cpayment" && CentralID.ToLower() == "returnreceipt")
                    {
                        tableName = "Payment";
                        noName = "Payment_No";
                    }
                    if (ModuleID.ToLower() == "crecive" && CentralID.ToLower() == "channelreceipt")
                    {
                        tableName = "ShopTin";
                        noName = "ShopTinID";
                    }
                    if (ModuleID.ToLower() == "creditshort" && CentralID.ToLower() == "creditapply")
                    {
                        tableName = "CreditShort";
                        noName = "CreditShortID";
                    }
                    if (ModuleID.ToLower() == "cshoprtn" && CentralID.ToLower() == "channelreturn")
                    {
                        tableName = "Dealereturn";
                        noName = "DealereturnID";
                    }
                    if (ModuleID.ToLower() == "orderfutures" && CentralID.ToLower() == BILLTYPE_ORDER)
                    {
                        tableName = "Orders";
                        noName = "OrderID";
                    }
                    if (ModuleID.ToLower() == "paycharge" && CentralID.ToLower() == "payablecharge")
                    {
                        tableName = "PayCharge";
                        noName = "PayCharge_No";
                    }
                    if (ModuleID.ToLower() == "pos" && CentralID.ToLower() == "sales")
                    {
                        tableName = "vn_Check";
                        noName = "CheckID";
                    }
                    if (ModuleID.ToLower() == "reneworder" && CentralID.ToLower() == BILLTYPE_ORDER)
                    {
                        tableName = "Orders";
                        noName = "OrderID";
                    }
                    if (ModuleID.ToLower() == "renotice" && CentralID.ToLower() == "channelrenotice")
                    {
                        tableName = "renotice";
                        noName = "channelrenotice";
                    }
                    if (ModuleID.ToLower() == "shopapplyout" && CentralID.ToLower() == "channelallocoutnotice")
                    {
                        tableName = "shopapplyout";
                        noName = "channelallocoutnotice";
                    }
                    if (ModuleID.ToLower() == "shoparrivalbysupply" && CentralID.ToLower() == "channelarrivalnotice")
                    {
                        tableName = "Arrival";
                        noName = "ArrivalID";
                    }
                    if (ModuleID.ToLower() == "shopcheck1" && CentralID.ToLower() == "sales")
                    {
                        tableName = "vn_Check";
                        noName = "CheckID";
                    }
                    // This pair is matched a second time with the same table and key, so this
                    // branch rewrites the same values.
                    if (ModuleID.ToLower() == "shoparrivalbysupply" && CentralID.ToLower() == "channelarrivalnotice")
                    {
                        tableName = "Arrival";
                        noName = "ArrivalID";
                    }
                    if (ModuleID.ToLower() == "shopreceivebysupply" && CentralID.ToLower() == "channelpurchasereceipt")
                    {
                        tableName = "ShopTin";
                        noName = "ShopTinID";

                    }
                    if (ModuleID.ToLower() == "shoprenoticebysupply" && CentralID.ToLower() == "channelpurchaserenotice")
                    {
                        tableName = "PuReNotice";
                        noName = "PuReNoticeID";
                    }
                    if (ModuleID.ToLower() == "shopreturnbysupply" && CentralID.ToLower() == "channelpurchasereturn")
                    {
                        tableName = "Dealereturn";
                        noName = "DealereturnID";
                    }
                    if (ModuleID.ToLower() == BILLTYPE_SUBSCRIPTION && CentralID.ToLower() == BILLTYPE_SUBSCRIPTION)
                    {
                        tableName = BILLTYPE_SUBSCRIPTION;
                        noName = "subscriptionID";
                    }
                    if (ModuleID.ToLower() == "tokencoil" && CentralID.ToLower() == BILLTYPE_TOKENCOIL)
                    {
                        tableName = "tokencoil";
                        noName = "tokencoilid";
                    }
                    if (ModuleID.ToLower() == "vip" && CentralID.ToLower() == BILLTYPE_CUSTOMERVIP)
                    {
                        tableName = "Vip";
                        noName = "Vip";
                    }
                    if (ModuleID.ToLower() == "vipaddintegral" && CentralID.ToLower() == "memberpointsadjustment")
                    {
                        tableName = "vipaddintegral";
                        noName = "vipaddintegralID";
                    }
                    if (ModuleID.ToLower() == "vipaddvalue" && CentralID.ToLower() == "membervalueadjustment")
                    {
                        tableName = "vipaddvalue";
                        noName = "vipaddvalueID";
                    }
                    if (ModuleID.ToLower() == "vipgrade" && CentralID.ToLower() == "membergrade")
                    {
                        tableName = "vipgrade";
                        noName = "vipgrade";
                    }
                    if (ModuleID.ToLower() == "warepurenotice" && CentralID.ToLower() == "purchaserenotice")
                    {
                        tableName = "purenotice";
                        noName = "purenoticeID";
                    }

                    //------以下是中台连接仓库--------------------------------------------
                    if (ModuleID.ToLower() == "wbalance" && CentralID.ToLower() == "stockadjustment")
                    {
                        tableName = "Balance";
                        noName = "BalanceID";
                    }

                    if (ModuleID.ToLower() == "wmovein" && CentralID.ToLower() == "warehouseallocin")
                    {
                        // Only this pair sets fillter, limiting source rows to those with Type =
                        // 2. Every other pair leaves it empty and takes all rows.
                        tableName = "PuReceipt";
                        noName = "PuReceiptID";
                        fillter = "AND Type = 2 ";
                    }

                    if (ModuleID.ToLower() == "wmoveout" && CentralID.ToLower() == "warehouseallocout")
                    {
                        tableName = "PuReceipt";
                        noName = "PuReceiptID";
                    }
                    if (ModuleID.ToLower() == "wout" && CentralID.ToLower() == "warehousesend")
                    {
                        tableName = "Delivery";
                        noName = "DeliveryID";
                    }
                    if (ModuleID.ToLower() == "wpdstock" && CentralID.ToLower() == "stockcheck")
                    {
                        tableName = "PDStock";
                        noName = "PDStockID";
                    }
                    if (ModuleID.ToLower() == "wpurchase" && CentralID.ToLower() == BILLTYPE_PURCHASE)
                    {
                        tableName = "Purchase";
                        noName = "PurchaseID";
                    }
                    if (ModuleID.ToLower() == "wpurchasertn" && CentralID.ToLower() == "purchasereturn")
                    {
                        tableName = "PurchaseReturn";
                        noName = "PurchaseReturnID";
                    }
                    if (ModuleID.ToLower() == "wsorting" && CentralID.ToLower() == "sendnotice")
                    {
                        tableName = "Sorting";
                        noName = "SortingID";
                    }
                    #endregion
                    //创建临时表，存放任务
                    tempTableName = DatabaseService.NewTempTableName();
                    // Creates an empty work table for the result; SELECT TOP 0 … INTO copies the
                    // column shapes from Task without copying any rows. Its name comes from
                    // NewTempTableName.
                    sb.Clear();
                    // CAST(0 AS INT) gives Task_ID an INT column, so the generated identity from
                    // OUTPUT inserted.Task_ID fits.
                    sb.AppendLine("SELECT TOP 0 CAST(0 AS INT) AS Task_ID,Task_Type,Target_Type,Target_ID");
                    sb.AppendLine("INTO [" + tempTableName + "]");
                    sb.AppendLine("FROM Task ");
                    cmd = db.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();

                    //获取订阅中台服务
                    var targetApp = new string[] { "" };
                    sb.Clear();
                    sb.AppendLine("SELECT TOP 1 CentralID,TargetApp ");
                    sb.AppendLine("FROM [CentralActionSetting]");
                    sb.AppendLine("WHERE ModuleID = @ModuleID");
                    sb.AppendLine("AND CentralID = @CentralID");
                    cmd = db.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, ModuleID);
                    db.AddInParameter(cmd, "CentralID", DbType.AnsiString, CentralID);
                    var table_CentralAppKey = db.ExecuteDataSet(cmd).Tables[0];
                    if (table_CentralAppKey.Rows.Count == 1)
                    {
                        targetApp = table_CentralAppKey.Rows[0]["TargetApp"].ToString().Split(',');
                    }

                    sb.Clear();
                    sb.AppendLine("SELECT *  ");
                    sb.AppendLine("FROM [CentralTargetAppSetting]");
                    cmd = db.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = conn;
                    var table_AppKey = db.ExecuteDataSet(cmd).Tables[0];

                    #region 添加部分
                    sb.Clear();
                    // The OUTPUT clause copies each inserted Task row's generated Task_ID and
                    // other fields into the work table. That is how the caller later sees exactly
                    // the rows added by this call.
                    sb.AppendLine("INSERT INTO Task(Task_Type,Target_Type,Target_ID,[Grouping],[Receiver_App_Key])");
                    //添加转移
                    sb.AppendLine("OUTPUT inserted.Task_ID,inserted.Task_Type,inserted.Target_Type,inserted.Target_ID INTO [" + tempTableName + "] \n");

                    // The source table, the enabled settings and the app settings are cross-joined
                    // and filtered, giving one candidate per source key and enabled Post target
                    // app. Example: 100 goods keys and two enabled apps for the CentralID give up
                    // to 200 rows. DISTINCT folds repeats when several setting rows name the same
                    // app.
                    sb.AppendLine("SELECT DISTINCT 'Add', @CentralID,A." + noName + ",'',C.appKey");
                    sb.AppendLine("FROM [" + tableName + "] A, [CentralActionSettingEnable] B, [CentralTargetAppSetting] C");
                    // Setting rows are matched on CentralID and Action only, so an enabled Post
                    // row of any module with this CentralID counts.
                    sb.AppendLine("WHERE B.TargetApp = C.App AND B.[Enable] = 1  AND B.Action = 'Post' AND B.CentralID = @CentralID");
                    // The two NOT EXISTS checks make repeated runs add only keys not yet queued or
                    // archived for that app key. Example: a second run right after the first
                    // inserts nothing.
                    sb.AppendFormat("AND NOT EXISTS(SELECT 1 FROM Task B1 WHERE B1.Target_Type = @CentralID AND A.{0} = B1.Target_ID AND B1.Receiver_App_Key = C.appKey ) \n", noName);
                    sb.AppendFormat("AND NOT EXISTS(SELECT 1 FROM Task_History C1 WHERE C1.Target_Type = @CentralID AND A.{0} = C1.Target_ID AND C1.Receiver_App_Key = C.appKey) \n", noName);
                    // fillter is appended last and starts with AND, so it extends the WHERE
                    // clause; the Type column in it is not table-qualified.
                    sb.AppendLine(fillter);
                    cmd = db.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "CentralID", DbType.AnsiString, CentralID);
                    cmd.ExecuteNonQuery();
                    #endregion

                    sb.Clear();
                    sb.AppendLine("SELECT * FROM [" + tempTableName + "]");
                    cmd = db.GetSqlStringCommand(sb.ToString());
                    cmd.Connection = conn;
                    // Reads back only the rows inserted by this call, as captured by OUTPUT.
                    ds = db.ExecuteDataSet(cmd);
                    ds.Tables[0].TableName = "ExecTask";
                }

            }
            // Null unless the pair check found exactly one row.
            return ds;
        }

        /// <summary>
        /// 获取当前可推送目标(并且添加过滤[门店限制])
        /// </summary>
        /// <param name="billType"></param>
        /// <param name="strAction"></param>
        /// <param name="strCustomer_ID"></param>
        /// <param name="strWarehouse_No"></param>
        /// <param name="strSupply_No"></param>
        /// <returns></returns>
        public static DataTable GetCentralDetail(string billType, string strAction, string strCustomer_ID, string strWarehouse_No, string strSupply_No)
        {
            // Returns the targets from GetCentralInfo for billType and strAction that the given
            // customer, warehouse or supplier may reach, using its own connection and no
            // transaction. Unlike AddTask, the condition check looks the argument up directly in
            // the rights table instead of going through a bill table. A group whose matching
            // argument is blank passes.
            var sb = new StringBuilder();
            var db = DatabaseService.NewDatabase();

            using (var conn = db.CreateConnection())
            {
                conn.Open();
                //获取基本信息
                var dt = GetCentralInfo(db, conn, null, billType, strAction);
                // A null or empty target table is returned as it is.
                if (null == dt || dt.Rows.Count <= 0)
                {
                    return dt;
                }

                // Rows are marked deleted during the loop rather than removed. Delete on an
                // unchanged row only changes its state, so the foreach over dt.Rows stays valid
                // until AcceptChanges below.
                foreach (DataRow dr in dt.Rows)
                {
                    var moduleId = dr["ModuleID"].ToString();
                    var centralId = dr["CentralID"].ToString();
                    var action = dr["Action"].ToString();
                    var targetApp = dr["TargetApp"].ToString();
                    var dtCentralActionSettingConditionSet = default(DataTable);

                    sb.Clear();
                    // Only ModuleID, GroupID and Type are needed here, because the check does not
                    // go through a bill table.
                    sb.AppendLine("SELECT A.[ModuleID], A.[GroupID],A.[Type]");
                    sb.AppendLine("FROM CentralActionSettingConditionSet A WITH (NOLOCK) ");
                    sb.AppendLine("WHERE 1=1");
                    sb.AppendLine("AND A.ModuleID=@ModuleID");
                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                    {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, moduleId);
                        dtCentralActionSettingConditionSet = db.ExecuteDataSet(cmd).Tables[0];
                    }

                    var ifSkipUpdate = false;
                    var dtCentralActionSettingCondition = default(DataTable);
                    if (null != dtCentralActionSettingConditionSet && dtCentralActionSettingConditionSet.Rows.Count > 0)
                    {
                        sb.Clear();
                        sb.AppendLine("SELECT A.GroupID,A.[FieldName], A.[Value]");
                        sb.AppendLine("FROM CentralActionSettingCondition A WITH (NOLOCK) ");
                        sb.AppendLine("WHERE 1=1");
                        sb.AppendLine("AND A.ModuleID=@ModuleID");
                        sb.AppendLine("AND A.CentralID=@CentralID");
                        sb.AppendLine("AND A.Action=@Action");
                        sb.AppendLine("AND A.TargetApp=@TargetApp");
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                        {
                            cmd.Connection = conn;
                            db.AddInParameter(cmd, "ModuleID", DbType.AnsiString, moduleId);
                            db.AddInParameter(cmd, "CentralID", DbType.AnsiString, centralId);
                            db.AddInParameter(cmd, "Action", DbType.AnsiString, action);
                            db.AddInParameter(cmd, "TargetApp", DbType.AnsiString, targetApp);
                            dtCentralActionSettingCondition = db.ExecuteDataSet(cmd).Tables[0];
                        }

                        if (null != dtCentralActionSettingCondition && dtCentralActionSettingCondition.Rows.Count > 0)
                        {
                            foreach (DataRow drCentralActionSettingConditionSet in dtCentralActionSettingConditionSet.Rows)
                            {
                                var intGroupID = ConvertService.ConvertToInt(drCentralActionSettingConditionSet["GroupID"]);
                                // Groups without condition values for this target are skipped, as
                                // in AddTask.
                                var rows = dtCentralActionSettingCondition.AsEnumerable().Where(a => ConvertService.ConvertToInt(a["GroupID"]) == intGroupID);
                                if (rows.Count() > 0)
                                {
                                    var typeValue = drCentralActionSettingConditionSet["Type"].ToString().ToLower();
                                    var customRightTableName = string.Empty;
                                    var columnNameValue = string.Empty;
                                    var columnNameWhereValue = string.Empty;
                                    var ds = CentralCommon.ConvertDataSet(typeValue, typeValue, rows, string.Empty);
                                    // The switch picks both the rights column and which argument
                                    // to test: strCustomer_ID for "customer", strWarehouse_No for
                                    // "warehouse", and strSupply_No for "supply".
                                    switch (typeValue)
                                    {
                                        case "customer":
                                            {
                                                columnNameValue = "Customer_ID";
                                                columnNameWhereValue = strCustomer_ID;
                                                customRightTableName = Customer.GetCustomerTableCustomRight(db, conn, ds, true, true);
                                                break;
                                            }
                                        case BILLTYPE_WAREHOUSE:
                                            {
                                                columnNameValue = "Warehouse_No";
                                                columnNameWhereValue = strWarehouse_No;
                                                customRightTableName = Warehouse.GetWarehouseTableCustomRight(db, conn, ds, true, true);
                                                break;
                                            }
                                        case "supply":
                                            {
                                                columnNameValue = "Supply_No";
                                                columnNameWhereValue = strSupply_No;
                                                customRightTableName = Supply.GetSupplyTableCustomRight(db, conn, ds, true, true);
                                                break;
                                            }
                                        default:
                                            break;
                                    }

                                    // A blank argument, or a Type outside the three cases, leaves
                                    // the value empty and moves on to the next group without
                                    // rejecting the target. Example: calling with only
                                    // strWarehouse_No set skips every customer and supply group.
                                    if (string.IsNullOrWhiteSpace(columnNameWhereValue))
                                        continue;

                                    sb.Clear();
                                    sb.AppendLine("SELECT 1");
                                    sb.AppendLine("FROM [" + customRightTableName + "] A");
                                    sb.AppendLine("WHERE 1=1");
                                    // The argument is bound as a parameter, while the table and
                                    // column names are placed in the SQL text in brackets.
                                    sb.AppendLine("AND A.[" + columnNameValue + "] = @WhereValue");
                                    using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString()))
                                    {
                                        cmd.Connection = conn;
                                        db.AddInParameter(cmd, "WhereValue", DbType.AnsiString, columnNameWhereValue);
                                        var result = cmd.ExecuteScalar();
                                        // No matching row in the rights table (a null scalar) or a
                                        // value other than 1 rejects the target and stops checking
                                        // its other groups.
                                        if (null == result || ConvertService.ConvertToInt(result) != 1)
                                        {
                                            ifSkipUpdate = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A rejected target row is marked deleted, not removed, so the loop can
                    // continue.
                    if (ifSkipUpdate)
                    {
                        //无权限，删除记录
                        dr.Delete();
                    }
                }

                // AcceptChanges removes the rows marked deleted, so the returned table holds only
                // the allowed targets, all in the Unchanged state.
                dt.AcceptChanges();

                return dt;
            }
        }
    }
}
