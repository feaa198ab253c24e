/*
 * Migrates favorite group diagrams to permission based sharing, once. It runs only when both
 * sharing features are active. It returns true early when a change restriction configuration
 * already carries the feature flag marker attribute. Otherwise each favorite group diagram gets a
 * new permission control item that grants its creator a fixed permission set, and other users lose
 * their permissions on it. Permissions are then recalculated for all these diagrams, and a marker
 * configuration is stored so that later runs stop at the early check.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{/// <summary version="Base-v29.5.0">
/// This converter operation ensures the new sharing capability for favorites.
/// </summary>
    public class EnsureNewFavoritesSharing : CustomStorageOperationBase
    {
        private readonly IContext _context;

        /// <inheritdoc/>
        public EnsureNewFavoritesSharing(IContext context, OperationSetting settings)
        {
            _context = context;
        }

        /// <inheritdoc/>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // With either feature inactive nothing is changed and false is returned.
            if (!_context.ActivatedFeatures.Contains("FavoriteGroupManagementSharing") || !_context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature"))
            {
                return false;
            }

            var changeRestrictionByPermissionConfigurations = _context.Storage.FindEntities<IItem>(typeStringFilter: "OTX_CUSTOMIZATION_CHANGE_RESTRICTION_BY_PERMISSION".YieldThis(), permissionType: PermissionType.OpenElement);

            // The marker attribute is written at the end of this method, so finding it on any
            // configuration means the migration already ran, and true is returned without changes.
            if (changeRestrictionByPermissionConfigurations.Any(c => c.GetAttributeValue<bool>("application/x-attribute.feature-flag-activated-before.FavoriteGroupManagementSharing", CultureInfo.InvariantCulture)))
            {
                return true;
            }

            var facet = _context.Rules.Facets["Favorites"];
            // Diagrams are wrapped in proxies and kept in a list, so the same objects are updated
            // in the loop and then recalculated.
            var favoriteGroupDiagrams = _context.Storage.FindEntities<IDiagram>(typeStringFilter: "MTX_FAVORITE_GROUP".YieldThis(), permissionType: PermissionType.OpenElement).Select(d => ProxyBase.Get(_context, d, null)).ToList();

            foreach (var favoriteGroupDiagram in favoriteGroupDiagrams)
            {
                var permissionControl = _context.Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
                permissionControl.Type = "OTX_PERMISSION_CONTROL";
                permissionControl.SetPermissionControlOwner(favoriteGroupDiagram);
                // The name joins the diagram's origin key with a creator suffix; for origin key
                // ABC it becomes Permission Control_ABC_CREATOR.
                permissionControl.SetInitialNamingAttributeValue($"Permission Control_{favoriteGroupDiagram.OriginKey}_CREATOR");
                permissionControl.SetOriginKeys("ATX_PERMISSION_SETS", new[] { "3CE0EE75-7CE7-4D07-8749-9EC35397A386" });
                // Users of the control are taken from the diagram's AT_CRT_BY origin keys, so the
                // creator is the one granted the permission set.
                permissionControl.SetOriginKeys("ATX_PERMISSION_USERS", favoriteGroupDiagram.PrimaryEntity.GetOriginKeys("AT_CRT_BY"));
                favoriteGroupDiagram.PrimaryEntity.SetOriginKeys("ATX_PERMISSION_CONTROLS", new[] { permissionControl.OriginKey });
                favoriteGroupDiagram.SetPermissionForOtherUserToNoPermissions();
            }

            favoriteGroupDiagrams.RecalculatePermissionsForRestrictable(facet);

            // The marker is created in the storage passed to Run, while the diagrams were read
            // from the context storage. Its type and feature flag attribute are what the early
            // check searches for.
            var configuration = storage.CreateTransientItem(ItemKind.CFG);
            configuration.OriginApp = "EnsureNewFavoritesSharing";
            configuration.OriginKey = "79C87154-43EB-4C7A-9A2B-C30846D052BA";
            configuration.Type = "OTX_CUSTOMIZATION_CHANGE_RESTRICTION_BY_PERMISSION";
            configuration.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, "FavoriteGroupManagementSharing_EnsureNewFavoritesSharing");
            configuration.SetAttributeValue("ATX_CUSTOMIZATION_ENABLED", CultureInfo.InvariantCulture, true);
            configuration.SetAttributeValue("ATX_ENTITY_TYPE", CultureInfo.InvariantCulture, "MTX_FAVORITE_GROUP");
            configuration.SetAttributeValue("ATX_CUSTOMIZATION_NOT_RESTRICTED_BY_PERMISSIONS", CultureInfo.InvariantCulture, false);
            configuration.SetAttributeValue("application/x-attribute.feature-flag-activated-before.FavoriteGroupManagementSharing", CultureInfo.InvariantCulture, true);
            storage.StoreWithDependencies(configuration);

            return true;
        }
    }
}
