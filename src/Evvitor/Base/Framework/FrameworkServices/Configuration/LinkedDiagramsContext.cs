/*
 * Lists, read-only, the diagrams linked to the context entity's item whose type passes the related
 * filter, each mapped to a version proxy using the related-role strategy. An entity without an
 * item yields nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public class LinkedDiagramsContext : RelatedContextBase
    {
        public override bool CanAddNew
        {
            get
            {
                return false;
            }
        }

        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            // Always reports non-empty without querying, so the group is offered even when
            // GetInternal would return no diagrams.
            return false;
        }

        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            IItem item = contextProxy.PrimaryEntity.GetItemOfEntity();
            if (item == null) return Enumerable.Empty<ProxyBase>();

            // Proxies for which no version can be resolved come back null and are removed by
            // ExcludeNullValues.
            return item.GetLinkedDiagrams().Where(d => ContainsRelatedFilter(d.Type)).Select(d => GetVersionProxyOrSelf(ProxyBase.Get(contextProxy.Context, d), token, LastVersionStrategy.RelatedDetectFromRole)).ExcludeNullValues();
        }

        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            return true;
        }
    }
}
