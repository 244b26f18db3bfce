using System;
using System.Configuration;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace Torvoza.Core
{
    public static class DatabaseService
    {
        /// <summary>The connection string in the app's config that names the back end's database.</summary>
        public const string ConnectionName = "Torvoza";

        public static Database NewDatabase()
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectionName];
            return new GenericDatabase(settings.ConnectionString, DbProviderFactories.GetFactory(settings.ProviderName));
        }

        /// <summary>
        /// A fresh table name. It has no "#", so the table is a plain one that other connections can
        /// read too.
        /// </summary>
        public static string NewTempTableName()
        {
            return "Tmp_" + Guid.NewGuid().ToString("N");
        }
    }
}
