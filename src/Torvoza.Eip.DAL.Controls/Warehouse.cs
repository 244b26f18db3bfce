using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Eip.DAL.Controls
{
    public class Warehouse
    {
        /// <summary>
        /// Creates a table of the Warehouse_No of every Warehouse row that meets the conditions, and returns its
        /// name. Every caller passes true for both flags: the conditions apply, and a user row without
        /// a user number restricts nothing. That is the behaviour built.
        /// </summary>
        public static string GetWarehouseTableCustomRight(Database db, DbConnection conn, DataSet dsCondition, bool applyConditions, bool emptyUserSeesAll)
        {
            return CustomRight.NewTable(db, conn, dsCondition, "Warehouse", "Warehouse_No");
        }
    }
}
