/*
 * Builds the SQL Server connection string for a setup where each storage collection, and each
 * tenant in it, has its own database. The base settings from EVVITOR_STORAGE_SETTINGS are parsed
 * first. When a collection is given, the database name gets a suffix; sizing settings are then
 * added, and the parameters are rebuilt into a string.
 */
using System.Web.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class MultipleSqlDatabaseStorageSelectionService : DatabaseStorageSelectionService
    {
        const string DATABASE_CONNECTION_PROPERTY = "Database";
        const string PROVIDER_KEY = "SqlServerStorageProvider";

        protected override string ProviderKey
        {
            get { return PROVIDER_KEY; }
        }

        protected override string GetConnectionString(string storageCollectionId = null, string tenantId = null)
        {
            var connectionParameters = CommonUtility.ParseConnectionString(WebConfigurationManager.AppSettings["EVVITOR_STORAGE_SETTINGS"]);

            if (!string.IsNullOrWhiteSpace(storageCollectionId))
            {
                var databaseName = connectionParameters[DATABASE_CONNECTION_PROPERTY];

                // For database "Evvitor", collection "C1" and tenant "T1" this gives
                // "Evvitor_C1_T1"; with no tenant it gives "Evvitor_C1".
                databaseName = string.IsNullOrWhiteSpace(tenantId) ? databaseName + "_" + storageCollectionId : databaseName + "_" + storageCollectionId + "_" + tenantId;

                connectionParameters[DATABASE_CONNECTION_PROPERTY] = databaseName;
            }

            // Sizing values come from the Tenant settings when a tenant is given and from the
            // StorageCollection settings otherwise, even when no collection id is given; for
            // example, with tenant T1 the data size is read from
            // SqlServer.Multiple.Tenant.DataSize.
            var sizePrefix = string.IsNullOrWhiteSpace(tenantId) ? "StorageCollection" : "Tenant";

            var dataSize = WebConfigurationManager.AppSettings["SqlServer.Multiple." + sizePrefix + ".DataSize"];
            var logSize = WebConfigurationManager.AppSettings["SqlServer.Multiple." + sizePrefix + ".LogSize"];
            var dataFileGrowth = WebConfigurationManager.AppSettings["SqlServer.Multiple." + sizePrefix + ".DataFileGrowth"];
            var logFileGrowth = WebConfigurationManager.AppSettings["SqlServer.Multiple." + sizePrefix + ".LogFileGrowth"];

            // The four sizing values are passed on under common.* keys exactly as read, which is
            // null when an app setting is absent.
            connectionParameters["common.datasize"] = dataSize;
            connectionParameters["common.logsize"] = logSize;
            connectionParameters["common.datafilegrowth"] = dataFileGrowth;
            connectionParameters["common.logfilegrowth"] = logFileGrowth;

            return CommonUtility.BuildConnectionString(connectionParameters);
        }
    }
}
