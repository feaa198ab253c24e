/*
 * Builds the SQL Server connection string for a storage collection from the application-wide
 * storage settings. Each collection gets its own database because the collection id is appended to
 * the database name. File sizing options from app settings are added to the result.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Web.Configuration;

namespace Evvitor.Web.Plugin.Base.Services
{
    /// <summary>
    /// Only the connection string derivation differs from the base selection service; the provider
    /// key names the SQL Server provider.
    /// </summary>
    public class PerCollectionSqlDatabaseStorageSelectionService : DatabaseStorageSelectionService
    {
        protected override string ProviderKey => PROVIDER_KEY;

        private const string DATABASE_CONNECTION_PROPERTY = "Database";
        private const string PROVIDER_KEY = "SqlServerStorageProvider";

        protected override string GetConnectionString(string storageCollectionId = null, string tenantId = null)
        {
            var connectionString = WebConfigurationManager.AppSettings["EVVITOR_STORAGE_SETTINGS"];
            var settings = CommonUtility.ParseConnectionString(connectionString);

            // Without a collection id, the database name and tenant stay as configured, so the
            // base database is addressed.
            if (!string.IsNullOrWhiteSpace(storageCollectionId))
            {
                // An empty or whitespace tenant becomes "_Default".
                settings["common.tenant"] = string.IsNullOrWhiteSpace(tenantId) ? "_Default" : tenantId;
                // Example: Database "Evvitor" with collection "c1" gives "Evvitor_c1".
                settings[DATABASE_CONNECTION_PROPERTY] = $"{settings[DATABASE_CONNECTION_PROPERTY]}_{storageCollectionId}";
            }

            var dataSize = WebConfigurationManager.AppSettings["SqlServer.PerCollection.DataSize"];
            var logSize = WebConfigurationManager.AppSettings["SqlServer.PerCollection.LogSize"];
            var dataFileGrowth = WebConfigurationManager.AppSettings["SqlServer.PerCollection.DataFileGrowth"];
            var logFileGrowth = WebConfigurationManager.AppSettings["SqlServer.PerCollection.LogFileGrowth"];

            // The four sizing values are written in every case, including when no collection id is
            // given.
            settings["common.datasize"] = dataSize;
            settings["common.logsize"] = logSize;
            settings["common.datafilegrowth"] = dataFileGrowth;
            settings["common.logfilegrowth"] = logFileGrowth;

            return CommonUtility.BuildConnectionString(settings);
        }
    }
}
