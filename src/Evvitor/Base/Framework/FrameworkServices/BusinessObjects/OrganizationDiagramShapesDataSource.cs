/*
 * Resolves diagram shape ids by loading the entity whose origin key equals the id. The entity is
 * wrapped in a proxy, and the base class infers the element container from that proxy. An id with
 * no stored entity yields null.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    internal class OrganizationDiagramShapesDataSource : DiagramShapesDataSource
    {
        public OrganizationDiagramShapesDataSource(SettingsBase settings) : base(settings)
        {
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            // The id is treated as an origin key and loaded from this data source's own context
            // storage; the token's context is used only to build the proxy.
            IEntity element = Context.Storage.LoadByOriginKey<IEntity>(id);
            if (element == null)
            {
                return null;
            }

            var proxy = ProxyBase.Get(token.Context, element);
            return InferElementContainerFromProxy(token, proxy);
        }
    }
}
