/*
 * Serves only the signed-in user as a users data source. Every proxy lookup, by id or as fallback,
 * resolves to the proxy built from the token's context and user. Each operation overridden here is
 * refused: the consolidate, change-parent, copy, insert, move and remove checks answer false.
 * Insert and copy return null, Remove returns false, and Consolidate reports no removals. Callers
 * therefore see a fixed, single-item source that cannot be restructured through these members.
 */
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class CurrentUserDataSource : UsersDataSource
    {
        public CurrentUserDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override bool Consolidate(ContextToken masterToken,
            ProxyBase masterProxy,
            ContextToken slaveToken,
            IEnumerable<ProxyBase> slaveProxies,
            out IEnumerable<string> removedProxies)
        {
            // The out parameter must be assigned before returning, so an empty sequence is given
            // rather than null, meaning nothing was removed.
            removedProxies = Enumerable.Empty<string>();
            return false;
        }

        public override ProxyBase GetFallbackProxy(ContextToken token)
        {
            // The fallback is the same current-user proxy that GetProxyInternal returns, so a
            // failed lookup and a successful one give the same item.
            return ProxyBase.Get(token.Context, token.User);
        }

        public override ProxyBase Insert(ContextToken token,
            ProxyBase proxy,
            string type,
            string title)
        {
            return null;
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            return false;
        }

        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            return false;
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override ProxyBase CopyInternal(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
        {
            return null;
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            // The id argument is ignored, so any id, including null or an unknown one, maps to the
            // current user's proxy.
            return ProxyBase.Get(token.Context, token.User);
        }
    }
}
