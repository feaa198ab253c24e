namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Security;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a read-only user data source in which only the proxy of the current user is editable.
    /// </summary>
    public class UserInformationDataSource : UsersDataSource
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="UserInformationDataSource" /> class.
		/// </summary>
		/// <param name="settings">The settings.</param>
		public UserInformationDataSource( Evvitor.Base.Framework.FrameworkServices.Configuration.SettingsBase settings) 
			: base(settings)
        {
        }

        /// <summary>
        /// Consolidates the specified master proxy with the slave proxy.
        /// </summary>
        /// <param name="masterToken">The master token.</param>
        /// <param name="masterProxy">The master proxy.</param>
        /// <param name="slaveToken">The slave token.</param>
        /// <param name="slaveProxies">The slave proxies.</param>
        /// <param name="removedProxies">The removed proxies.</param>
        /// <returns>
        ///   <c>true</c> if the slave proxies have been migrated, otherwise <c>false</c>.
        /// </returns>
        public override bool Consolidate(ContextToken masterToken, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies, out IEnumerable<string> removedProxies)
        {
            // Consolidation never migrates anything, so the out value is always an empty sequence,
            // never null.
            removedProxies = System.Linq.Enumerable.Empty<string>();
            return false;
        }

        /// <summary>
        /// Inserts the specified proxy into the proxy store.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="type">The type.</param>
        /// <param name="title">The title.</param>
        /// <returns>
        /// The new proxy.
        /// </returns>
        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            // Users cannot be created through this view; callers get null instead of a new proxy.
            return null;
        }

        /// <summary>
        /// Gets a value indicating whether the specified proxy is read-only in this datasource.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        /// <c>true</c> if the specified proxy is read-only, otherwise <c>false</c>.
        /// </returns>
        public override bool IsReadOnly(ContextToken token, ProxyBase proxy)
        {
            // Compared by reference, so editing is allowed only when ProxyBase.Get returns the
            // very instance passed in; a different proxy for the same user counts as read-only.
            return proxy != ProxyBase.Get(token.Context, token.User);
        }

        /// <summary>
        /// Removes the specified proxy from the proxy store.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        /// <c>true</c> if the proxy was removed, otherwise <c>false</c>.
        /// </returns>
        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            // Users cannot be removed through this view.
            return false;
        }

        /// <summary>
        /// Determines whether the specified user can perform a change parent operation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        ///   <c>true</c> if the user is allowed to change parent, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy)
        {
            // All structural operations on users are refused regardless of the user's rights; the
            // current user can only edit their own proxy's data.
            return false;
        }

        /// <summary>
        /// Determines whether the specified user can perform a consolidate operation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        /// <c>true</c> if the user has sufficient privileges to perform the consolidate operation, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        /// <summary>
        /// Determines whether the specified user can perform a copy operation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        /// <c>true</c> if the user has sufficient privileges to perform the copy operation, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        /// <summary>
        /// Determines whether the specified user can perform an insert operation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="type">The type.</param>
        /// <returns>
        /// <c>true</c> if the user has sufficient privileges to perform the insert operation, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type)
        {
            return false;
        }

        /// <summary>
        /// Determines whether the specified user can perform a move operation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="moveAction">The move action.</param>
        /// <returns>
        /// <c>true</c> if the user has sufficient privileges to perform the move operation, otherwise <c>false</c>.
        /// </returns>
        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            return false;
        }

        /// <summary>
        /// Determines whether the specified user can perform a remove operation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>
        ///   <c>true</c> if the user has sufficient privileges to perform the move operation, otherwise <c>false</c>.
        /// </returns>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            // A definite false, not null, so the result does not defer to any other check.
            return false;
        }

		/// <summary>
		/// Copies the specified user to the specified parent proxy.
		/// </summary>
		/// <param name="token">The context token.</param>
		/// <param name="proxy">The proxy.</param>
		/// <param name="newParentProxy">The parent proxy.</param>
		/// <returns>
		/// The new proxy.
		/// </returns>
		protected override ProxyBase CopyInternal(ContextToken token, ProxyBase proxy, ProxyBase newParentProxy)
        {
            // Copy is refused as well; callers get null instead of a new proxy.
            return null;
        }
    }
}
