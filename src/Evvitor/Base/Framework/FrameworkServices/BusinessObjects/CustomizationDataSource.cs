/*
 * Grid data source whose consolidation is handed to an IConfigCustomization service, chosen by the
 * name of the proxy's primary entity type. Both Consolidate and CanConsolidateInternal resolve the
 * service on every call. When none matches, consolidation is reported as impossible and
 * removedProxies is null.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services.Customizations;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class CustomizationDataSource : GridDataSource
    {
        public CustomizationDataSource(SettingsBase settings) : base(settings) { }

        public override bool Consolidate(ContextToken masterToken, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies, out IEnumerable<string> removedProxies)
        {
            if (!TryGetConfigCustomization(masterProxy, out IConfigCustomization configCustomization))
            {
                removedProxies = null;

                return false;
            }

            // Only the primary entities are handed over; the slave token is not used.
            return configCustomization.Consolidate(masterToken.Context, masterProxy.PrimaryEntity, slaveProxies.Select(x => x.PrimaryEntity), out removedProxies);
        }

        protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy)
        {
            if (!TryGetConfigCustomization(proxy, out IConfigCustomization configCustomization))
                return false;

            return configCustomization.CanConsolidate(token.Context, proxy.PrimaryEntity);
        }

        /// <summary>
        /// Takes the first registered service whose ConfigurationEntityType equals the type name,
        /// so the order the services are returned in decides between several matches.
        /// </summary>
        private bool TryGetConfigCustomization(ProxyBase proxy, out IConfigCustomization configCustomization) => ServiceLocator.Current.GetAllServices<IConfigCustomization>().TryGetFirst(x => x.ConfigurationEntityType == proxy.PrimaryEntityType.Name, out configCustomization);
    }
}
