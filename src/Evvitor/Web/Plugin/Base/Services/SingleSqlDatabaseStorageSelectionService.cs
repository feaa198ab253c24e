/*
 * Builds the SQL Server connection string for a setup where all storage collections and tenants
 * share one database. They are told apart by a common.tenant value added to the base settings from
 * EVVITOR_STORAGE_SETTINGS.
 */
using System.Web.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class SingleSqlDatabaseStorageSelectionService : DatabaseStorageSelectionService
    {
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
                // Collection C1 gives common.tenant C1, and C1 with tenant T1 gives C1_T1; a
                // tenant without a collection id adds nothing.
                connectionParameters["common.tenant"] = string.IsNullOrWhiteSpace(tenantId) ? storageCollectionId : string.Format("{0}_{1}", storageCollectionId, tenantId);
            }

            return CommonUtility.BuildConnectionString(connectionParameters);
        }
    }
}
