/*
 * When a new version or variant is created, both handlers route to one method that, for element
 * types requiring exclusive checkout, copies the origin keys under AT_CRT_BY into
 * ATX_CHECKED_OUT_BY on the new proxy's primary entity.
 */
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Events;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework
{
    public class TakeLockEventHandler : IVersionCreated, IVariantCreated
    {
        public void OnVariantCreated(ProxyBase proxy, ProxyBase createdFrom)
        {
            ReleaseLock(proxy);
        }

        public void OnVersionCreated(ProxyBase proxy, ProxyBase createdFrom)
        {
            ReleaseLock(proxy);
        }

        private void ReleaseLock(ProxyBase proxy)
        {
            // Proxies with no element type, or whose type needs no exclusive checkout, are left
            // unchanged.
            if (proxy.ElementType == null)
                return;

            if (!proxy.ElementType.IsExclusiveCheckoutRequired)
                return;

            var checkedOutByKey = RelatedEntitiesContext.GetOriginKeys(proxy.PrimaryEntity, "AT_CRT_BY", null);
            RelatedEntitiesContext.SetOriginKeys(proxy.PrimaryEntity, "ATX_CHECKED_OUT_BY", checkedOutByKey, null);
        }
    }
}
