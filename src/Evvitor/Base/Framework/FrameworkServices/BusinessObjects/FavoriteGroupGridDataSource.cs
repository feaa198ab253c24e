using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>Represents the data source component responsible for providing a paged view of the favorite
    /// groups.</summary>
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.BusinessObjects.GridDataSource" />
    public class FavoriteGroupGridDataSource : GridDataSource
    {
        /// <summary>
        /// Attribute holding the creator's origin key; used both for the "[ME]" filter and for the
        /// shared-favourites exclusion.
        /// </summary>
        private readonly string CREATED_BY_ATTRIBUTE_TYPE_NAME = "AT_CRT_BY";

        /// <summary>Initializes a new instance of the <see cref="FavoriteGroupGridDataSource" /> class.</summary>
        /// <param name="settings">The settings.</param>
        public FavoriteGroupGridDataSource(SettingsBase settings) : base(settings)
        {
            // A missing setting means false, so all visible groups are returned, not only shared
            // ones.
            OnlySharedFavorites = settings.TryGetValue("OnlySharedFavorites", out KeyValueSetting value) && value.ValueToBool();
        }

        /// <summary>Gets a value indicating whether only shared favorites will get returned in <see cref="GetProxiesInternal"/></summary>
        public bool OnlySharedFavorites { get; }

        /// <summary>Gets the permission required for an insert operation.</summary>
        /// <value>The required insert permission.</value>
        protected override PermissionType RequiredInsertPermission => PermissionType.OpenElement;

        /// <summary>Inserts the specified proxy.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="type">The type.</param>
        /// <param name="title">The title.</param>
        /// <returns>The inserted proxy.</returns>
        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            ProxyBase proxyBase = base.Insert(token, proxy, type, title);

            // Sharing needs both features. Without them no permission control is created, and
            // GetProxiesInternal limits the grid to groups the user created.
            if (token.Context.ActivatedFeatures.Contains("FavoriteGroupManagementSharing") && token.Context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature"))
            {
                // The control needs its origin key now, because it is referenced by that key
                // before the group's permissions are recalculated.
                IItem permissionControl = token.Context.Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
                permissionControl.Type = "OTX_PERMISSION_CONTROL";

                PermissionHelper.SetPermissionControlOwner(permissionControl, proxyBase);

                permissionControl.SetInitialNamingAttributeValue($"Permission Control_{proxyBase.OriginKey}_CREATOR");

                // Gives the creator a fixed permission set on the new group.
                permissionControl.SetOriginKeys("ATX_PERMISSION_SETS", new[] { "3CE0EE75-7CE7-4D07-8749-9EC35397A386" }, null);
                permissionControl.SetOriginKeys("ATX_PERMISSION_USERS", new[] { token.User.OriginKey }, null);

                // Links the control to the group; this replaces the group's permission controls
                // with just this one.
                proxyBase.PrimaryEntity.SetOriginKeys("ATX_PERMISSION_CONTROLS", new[] { permissionControl.OriginKey }, null);

                // Other users get no permissions before the recalculation, so a new group starts
                // private to its creator.
                PermissionHelper.SetPermissionForOtherUserToNoPermissions(proxyBase);
                PermissionHelper.RecalculatePermissions(proxyBase, token.Context, token.Facet);
            }

            return proxyBase;
        }

        /// <summary>Gets the proxies internal.</summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <param name="paging">The paging.</param>
        /// <param name="sorting">The sorting.</param>
        /// <param name="filter">The filter.</param>
        /// <param name="lastVersionStrategy">The last version strategy.</param>
        /// <returns>A enumerable list of proxies.</returns>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // Without both sharing features, visibility falls back to the creator filter. With
            // them, visibility is left to the permission controls.
            if (!token.Context.ActivatedFeatures.Contains("FavoriteGroupManagementSharing") || !token.Context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature"))
            {
                if (filter == null)
                {
                    filter = new ViewAttributeFilter(CREATED_BY_ATTRIBUTE_TYPE_NAME, "[ME]", ViewAttributeFilter.ViewAttributeFilterOperator.Contains);
                }
                else
                {
                    // Any caller filter is kept and combined with the creator condition by And, so
                    // neither can widen the other.
                    filter = new And(filter.YieldThis().Union(new ViewAttributeFilter(CREATED_BY_ATTRIBUTE_TYPE_NAME, "[ME]", ViewAttributeFilter.ViewAttributeFilterOperator.Contains).YieldThis()));
                }
            }

            IEnumerable<ProxyBase> proxies = base.GetProxiesInternal(token, proxy, paging, sorting, filter, lastVersionStrategy);

            // The shared-only filter runs after paging in the base call, so a page can hold fewer
            // items than its page size.
            return OnlySharedFavorites ? proxies.Where(p => p.PrimaryEntity.GetOriginKey(CREATED_BY_ATTRIBUTE_TYPE_NAME, CultureInfo.InvariantCulture) != token.User.OriginKey) : proxies;
        }
    }
}
