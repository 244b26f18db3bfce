/*
 * Tests the settings that decide which central actions run for which target apps. It covers
 * loading and saving the five settings tables and the checks that read them. Every test shares one
 * database with the rest of the Central collection, so each uses its own module and central IDs
 * and asserts only on its own rows. Settings are found either by central ID or by "regent_" plus
 * the module ID, while a bare module ID finds nothing. Rows are put in with SQL through the
 * fixture helpers and read back the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Regent.DB;
using Torvoza.Core;
using Xunit;

namespace Torvoza.Central.Tests
{
    [Collection("Central")]
    public class SettingsTests
    {
        /// <summary>
        /// Every setting row made here targets the app named 'app'; the last parameter is the
        /// on/off Value.
        /// </summary>
        private const string AddSetting = "INSERT INTO CentralActionSetting(ModuleID, CentralID, Action, TargetApp, Value) VALUES (@p0, @p1, @p2, 'app', @p3)";

        [Fact]
        public void GetSettingData_LoadsTheFiveTablesByName()
        {
            // One row goes into each of the five tables, all under module mget, so each table can
            // be checked on its own below.
            CentralFixture.Run(AddSetting, "mget", "cget", "Add", 1);
            CentralFixture.Enable("mget", "cget", "Post", "appget", "kget");
            CentralFixture.Run("INSERT INTO CentralActionSettingCondition(ModuleID, CentralID, Action, TargetApp, GroupID, FieldName, Value) VALUES ('mget', 'cget', 'Post', 'appget', 1, 'Region', 'East')");
            CentralFixture.Run("INSERT INTO CentralActionSettingConditionSet(ModuleID, GroupID, Type) VALUES ('mget', 1, 'customer')");

            // Tables are looked up by name, so the test does not depend on their order in the
            // DataSet.
            DataSet ds = CentralAPI.GetSettingData();

            Assert.Equal(5, ds.Tables.Count);
            Assert.Single(ds.Tables["CentralActionSetting"].Select("ModuleID = 'mget'"));
            Assert.Single(ds.Tables["CentralActionSettingEnable"].Select("ModuleID = 'mget'"));
            Assert.Single(ds.Tables["CentralActionSettingCondition"].Select("ModuleID = 'mget' AND Value = 'East'"));
            Assert.Single(ds.Tables["CentralTargetAppSetting"].Select("App = 'appget' AND AppKey = 'kget'"));
            Assert.Single(ds.Tables["CentralActionSettingConditionSet"].Select("ModuleID = 'mget' AND Type = 'customer'"));
        }

        [Fact]
        public void SaveCentralSetting_ReplacesEnableAndConditionRows()
        {
            CentralFixture.Enable("msave", "csave", "Post", "appsave0", "ksave0");
            DataSet ds = CentralAPI.GetSettingData();
            // WriteXml in Compress writes only current rows, so the deleted row is absent from
            // what is saved and the added one is present.
            ds.Tables["CentralActionSettingEnable"].Select("ModuleID = 'msave'")[0].Delete();
            ds.Tables["CentralActionSettingEnable"].Rows.Add("msave", "csave", "Post", "appsave1", true);
            // The apostrophe in the value checks that quoting survives the save.
            ds.Tables["CentralActionSettingCondition"].Rows.Add("msave", "csave", "Post", "appsave1", 2, "City", "Xi'an");

            // The DataSet is sent as gzip-compressed XML with its schema, made by Compress below.
            CentralAPI.SaveCentralSetting(Compress(ds));

            DataTable enabled = CentralFixture.Query("SELECT TargetApp, Enable FROM CentralActionSettingEnable WHERE ModuleID = 'msave'");
            Assert.Equal("appsave1", Assert.Single(enabled.AsEnumerable())["TargetApp"]);
            Assert.True((bool)enabled.Rows[0]["Enable"]);
            DataTable conditions = CentralFixture.Query("SELECT GroupID, FieldName, Value FROM CentralActionSettingCondition WHERE ModuleID = 'msave'");
            Assert.Equal(new object[] { 2, "City", "Xi'an" }, Assert.Single(conditions.AsEnumerable()).ItemArray);
            // the rows of the other tests came back with the DataSet
            Assert.NotEmpty(CentralFixture.Query("SELECT * FROM CentralActionSettingEnable WHERE ModuleID <> 'msave'").Rows);
        }

        [Fact]
        public void IsExecuteAction_ByCentralIDOrRegentModuleID()
        {
            // The Enable row stores the action as 'post' and the enum lookup still finds it, so
            // action names are compared without case.
            CentralFixture.Enable("mexe", "cexe", "post", "appexe", "kexe");
            // A disabled UnPost row for the same target must not switch that action on.
            CentralFixture.Run("INSERT INTO CentralActionSettingEnable(ModuleID, CentralID, Action, TargetApp, Enable) VALUES ('mexe', 'cexe', 'UnPost', 'appexe', 0)");

            DataTable detail;
            Assert.True(ActionSetting.IsExecuteAction("cexe", CentralActionEnum.Post));
            // The regent_ prefix plus the module ID reaches the same settings, and detail lists
            // the enabled target apps.
            Assert.True(ActionSetting.IsExecuteAction("regent_mexe", CentralActionEnum.Post, out detail));
            Assert.Equal("appexe", Assert.Single(detail.AsEnumerable())["TargetApp"]);
            Assert.False(ActionSetting.IsExecuteAction("cexe", CentralActionEnum.UnPost));
            // A bare module ID without the prefix matches no setting.
            Assert.False(ActionSetting.IsExecuteAction("mexe", CentralActionEnum.Post));
        }

        [Fact]
        public void IsExecuteAction_SwitchIsOnlyForValueOne()
        {
            // Only a Value of 1 turns the action on; 0 and NULL both read as off.
            CentralFixture.Run(AddSetting, "mval", "cval1", "Add", 1);
            CentralFixture.Run(AddSetting, "mval", "cval0", "Add", 0);
            CentralFixture.Run(AddSetting, "mval", "cvalnull", "Add", null);

            // A lowercase 'add' still matches the stored 'Add'.
            Assert.True(ActionSetting.IsExecuteAction("cval1", "add"));
            Assert.False(ActionSetting.IsExecuteAction("cval0", "Add"));
            Assert.False(ActionSetting.IsExecuteAction("cvalnull", "Add"));
            // An action with no setting row at all is off.
            Assert.False(ActionSetting.IsExecuteAction("cval1", "Delete"));
        }

        [Fact]
        public void IsExecuteAction_FalseWithoutTheSettingsTables()
        {
            CentralFixture.Enable("mgone", "cgone", "Post", "appgone", "kgone");
            CentralFixture.Run(AddSetting, "mgone", "cgone", "Add", 1);
            // With the tables renamed, every query against them fails. The checks must then return
            // false and leave detail null rather than throw.
            CentralFixture.Run("ALTER TABLE CentralActionSettingEnable RENAME TO Enable_Away");
            CentralFixture.Run("ALTER TABLE CentralActionSetting RENAME TO Setting_Away");
            try
            {
                DataTable detail;
                Assert.False(ActionSetting.IsExecuteAction("cgone", CentralActionEnum.Post, out detail));
                Assert.Null(detail);
                Assert.False(ActionSetting.IsExecuteAction("cgone", "Add"));
            }
            finally
            {
                // The names are restored even when an assert fails, because every later test in
                // the collection reads these tables.
                CentralFixture.Run("ALTER TABLE Enable_Away RENAME TO CentralActionSettingEnable");
                CentralFixture.Run("ALTER TABLE Setting_Away RENAME TO CentralActionSetting");
            }
        }

        [Fact]
        public void CheckBillTypeOnlyAction_TrueForExactlyOneSettingRow()
        {
            // conly1 has exactly one setting row, conly2 has two (Add and Delete) and cnone has
            // none, so only conly1, by either key, passes.
            CentralFixture.Run(AddSetting, "monly1", "conly1", "Add", 1);
            CentralFixture.Run(AddSetting, "monly2", "conly2", "Add", 1);
            CentralFixture.Run(AddSetting, "monly2", "conly2", "Delete", 1);
            Database db = DatabaseService.NewDatabase();
            DataAccess da = new DataAccess();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                // The same cases run through both overloads: one on a Database with an open
                // connection, the other on a DataAccess.
                foreach (Func<string, bool> check in new Func<string, bool>[]
                {
                    billType => Task.CheckBillTypeOnlyAction(db, conn, null, billType),
                    billType => Task.CheckBillTypeOnlyAction(da, null, billType),
                })
                {
                    Assert.True(check("conly1"));
                    Assert.True(check("regent_monly1"));
                    Assert.False(check("conly2"));
                    Assert.False(check("cnone"));
                }
            }
        }

        [Fact]
        public void GetCentralInfo_GivesOneRowPerTargetAppWithItsAppKey()
        {
            CentralFixture.Enable("minfo", "cinfo", "Post", "appinfo1", "kinfo1");
            CentralFixture.Enable("minfo", "cinfo", "Post", "appinfo2", "kinfo2");
            // This target is enabled but has no CentralTargetAppSetting row, so it has no AppKey
            // and is left out of the result.
            CentralFixture.Run("INSERT INTO CentralActionSettingEnable(ModuleID, CentralID, Action, TargetApp, Enable) VALUES ('minfo', 'cinfo', 'Post', 'appnokey', 1)");
            DataAccess da = new DataAccess();

            // The action is passed in lowercase against the stored 'Post'.
            DataTable byCentralID = Task.GetCentralInfo(da, null, "cinfo", "post");
            DataTable byModuleID = Task.GetCentralInfo(da, null, "regent_minfo", "post");

            foreach (DataTable targets in new[] { byCentralID, byModuleID })
            {
                Assert.Equal(new[] { "appinfo1:kinfo1", "appinfo2:kinfo2" },
                    targets.AsEnumerable().Select(r => r["TargetApp"] + ":" + r["AppKey"]).OrderBy(s => s));
            }
        }

        [Fact]
        public void ConvertDataReaderToDataTable_CopiesColumnsAndRowsAndClosesTheReader()
        {
            // A NULL AppKey lets the test see how a database null is copied.
            CentralFixture.Run("INSERT INTO CentralTargetAppSetting(App, AppKey) VALUES ('appreader', NULL)");
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                DbCommand cmd = db.GetSqlStringCommand("SELECT App, AppKey FROM CentralTargetAppSetting WHERE App = 'appreader'");
                cmd.Connection = conn;
                IDataReader reader = db.ExecuteReader(cmd);

                // The helper reads the reader through and closes it, so the caller does not have
                // to.
                DataTable dt = Task.ConvertDataReaderToDataTable(reader);

                Assert.True(reader.IsClosed);
                Assert.Equal(new[] { "App", "AppKey" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // The NULL AppKey arrives as an empty string, not DBNull.
                Assert.Equal(new object[] { "appreader", "" }, Assert.Single(dt.AsEnumerable()).ItemArray);
            }
        }

        /// <summary>
        /// Produces the bytes SaveCentralSetting takes: the DataSet as XML with its schema, so
        /// column types come through, compressed with gzip.
        /// </summary>
        internal static byte[] Compress(DataSet ds)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress))
                {
                    // The GZipStream must be disposed before ToArray, because the gzip footer is
                    // written only when the stream closes.
                    ds.WriteXml(zip, XmlWriteMode.WriteSchema);
                }
                return ms.ToArray();
            }
        }
    }
}
