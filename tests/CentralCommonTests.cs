/*
 * Checks two static helpers. One turns condition rows (field name and value) into the DataSet sent
 * for a central query. The other tells bill types apart from master-data types.
 */
using System.Data;
using Xunit;

namespace Torvoza.Central.Tests
{
    public class CentralCommonTests
    {
        [Fact]
        public void ConvertDataSet_MakesEqualsRowsAndInListTables()
        {
            DataTable conditions = new DataTable();
            conditions.Columns.Add("FieldName");
            conditions.Columns.Add("Value");
            conditions.Rows.Add("Region", "East");
            conditions.Rows.Add("Company", "C1");
            conditions.Rows.Add("Company", "C2");
            conditions.Rows.Add("Sort", " [空] ");

            // Region has one value and stays a plain row. Company has two values, so its row is
            // left empty and the values move to a separate table.
            DataSet ds = CentralAPI.ConvertDataSet("Customer", "customer", conditions.AsEnumerable(), "u01");

            DataTable main = ds.Tables[0];
            Assert.Equal("__customer__", main.TableName);
            Assert.Equal(4, main.Rows.Count);
            // The user number comes first, then one row per distinct field in input order, each
            // with the label and type code the test expects.
            Assert.Equal(new object[] { "userno", null, "u01", 0 }, Normalize(main.Rows[0]));
            Assert.Equal(new object[] { "Region", "区域", "East", 1 }, Normalize(main.Rows[1]));
            Assert.Equal(new object[] { "Company", "公司编号", "", 4 }, Normalize(main.Rows[2]));
            // The marker value keeps its leading space but loses the trailing one.
            Assert.Equal(new object[] { "Sort", "类别", " [空]", 1 }, Normalize(main.Rows[3]));

            // The extra table is named from the main table name and the lowercased field, and its
            // single column is the field name plus _ID.
            DataTable companies = ds.Tables["__customer__$company$"];
            Assert.Equal("Company_ID", companies.Columns[0].ColumnName);
            Assert.Equal(new[] { "C1", "C2" }, new[] { companies.Rows[0][0], companies.Rows[1][0] });
        }

        [Fact]
        public void IsBillType_KnowsBillsAndNotMasterData()
        {
            Assert.True(Task.IsBillType(Task.BILLTYPE_PURCHASE));
            // The regent_ prefix with a bill kind still counts as a bill; a plain word that
            // matches none of the constants does not.
            Assert.True(Task.IsBillType("regent_POS"));
            Assert.False(Task.IsBillType(Task.BILLTYPE_CUSTOMER));
            Assert.False(Task.IsBillType("Purchase"));
        }

        private static object[] Normalize(DataRow row)
        {
            // ItemArray returns a copy, so replacing DBNull leaves the row alone; null lets the
            // expected arrays be written plainly.
            object[] values = row.ItemArray;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] is System.DBNull) values[i] = null;
            }
            return values;
        }
    }
}
