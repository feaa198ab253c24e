/*
 * Merges database pools into a master pool. For each slave pool, every tenant named in a
 * used-by-storage attribute is copied into the master database by a stored procedure. The slave is
 * then pointed at the master connection string and marked suspended. Removing the slaves is left
 * to the consolidate behaviour, so this class reports no removed proxies and returns true once the
 * loop finishes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    internal class ConsolidateDatabasePoolDataSource : GridDataSource
    {
        /// <summary>
        /// Attribute type that holds the connection string on both master and slave pool entities.
        /// </summary>
        private const string CONNECTION_STRING_ATTRIBUTE_TYPE = "ATX_CONNECTION_STRING";

        public ConsolidateDatabasePoolDataSource(SettingsBase settings) : base(settings)
        {
        }

        /// <summary>
        /// The copy runs on the master server, which pulls the tenant's data from the slave using
        /// the slave's server, database, user and password passed as parameters. When Server and
        /// Database match as strings, the master and slave are the same database and nothing is
        /// copied.
        /// </summary>
        private static void CopyTenantFromSlaveToMaster(string masterConnectionString, string slaveConnectionString, string tenant)
        {
            var masterDict = CommonUtility.ParseConnectionString(masterConnectionString);
            var slaveDict = CommonUtility.ParseConnectionString(slaveConnectionString);

            if (CommonUtility.GetValue(masterDict, "Server") == CommonUtility.GetValue(slaveDict, "Server") &&
                CommonUtility.GetValue(masterDict, "Database") == CommonUtility.GetValue(slaveDict, "Database"))
            {
                // Source and target database are identical, nothing todo.
                return;
            }

            // Since the source database can be from another location, we use the
            // system credentials to connect to the target database.
            masterConnectionString = CommonUtility.BuildSystemConnectionString(masterDict);

            using (var masterConnection = GetConnection(masterConnectionString))
                using (var cmd = new SqlCommand("evvitor.CopyTenantFromExtern", masterConnection))
                {
                    // CommandTimeout is in seconds, so 21600 allows the whole tenant copy up to
                    // six hours before the command fails.
                    cmd.CommandTimeout = 21600;
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;
                    cmd.Parameters.AddWithValue("@location", CommonUtility.GetValue(slaveDict, "Server"));
                    cmd.Parameters.AddWithValue("@database", CommonUtility.GetValue(slaveDict, "Database"));
                    cmd.Parameters.AddWithValue("@passwd", CommonUtility.GetValue(slaveDict, "Password"));
                    cmd.Parameters.AddWithValue("@user", CommonUtility.GetValue(slaveDict, "User ID"));
                    cmd.Parameters.AddWithValue("@tenant", tenant);
                    cmd.ExecuteNonQuery();
                }
        }

        /// <summary>
        /// Opens the connection before returning it; the caller owns it and disposes it. Server
        /// info messages that carry errors are written to the system event log.
        /// </summary>
        private static SqlConnection GetConnection(string connectionString)
        {
            var connection = new SqlConnection(connectionString);
            connection.Open();
            connection.InfoMessage += (sender, e) =>
            {
                if (e.Errors.Count > 0)
                    LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, e.Message);
            };
            return connection;
        }

        public override bool Consolidate(
            ContextToken masterToken,
            ProxyBase masterProxy,
            ContextToken slaveToken,
            IEnumerable<ProxyBase> slaveProxies,
            out IEnumerable<string> removedProxies)
        {
            // Read once and reused as the copy target for every slave and tenant, and as the new
            // connection string of each slave.
            var masterConnectionString = masterProxy.PrimaryEntity.GetAttributeValue<string>(CONNECTION_STRING_ATTRIBUTE_TYPE);

            // Slaves are handled one at a time with no surrounding transaction. A copy that throws
            // stops the loop, and slaves processed before it stay repointed and suspended.
            foreach (var slaveProxy in slaveProxies)
            {
                // The prefix match ignores case, and attributes are read with the invariant
                // culture.
                var slaveAttributes = slaveProxy.PrimaryEntity.GetAttributes(null, CultureInfo.InvariantCulture.YieldThis()).Where(a => a.Type.StartsWith("application/x-attribute.used-by-storage-", StringComparison.OrdinalIgnoreCase)).ToList();
                var slaveConnectionString = slaveProxy.PrimaryEntity.GetAttributeValue<string>(CONNECTION_STRING_ATTRIBUTE_TYPE);

                foreach (var attribute in slaveAttributes)
                {
                    // The tenant is the text after the prefix, in its original case. Example: type
                    // application/x-attribute.used-by-storage-acme gives tenant acme.
                    var tenant = attribute.Type.Substring("application/x-attribute.used-by-storage-".Length);

                    // Write the data of the tenant (database pool slave) to the target database
                    CopyTenantFromSlaveToMaster(masterConnectionString, slaveConnectionString, tenant);
                }

                // Set connection-string so that the slave entity can be removed by the default-framework-implementation of the consolidate-database-pool-behaviour.
                slaveProxy.PrimaryEntity.SetAttributeValue(CONNECTION_STRING_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, masterConnectionString);

                // Suspend all slave-pools, that are referenced by the master-pool, so we can finally remove them within the consolidate-database-pool-behaviour
                slaveProxy.SetAttributeValue("ATX_POOL_STATUS", CultureInfo.InvariantCulture, "AVTX_SUSPEND");
            }

            // Nothing is reported as removed, because the slaves are only suspended here.
            removedProxies = Enumerable.Empty<string>();
            return true;
        }
    }
}
