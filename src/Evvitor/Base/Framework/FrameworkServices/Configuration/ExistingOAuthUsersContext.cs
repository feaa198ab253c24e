using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    using BusinessObjects;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// Represents the existing OAuth users context.
    /// </summary>
    public class ExistingOAuthUsersContext : RelatedContextBase
    {
        /// <summary>
        /// Gets if the context allows creating new instances when they are not already available.
        /// </summary>
        /// <value>
        /// <c>true</c> if the context allows creating new instances; otherwise, <c>false</c>.
        /// </value>
        [XmlIgnore]
        public override bool CanAddNew => false;

        /// <summary>
        /// Determines if the context can associate items with the source item.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns>
        ///   <c>true</c> if the relation is allowed; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanAdd(ContextToken token, ProxyBase contextProxy)
        {
            // Always false, because CanAddNew is fixed to false; users reach this list only
            // through sign-in, never by adding them here.
            return CanAddNew;
        }

        /// <summary>
        /// Retrives the relation icon for the given item.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The related proxy.</param>
        /// <returns>The icon.</returns>
        public override string GetRelatedIcon(ContextToken token, ProxyBase proxy)
        {
            const string icon = "fa fa-user";
            return icon;
        }

        /// <summary>
        /// Checks if the context is empty.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns>True if it is empty, otherwise false.</returns>
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            // Runs the full GetInternal query, so an empty check costs as much as listing every
            // active user.
            return Get(token, contextProxy).IsEmpty();
        }

        /// <summary>
        /// Does the actual job of getting entities, meant to be overridden.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns>The entities.</returns>
        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            // Only users of type UTX_OAUTH_USER belong here; other user types from the same
            // storage are skipped.
            var users = StorageFindEntitiesUtility.GetAllUsers(token.Context.Storage)
                .Where(x => x.Type == "UTX_OAUTH_USER");
            var hash = new HashSet<ProxyBase>();

            // Users flagged ATX_ROLE_INACTIVE are hidden, which is how OnRemove takes them off
            // this list without deleting them.
            foreach (var user in users.Where(x => !x.GetAttributeValue<bool>("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture)))
            {
                // The HashSet drops a proxy that is returned twice; GetProxy may return null,
                // which is filtered out afterwards.
                hash.Add(GetProxy(token, user));
            }

            return hash.ExcludeNullValues();
        }

        /// <summary>
        /// Does the actual job of checking if the context is read only.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <returns><c>true</c> if read only, <c>false</c> otherwise.</returns>
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            // The checks run in order: explicit ReadOnly, group membership for non-admins, and the
            // data source all force read-only before either override can make it writable.
            if( ReadOnly )
            {
                return true;
            }

            // Only administrators may change the user list of a user group.
            if (contextProxy.PrimaryEntity is IUserGroup && !token.User.IsAdmin())
            {
                return true;
            }

            if (token.FacetView.DataSource.IsReadOnly(token, contextProxy))
            {
                return true;
            }

            // Never-read-only on the facet view beats the entity's own read-only state, but not
            // the three checks above.
            if (token.FacetView.OverrideReadOnlyContext == ReadOnlyContext.Never)
            {
                return false;
            }

            if (token.User.IsPrivileged)
            {
                return false;
            }

            // Reached only for non-privileged users with no override, so the entity's own state
            // decides.
            return contextProxy.PrimaryEntity.IsReadOnly();
        }

        /// <summary>
        /// Removes the relation between the context item and the related proxy.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <param name="relatedProxy">The related proxy, whose relation to the source we want to remove.</param>
        /// <returns>The <see cref="OperationResult"/>.</returns>
        protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (contextProxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // Only IUser entities can be deactivated; any other related entity is rejected rather
            // than unlinked.
            if (!(relatedProxy.PrimaryEntity is IUser user))
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // Removal is a soft deactivation: the user and its connections stay, and GetInternal
            // stops listing it.
            user.SetAttributeValue("ATX_ROLE_INACTIVE",true);

            return new OperationResult(OperationResultType.Success, Resources.OpResult_RemoveSucceeded);
        }
    }
}
