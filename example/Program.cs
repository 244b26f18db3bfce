/*
 * Creates the schema from schema.sql in the program's folder and seeds one module's central action
 * setting, its target app and the central system options, then starts the listener of
 * CentralPlatformStandIn. Both customers are inserted and queued as Add tasks inside one
 * transaction, which is committed before the collected task IDs are handed to
 * CentralAPI.ExecuteTask. Main then waits for the platform to report as many received IDs as were
 * queued, and prints both lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Stubs;
using Torvoza.Core;

namespace Torvoza.Central.Example
{
    /// <summary>
    /// The caller's part: the stand-in database with one module's settings and the central options,
    /// two customers saved in a transaction and queued, then the tasks pushed to the central platform.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                Execute(db, conn, null, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
                Execute(db, conn, null, "INSERT INTO CentralActionSettingEnable(ModuleID, CentralID, Action, TargetApp, Enable) VALUES ('agentcustomer', 'channel', 'Post', 'crm', 1)");
                Execute(db, conn, null, "INSERT INTO CentralTargetAppSetting(App, AppKey) VALUES ('crm', 'crm-key')");
                // @p0 binds CentralPlatformStandIn.Address, so the CentralApiAddress option holds
                // the same address that the listener started below registers as its prefix.
                Execute(db, conn, null, "INSERT INTO SystemOption(Name, Data) VALUES ('CentralApiAddress', @p0), ('CentralAppKey', 'demo-key'), ('CentralAppSecret', 'demo-secret'), ('CentralAllowPost', '1')", CentralPlatformStandIn.Address);

                CentralPlatformStandIn platform = new CentralPlatformStandIn("demo-key", "demo-secret");
                platform.Start();

                List<int> taskIDs = new List<int>();
                using (DbTransaction trans = conn.BeginTransaction())
                {
                    foreach (string customerID in new[] { "C001", "C002" })
                    {
                        Execute(db, conn, trans, "INSERT INTO Customer(Customer_ID, Abbrev) VALUES (@p0, @p0)", customerID);
                        taskIDs.Add(Task.AddTask(db, conn, trans, Task.BILLTYPE_CUSTOMER, customerID, Task.TaskType.Add));
                    }
                    trans.Commit();
                }
                Console.WriteLine("Queued task IDs: " + string.Join(", ", taskIDs));

                CentralAPI.ExecuteTask(taskIDs);
                // SpinUntil returns false after 20 seconds rather than throwing, so the next line
                // prints whatever IDs had arrived by then, which may be fewer than were queued.
                SpinWait.SpinUntil(() => platform.ReceivedTaskIds.Count == taskIDs.Count, TimeSpan.FromSeconds(20));
                Console.WriteLine("Central platform received task IDs: " + string.Join(", ", platform.ReceivedTaskIds));
            }
        }

        /// <summary>
        /// Binds each extra value in order as p0, p1 and so on, every one as AnsiString, and runs
        /// the text on conn. The schema and seed statements pass null for trans because they run
        /// before any transaction is begun.
        /// </summary>
        private static void Execute(Database db, DbConnection conn, DbTransaction trans, string sql, params object[] values)
        {
            DbCommand cmd = db.GetSqlStringCommand(sql);
            cmd.Connection = conn;
            cmd.Transaction = trans;
            for (int i = 0; i < values.Length; i++)
            {
                db.AddInParameter(cmd, "p" + i, DbType.AnsiString, values[i]);
            }
            cmd.ExecuteNonQuery();
        }
    }
}
