/*
 * Serves an element's details for review with every change refused: the checks for changing the
 * parent, consolidating, copying, inserting, moving and removing answer false, IsReadOnly and each
 * created facet view property are read-only, and OverrideCanAccess grants access. GetProxyInternal
 * swaps an element of a versioned release-cycle type for the last version entity the user may see.
 * Navigation is the only check left conditional.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Provides access to the details of an element using the context
    /// of the version that is in review.
    /// </summary>
    public class ReviewDetailDataSource : DetailDataSource
    {

        /// <summary>
        /// Constructor only for bean factory standard constructor implemetation.
        /// </summary>
        /// <param name="settings"></param>
        public ReviewDetailDataSource(Evvitor.Base.Framework.FrameworkServices.Configuration.SettingsBase settings)
            : base(settings)
        {
        }

        public override bool MapToEditorMode
        {
            get
            {
                return true;
            }
        }

        public override bool IsReadOnly(Configuration.Rules.ContextToken token, ProxyBase proxy)
        {
            return true;
        }

        protected override bool CanChangeParentInternal(Configuration.Rules.ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanConsolidateInternal(Configuration.Rules.ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanCopyInternal(Configuration.Rules.ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override bool CanInsertInternal(Configuration.Rules.ContextToken token, ProxyBase proxy, string type)
        {
            return false;
        }

        protected override bool CanMoveInternal(Configuration.Rules.ContextToken token, ProxyBase proxy, MoveAction moveAction)
        {
            return false;
        }

        protected override bool CanNavigateInternal(Configuration.Rules.ContextToken token, ProxyBase proxy)
        {
            if (token == null) return false;

            if (proxy == null) return false;

            // Only viewers are limited, and only for proxies the release behaviour reports as not
            // visible in viewer mode; other users may navigate to any proxy that passes the null
            // checks.
            if (FrameworkServices.Utilities.UserUtility.IsViewer(token.User) &&
                !token.Context.Behaviours.ReleaseBehaviour.IsVisibleInViewerMode(proxy, token))
            {
                return false;
            }

            return true;
        }

        protected override bool? CanRemoveInternal(Configuration.Rules.ContextToken token, ProxyBase proxy)
        {
            return false;
        }

        protected override Configuration.Rules.FacetViewProperty CreateFacetViewProperty(Configuration.GroupItem item, Configuration.GroupDefinition group)
        {
            var facetViewProperty =
                base.CreateFacetViewProperty(item, group);

            // Only the read-only flag of the property the base builds is changed; every other
            // setting is kept as the base made it.
            facetViewProperty.IsReadOnly = true;

            return facetViewProperty;
        }

        protected override ProxyBase GetProxyInternal(Configuration.Rules.ContextToken token, string id)
        {
            var proxy = base.GetProxyInternal(token, id);

            if (proxy == null)
            {
                return null;
            }

            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            // Only types registered in the release cycle that support versions are redirected; any
            // other type returns the base proxy unchanged at the end.
            if (
                releaseBehaviour.TryGetReleaseCycleElementType(proxy.PrimaryEntityType.Name, out var type) &&
                type.SupportsVersions
                )
            {
                // A proxy that already is a version entity is returned as found, with no lookup
                // and no extra permission check.
                if (type.IsVersionEntity(proxy.PrimaryEntity))
                {
                    return proxy;
                }

                // When the proxy comes from a shape that is not structure-building for the current
                // method, the last version is looked up with Exclude; without a defining shape, or
                // for a structure-building one, the strategy is detected from the token's role.
                var lastVersionStrategy =
                    proxy.DefiningShape != null && !ShapeUtility.IsStructureBuilding(proxy.DefiningShape, token.Context.Method, false)
                    ? Framework.Storage.LastVersionStrategy.Exclude
                    : Framework.Storage.LastVersionStrategy.DetectFromRole;

                var lastVersionEntity = releaseBehaviour.GetLastVersionEntity(
                    proxy.PrimaryEntity, token.Role, token.User, lastVersionStrategy,
                    false);

                // No last version for this role and user means nothing can be shown, so the lookup
                // fails with null.
                if (lastVersionEntity == null)
                {
                    return null;
                }

                proxy = ProxyBase.Get(token.Context, lastVersionEntity);

                // The replacement is a different entity from the one the base resolved, so
                // ShowElement is checked on it; without that permission null is returned.
                return PermissionHelper.IsPermitted(token, proxy.PrimaryEntity, PermissionType.ShowElement) ? proxy : null;
            }

            return proxy;
        }

        protected override bool OverrideCanAccess(Configuration.Rules.ContextToken token, ProxyBase proxy)
        {
            return true;
        }

    }
}
