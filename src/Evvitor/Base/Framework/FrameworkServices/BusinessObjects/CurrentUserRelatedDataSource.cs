/*
 * Wraps a related-items data source so that removing, checking removal and listing always work on
 * the current user's proxy instead of the proxy the caller passes. The base class does the actual
 * work with that substitute, built each time from the token's context and user.
 */
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class CurrentUserRelatedDataSource : RelatedDataSource
    {
        public CurrentUserRelatedDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            // The passed proxy is discarded, so a remove always targets the relation of the
            // current user, whatever item the caller named.
            var currentUserProxy = ProxyBase.Get(token.Context, token.User);
            return base.Remove(token, currentUserProxy);
        }

        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // Uses the same substitution as Remove, so the check and the action agree on which
            // proxy is meant.
            var currentUserProxy = ProxyBase.Get(token.Context, token.User);
            return base.CanRemoveInternal(token, currentUserProxy);
        }

        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            var currentUserProxy = ProxyBase.Get(token.Context, token.User);
            // The caller's lastVersionStrategy argument is not forwarded; DetectFromRole is passed
            // regardless of what was requested.
            return base.GetProxiesInternal(token,
                currentUserProxy,
                paging,
                sorting,
                filter,
                LastVersionStrategy.DetectFromRole);
        }
    }
}
