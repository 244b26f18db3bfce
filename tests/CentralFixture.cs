using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Stubs;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Central.Tests
{
    /// <summary>
    /// One stand-in database made from sql/schema.sql, with the central options, and the
    /// central-platform stand-in, shared by every test of the collection: the tests run one at a
    /// time, and each uses its own module IDs and rows.
    /// </summary>
    public class CentralFixture
    {
        public const string AppKey = "app-key-1";
        public const string AppSecret = "app-secret-1";

        public CentralFixture()
        {
            Run(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            Run("INSERT INTO SystemOption(Name, Data) VALUES ('CentralApiAddress', @p0), ('CentralAppKey', @p1), ('CentralAppSecret', @p2), ('CentralAllowPost', '1')",
                CentralPlatformStandIn.Address, AppKey, AppSecret);
            Platform = new CentralPlatformStandIn(AppKey, AppSecret);
            Platform.RegisterApplication("App One", AppKey);
            Platform.RegisterApplication("App One", AppKey);
            Platform.RegisterApplication("App Two", AppKey);
            Platform.RegisterApplication("Other App", "app-key-2");
            Platform.Start();
        }

        public CentralPlatformStandIn Platform { get; private set; }

        public static void Run(string sql, params object[] values)
        {
            Query(sql, values);
        }

        public static DataTable Query(string sql, params object[] values)
        {
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd = db.GetSqlStringCommand(sql);
                cmd.Connection = conn;
                for (int i = 0; i < values.Length; i++)
                {
                    db.AddInParameter(cmd, "p" + i, DbType.Object, values[i]);
                }
                DataSet ds = db.ExecuteDataSet(cmd);
                return ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }

        /// <summary>An enabled push of the module to the target app, whose AppKey is given.</summary>
        public static void Enable(string moduleID, string centralID, string action, string targetApp, string appKey)
        {
            Run("INSERT INTO CentralActionSettingEnable(ModuleID, CentralID, Action, TargetApp, Enable) VALUES (@p0, @p1, @p2, @p3, 1)", moduleID, centralID, action, targetApp);
            Run("INSERT INTO CentralTargetAppSetting(App, AppKey) VALUES (@p0, @p1)", targetApp, appKey);
        }
    }

    [CollectionDefinition("Central")]
    public class CentralCollection : ICollectionFixture<CentralFixture>
    {
    }
}
