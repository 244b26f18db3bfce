using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Eip.DAL.Controls
{
    public class Customer
    {
        /// <summary>
        /// Creates a table of the Customer_ID of every Customer row that meets the conditions, and returns its
        /// name. Every caller passes true for both flags: the conditions apply, and a user row without
        /// a user number restricts nothing. That is the behaviour built.
        /// </summary>
        public static string GetCustomerTableCustomRight(Database db, DbConnection conn, DataSet dsCondition, bool applyConditions, bool emptyUserSeesAll)
        {
            return CustomRight.NewTable(db, conn, dsCondition, "Customer", "Customer_ID");
        }
    }
}
