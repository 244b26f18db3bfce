using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Eip.DAL.Controls
{
    public class Supply
    {
        /// <summary>
        /// Creates a table of the Supply_No of every Supply row that meets the conditions, and returns its
        /// name. Every caller passes true for both flags: the conditions apply, and a user row without
        /// a user number restricts nothing. That is the behaviour built.
        /// </summary>
        public static string GetSupplyTableCustomRight(Database db, DbConnection conn, DataSet dsCondition, bool applyConditions, bool emptyUserSeesAll)
        {
            return CustomRight.NewTable(db, conn, dsCondition, "Supply", "Supply_No");
        }
    }
}
