/*
 * Serves overview pages from a table editor data source anchored at a fixed root id. Lookups pass
 * the base result through Select. When that yields null for any id other than the root, the first
 * child of the root is returned instead, and GetFallbackProxy supplies that same child.
 */
using System;
using System.Linq;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class OverviewPageDataSource : TableEditorDataSource
    {
        private const string ROOT_PROXY_ID = "CAD365AF-4235-4A21-8336-BDE4BB09A244";

        public OverviewPageDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override ProxyBase GetFallbackProxy(ContextToken token)
        {
            var rootProxy = GetProxy(token, ROOT_PROXY_ID);
            // FirstOrDefault makes the fallback null when the root has no children.
            return GetProxies(token, rootProxy).FirstOrDefault();
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            ProxyBase proxy = Select(base.GetProxyInternal(token, id), token);
            // A missing root id returns null instead of falling back, since the fallback itself
            // starts from the root.
            if (proxy == null && !ROOT_PROXY_ID.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                return GetFallbackProxy(token);
            }

            return proxy;
        }
    }
}
