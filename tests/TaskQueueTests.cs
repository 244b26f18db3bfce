/*
 * Tests how central pushes are queued in the Task table. Each enabled target app gets one row with
 * the kind of change, the central ID as Target_Type and the target's AppKey as receiver. Both
 * entry styles are used, one on a Database with an open connection and transaction, the other on a
 * DataAccess and its transaction, and each commits or rolls back the way the back end does.
 * Settings, conditions and customers are put in with SQL first, and tasks are read back by bill
 * ID. Each test keeps its bill IDs unique because the database is shared with the whole Central
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.DB;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Central.Tests
{
    [Collection("Central")]
    public class TaskQueueTests
    {
        /// <summary>
        /// Each setting row here is an Add with Value 1, which gives the single setting row that
        /// some delete cases depend on.
        /// </summary>
        private const string AddSetting = "INSERT INTO CentralActionSetting(ModuleID, CentralID, Action, TargetApp, Value) VALUES (@p0, @p1, 'Add', @p2, 1)";
        /// <summary>
        /// ColumnName and BillColumnName both take p4, tying a condition group to a table and its
        /// key column.
        /// </summary>
        private const string AddConditionSet = "INSERT INTO CentralActionSettingConditionSet(ModuleID, GroupID, Type, TableName, ColumnName, BillColumnName) VALUES (@p0, @p1, @p2, @p3, @p4, @p4)";
        /// <summary>
        /// Conditions here are always for the Post action, and rows sharing a GroupID are judged
        /// together.
        /// </summary>
        private const string AddCondition = "INSERT INTO CentralActionSettingCondition(ModuleID, CentralID, Action, TargetApp, GroupID, FieldName, Value) VALUES (@p0, @p1, 'Post', @p2, @p3, @p4, @p5)";

        /// <summary>Queues one bill the way the back end does: in a transaction opened on its own connection.</summary>
        private static T AddInTransaction<T>(bool commit, Func<Database, DbConnection, DbTransaction, T> addTask)
        {
            // Each call gets a fresh connection, and the using blocks close it even when the task
            // call throws.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    T result = addTask(db, conn, trans);
                    // The result is returned after a rollback too, so a test can see the ID that
                    // was handed out.
                    if (commit) trans.Commit(); else trans.Rollback();
                    return result;
                }
            }
        }

        private static int AddWithDataAccess(Func<DataAccess, IDbTransaction, int> addTask)
        {
            DataAccess da = new DataAccess();
            // The DataAccess owns its connection; the transaction opens on it and is committed
            // before the ID is returned.
            using (IDbTransaction trans = da.Connection.BeginTransaction())
            {
                int taskID = addTask(da, trans);
                trans.Commit();
                return taskID;
            }
        }

        private static string[] Tasks(string targetID)
        {
            // Rows come out as Task_Type|Target_Type|Receiver_App_Key in Task_ID order, for
            // example Add|cq1|kq1a.
            return CentralFixture.Query("SELECT Task_Type, Target_Type, Receiver_App_Key FROM Task WHERE Target_ID = @p0 ORDER BY Task_ID", targetID)
                .AsEnumerable().Select(r => string.Join("|", r.ItemArray)).ToArray();
        }

        private static int LastTaskID(string targetID)
        {
            // Gives the highest Task_ID for the bill, which the AddTask overloads are expected to
            // return.
            return ConvertService.ConvertToInt(CentralFixture.Query("SELECT MAX(Task_ID) FROM Task WHERE Target_ID = @p0", targetID).Rows[0][0]);
        }

        [Fact]
        public void AddTask_QueuesAPostTaskPerTargetApp()
        {
            CentralFixture.Enable("mq1", "cq1", "Post", "appq1a", "kq1a");
            CentralFixture.Enable("mq1", "cq1", "Post", "appq1b", "kq1b");

            // The task type is given as the string 'Add' rather than the enum.
            int taskID = AddInTransaction(true, (db, conn, trans) => Task.AddTask(db, conn, trans, "cq1", "BQ1", "Add"));

            // Two enabled Post targets give two rows, each with its own AppKey; their order is not
            // asserted.
            Assert.Equal(new[] { "Add|cq1|kq1a", "Add|cq1|kq1b" }, Tasks("BQ1").OrderBy(t => t));
            // The returned ID is that of the last row written.
            Assert.Equal(LastTaskID("BQ1"), taskID);
        }

        [Fact]
        public void AddTask_WithDataAccessAndTaskType()
        {
            CentralFixture.Enable("mq2", "cq2", "Post", "appq2", "kq2");

            // A regent_ module ID and the TaskType enum give the same result as a central ID and a
            // string.
            int taskID = AddWithDataAccess((da, trans) => Task.AddTask(da, trans, "regent_mq2", "BQ2", Task.TaskType.Update));

            Assert.Equal(new[] { "Update|cq2|kq2" }, Tasks("BQ2"));
            Assert.Equal(LastTaskID("BQ2"), taskID);
        }

        [Fact]
        public void AddTask_RollbackLeavesNoTask()
        {
            CentralFixture.Enable("mq3", "cq3", "Post", "appq3", "kq3");

            int taskID = AddInTransaction(false, (db, conn, trans) => Task.AddTask(db, conn, trans, "cq3", "BQ3", Task.TaskType.Add));

            // An ID is handed out inside the transaction even though no row remains after the
            // rollback.
            Assert.NotEqual(0, taskID);
            Assert.Empty(Tasks("BQ3"));
        }

        [Fact]
        public void AddTask_Delete_PostsForOneSettingRowElseUnPostsUnlessABill()
        {
            // cdel1 has one setting row and a Post target, so its Delete goes to the Post target.
            // cdel2 has no setting row, so it goes to its UnPost target. The purchase type has
            // only an UnPost target and, being a bill, queues nothing and returns 0.
            CentralFixture.Run(AddSetting, "mdel1", "cdel1", "appdel1");
            CentralFixture.Enable("mdel1", "cdel1", "Post", "appdel1", "kdel1");
            CentralFixture.Enable("mdel2", "cdel2", "UnPost", "appdel2", "kdel2");
            CentralFixture.Enable("mdel3", Task.BILLTYPE_PURCHASE, "UnPost", "appdel3", "kdel3");

            // Each style adds its key to the bill IDs so the two runs never see each other's rows.
            var styles = new Dictionary<string, Func<string, string, int>>
            {
                { "db", (billType, billID) => AddInTransaction(true, (db, conn, trans) => Task.AddTask(db, conn, trans, billType, billID, Task.TaskType.Delete)) },
                { "da", (billType, billID) => AddWithDataAccess((da, trans) => Task.AddTask(da, trans, billType, billID, "Delete")) },
            };
            foreach (var style in styles)
            {
                Assert.NotEqual(0, style.Value("cdel1", "BDEL1" + style.Key));
                Assert.Equal(new[] { "Delete|cdel1|kdel1" }, Tasks("BDEL1" + style.Key));
                Assert.NotEqual(0, style.Value("cdel2", "BDEL2" + style.Key));
                Assert.Equal(new[] { "Delete|cdel2|kdel2" }, Tasks("BDEL2" + style.Key));
                Assert.Equal(0, style.Value(Task.BILLTYPE_PURCHASE, "BDEL3" + style.Key));
                Assert.Empty(Tasks("BDEL3" + style.Key));
            }
        }

        [Fact]
        public void AddTask_ConditionKeepsOnlyTargetsTheBillsCustomerMeets()
        {
            CentralFixture.Enable("mcond", "ccond", "Post", "appcond", "kcond");
            // Group 1 checks the Customer table, matching the bill ID against Customer_ID.
            CentralFixture.Run(AddConditionSet, "mcond", 1, "Customer", "Customer", "Customer_ID");
            CentralFixture.Run(AddCondition, "mcond", "ccond", "appcond", 1, "Region", "East");
            // 'east' still meets the condition 'East', so the field comparison ignores case;
            // 'West' does not meet it.
            CentralFixture.Run("INSERT INTO Customer(Customer_ID, Region) VALUES ('CUcond1', 'east'), ('CUcond2', 'West')");

            Assert.NotEqual(0, AddInTransaction(true, (db, conn, trans) => Task.AddTask(db, conn, trans, "ccond", "CUcond1", "Add")));
            // A bill whose customer fails the only target's conditions queues nothing and returns
            // 0.
            Assert.Equal(0, AddInTransaction(true, (db, conn, trans) => Task.AddTask(db, conn, trans, "ccond", "CUcond2", "Add")));
            Assert.NotEqual(0, AddWithDataAccess((da, trans) => Task.AddTask(da, trans, "ccond", "CUcond1", "Add")));
            Assert.Equal(0, AddWithDataAccess((da, trans) => Task.AddTask(da, trans, "ccond", "CUcond2", "Add")));
            // CUcond1 was queued once by each style.
            Assert.Equal(2, Tasks("CUcond1").Length);
            Assert.Empty(Tasks("CUcond2"));
        }

        [Fact]
        public void AddTask_DataTable_QueuesAddUpdateAndDeleteByRowState()
        {
            CentralFixture.Run(AddSetting, "mdt", "cdt", "appdt");
            CentralFixture.Enable("mdt", "cdt", "Post", "appdt", "kdt");
            DataTable bills = ChangedBills("DT");

            // Tasks follow each row's state: Unchanged rows are skipped, Modified rows give
            // Update, Deleted rows give Delete and Added rows give Add.
            int taskID = AddInTransaction(true, (db, conn, trans) => Task.AddTask(db, conn, trans, bills, "cdt", "Bill_ID", true));

            Assert.Empty(Tasks("DT1"));
            Assert.Equal(new[] { "Update|cdt|kdt" }, Tasks("DT2"));
            Assert.Equal(new[] { "Delete|cdt|kdt" }, Tasks("DT3"));
            Assert.Equal(new[] { "Add|cdt|kdt" }, Tasks("DT4"));
            // The returned ID belongs to DT4, the last task written.
            Assert.Equal(LastTaskID("DT4"), taskID);
        }

        [Fact]
        public void AddTask_DataTable_CollectsOneTaskIDPerRow()
        {
            CentralFixture.Run(AddSetting, "mdl", "cdl", "appdl");
            CentralFixture.Enable("mdl", "cdl", "Post", "appdl", "kdl");
            DataTable bills = ChangedBills("DL");
            List<int> taskList = new List<int>();

            // The ref list gets one ID per queued row, and the result is true because rows were
            // queued.
            bool queued = AddInTransaction(true, (db, conn, trans) => Task.AddTask(db, conn, trans, bills, "cdl", "Bill_ID", true, ref taskList));

            Assert.True(queued);
            // The expected order is the deleted row, then the modified one, then the added one,
            // not the rows' order in the table.
            Assert.Equal(new[] { LastTaskID("DL3"), LastTaskID("DL2"), LastTaskID("DL4") }, taskList);
        }

        /// <summary>Bills prefix1 (unchanged), prefix2 (modified), prefix3 (deleted) and prefix4 (added).</summary>
        private static DataTable ChangedBills(string prefix)
        {
            DataTable bills = new DataTable();
            bills.Columns.Add("Bill_ID");
            bills.Columns.Add("Memo");
            for (int i = 1; i <= 3; i++) bills.Rows.Add(prefix + i, "");
            // AcceptChanges marks the first three rows Unchanged, so the edit, delete and add that
            // follow produce the other three states.
            bills.AcceptChanges();
            bills.Rows[1]["Memo"] = "changed";
            bills.Rows[2].Delete();
            bills.Rows.Add(prefix + 4, "");
            return bills;
        }

        [Fact]
        public void GetCentralDetail_KeepsTargetsWhoseConditionsTheCustomerMeets()
        {
            CentralFixture.Enable("mdet", "cdet", "Post", "appdet", "kdet");
            // The type 'customer' and field 'company' are lowercase here, and they still match, so
            // these names are compared without case.
            CentralFixture.Run(AddConditionSet, "mdet", 1, "customer", "Customer", "Customer_ID");
            CentralFixture.Run(AddCondition, "mdet", "cdet", "appdet", 1, "Region", "East");
            CentralFixture.Run(AddCondition, "mdet", "cdet", "appdet", 1, "Region", "North");
            CentralFixture.Run(AddCondition, "mdet", "cdet", "appdet", 1, "company", "CO1");
            CentralFixture.Run("INSERT INTO Customer(Customer_ID, Region, Company_ID) VALUES ('CUdet1', 'North', 'CO1'), ('CUdet2', 'North', 'CO2'), ('CUdet3', 'West', 'CO1')");

            // Values for the same field are alternatives (East or North), while different fields
            // must all hold. CUdet1 (North, CO1) passes, CUdet2 fails on company and CUdet3 fails
            // on region.
            Assert.Equal("kdet", Assert.Single(Task.GetCentralDetail("cdet", "post", "CUdet1", "", "").AsEnumerable())["AppKey"]);
            Assert.Empty(Task.GetCentralDetail("cdet", "post", "CUdet2", "", "").Rows);
            Assert.Empty(Task.GetCentralDetail("cdet", "post", "CUdet3", "", "").Rows);
            // With no customer given, the target is kept without checking conditions.
            Assert.Single(Task.GetCentralDetail("cdet", "post", "", "", "").AsEnumerable());
        }

        [Fact]
        public void GetCentralDetail_EmptyMarkerMatchesAnEmptyOrMissingValue()
        {
            CentralFixture.Enable("mdetw", "cdetw", "Post", "appdetw", "kdetw");
            CentralFixture.Run(AddConditionSet, "mdetw", 1, "warehouse", "Warehouse", "Warehouse_No");
            // Here the condition value is the marker that stands for an empty value.
            CentralFixture.Run(AddCondition, "mdetw", "cdetw", "appdetw", 1, "WareGroup", "[空]");
            // cdetw4 has its own Enable row but reuses appdetw, whose AppKey was set by the Enable
            // above.
            CentralFixture.Run("INSERT INTO CentralActionSettingEnable(ModuleID, CentralID, Action, TargetApp, Enable) VALUES ('mdetw', 'cdetw4', 'Post', 'appdetw', 1)");
            CentralFixture.Run(AddCondition, "mdetw", "cdetw4", "appdetw", 1, "WareGroup", "G1");
            CentralFixture.Run(AddCondition, "mdetw", "cdetw4", "appdetw", 1, "WareGroup", "[空]");
            CentralFixture.Run("INSERT INTO Warehouse(Warehouse_No, WareGroup) VALUES ('W1', NULL), ('W2', ''), ('W3', 'G1'), ('W4', 'G2')");

            // W1 (NULL) and W2 ('') both meet the marker; W3 with G1 does not.
            Assert.Single(Task.GetCentralDetail("cdetw", "post", "", "W1", "").AsEnumerable());
            Assert.Single(Task.GetCentralDetail("cdetw", "post", "", "W2", "").AsEnumerable());
            Assert.Empty(Task.GetCentralDetail("cdetw", "post", "", "W3", "").Rows);
            foreach (string warehouse in new[] { "W1", "W2", "W3" })
            {
                // With G1 and the marker as alternatives, W1, W2 and W3 all pass, and only W4 (G2)
                // fails.
                Assert.Single(Task.GetCentralDetail("cdetw4", "post", "", warehouse, "").AsEnumerable());
            }
            Assert.Empty(Task.GetCentralDetail("cdetw4", "post", "", "W4", "").Rows);
        }

        [Fact]
        public void PostTask_QueuesEveryRecordOnceForEachEnabledTargetApp()
        {
            // Both modules get a setting row and an enabled Post target on apppost; the payment
            // one reuses kpost from the Enable before it.
            CentralFixture.Run(AddSetting, "agentcustomer", Task.BILLTYPE_CUSTOMER, "apppost");
            CentralFixture.Enable("agentcustomer", Task.BILLTYPE_CUSTOMER, "Post", "apppost", "kpost");
            CentralFixture.Run(AddSetting, "cpayment", Task.BILLTYPE_RETURNRECEIPT, "apppost");
            CentralFixture.Run("INSERT INTO CentralActionSettingEnable(ModuleID, CentralID, Action, TargetApp, Enable) VALUES ('cpayment', @p0, 'Post', 'apppost', 1)", Task.BILLTYPE_RETURNRECEIPT);
            CentralFixture.Run("INSERT INTO Customer(Customer_ID) VALUES ('CUpost1'), ('CUpost2')");
            CentralFixture.Run("INSERT INTO Payment(Payment_No) VALUES ('PAY1'), ('PAY2')");
            // Every customer in the shared table is expected, including those other tests added,
            // so the list is read from the database rather than written out.
            string[] customers = CentralFixture.Query("SELECT DISTINCT Customer_ID FROM Customer").AsEnumerable().Select(r => "Add|channel|" + r[0]).ToArray();

            // The returned DataSet carries an ExecTask table with one row per queued task.
            DataTable channel = Task.PostTask("agentcustomer", Task.BILLTYPE_CUSTOMER, "u1").Tables["ExecTask"];
            DataTable payment = Task.PostTask("cpayment", Task.BILLTYPE_RETURNRECEIPT, "u1").Tables["ExecTask"];

            Assert.Equal(customers.OrderBy(s => s), ExecTasks(channel));
            Assert.Equal(new[] { "Add|returnReceipt|PAY1", "Add|returnReceipt|PAY2" }, ExecTasks(payment));
            // Every task from both calls went to the single target key.
            Assert.Equal(new[] { "kpost" }, CentralFixture.Query("SELECT DISTINCT Receiver_App_Key FROM Task WHERE Target_Type IN ('channel', 'returnReceipt')").AsEnumerable().Select(r => r[0]));
            // The Task_ID shown in ExecTask is the one stored in Task.
            Assert.Equal(channel.Rows[0]["Task_ID"].ToString(), LastTaskID(channel.Rows[0]["Target_ID"].ToString()).ToString());
            // A second call queues nothing, so a record already queued is not queued twice.
            Assert.Empty(Task.PostTask("agentcustomer", Task.BILLTYPE_CUSTOMER, "u1").Tables["ExecTask"].Rows);
            // A bill type with no setting for this module gives null rather than an empty set.
            Assert.Null(Task.PostTask("agentcustomer", Task.BILLTYPE_WAREHOUSE, "u1"));
        }

        private static IEnumerable<string> ExecTasks(DataTable execTask)
        {
            // Rows become Task_Type|Target_Type|Target_ID and are sorted, so the order of queuing
            // does not matter.
            return execTask.AsEnumerable().Select(r => r["Task_Type"] + "|" + r["Target_Type"] + "|" + r["Target_ID"]).OrderBy(s => s);
        }
    }
}
