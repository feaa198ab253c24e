/*
 * Ensures two permission sets, identified by their AT_ID values, exist and carry their permission
 * flags. Missing sets are created through the PermissionSets grid view. Existing sets get their
 * flags set to true again. Every architect user with no assigned permission set is then connected
 * to both sets through a privileged Users context. All of this runs in one transaction under a
 * permission-recalculation deferring scope. A local flag records whether a set was created or a
 * user was connected. That flag decides both the explicit recalculation and the return value.
 */
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Adds two new default permissions sets ('Architectural Permissions' and 'Approver Permissions').
    /// </summary>
    class AddDefaultArchitecturalPermissions : Configuration.StorageConverter.CustomStorageOperationBase
    {
        /// <summary>
        /// Each is written as the name of a new set and matched against AT_ID in the invariant
        /// culture, so a set renamed in another language is still found.
        /// </summary>
        private const string APPROVER_PERMISSIONS = "ApproverPermissions";
        private const string ARCHITECTURAL_PERMISSIONS = "ArchitecturalPermissions";
        private readonly IContext _context;

        public AddDefaultArchitecturalPermissions(IContext context, Configuration.StorageConverter.OperationSetting settings)
        {
            _context = context;
        }

        public override bool Run(IStorage storage, Configuration.StorageConverter.ConverterOptions options)
        {
            // Becomes true only when a set is created or a user is connected. Re-setting flags on
            // an existing set leaves it false.
            var permissionSetExists = false;
            // FirstOrDefault means that when several sets share the same AT_ID, only the first one
            // found is used.
            var architecturalPermissionsSet = storage.FindEntities<IItem>(ItemKind.OBJ.YieldThis(),
                "OTX_CONFIG_PERMISSION_SET".YieldThis(), "AT_ID".YieldThis(), CultureInfo.InvariantCulture.YieldThis(),
                ARCHITECTURAL_PERMISSIONS, false).FirstOrDefault();
            var approverPermissionsSet = storage.FindEntities<IItem>(ItemKind.OBJ.YieldThis(),
                "OTX_CONFIG_PERMISSION_SET".YieldThis(), "AT_ID".YieldThis(), CultureInfo.InvariantCulture.YieldThis(),
                APPROVER_PERMISSIONS, false).FirstOrDefault();

            using (var transaction = new TransactionScope(storage))
            using (new PermissionRecalculationDeferringScope(_context, true))
            {
                // A stored item for which ProxyBase.Get yields null is treated like a missing set
                // and a new one is created.
                var sysEditPermissionSet = architecturalPermissionsSet != null ? ProxyBase.Get(_context, architecturalPermissionsSet) : null;
                if (sysEditPermissionSet == null)
                {
                    sysEditPermissionSet = CreatePermissionSet(ARCHITECTURAL_PERMISSIONS, PermissionType.NewArchitecturalElement, PermissionType.EditArchitecturalElement, PermissionType.DeleteArchitecturalElement);
                    permissionSetExists = true;
                }
                else
                {
                    storage.GetEventLog().LogWarning(0, "'Architectural Permissions Set' already existing, skipping creation.");
                    sysEditPermissionSet.SetAttributeValue(PermissionHelper.GetPermissionSetAttributeType(PermissionType.NewArchitecturalElement), true);
                    sysEditPermissionSet.SetAttributeValue(PermissionHelper.GetPermissionSetAttributeType(PermissionType.EditArchitecturalElement), true);
                    sysEditPermissionSet.SetAttributeValue(PermissionHelper.GetPermissionSetAttributeType(PermissionType.DeleteArchitecturalElement), true);
                }

                var sysApprovePermissionSet = approverPermissionsSet != null ? ProxyBase.Get(_context, approverPermissionsSet) : null;
                if (sysApprovePermissionSet == null)
                {
                    sysApprovePermissionSet = CreatePermissionSet(APPROVER_PERMISSIONS, PermissionType.ApproveElement);
                    permissionSetExists = true;
                }
                else
                {
                    storage.GetEventLog().LogWarning(0, "'Approver Permissions Set' already existing, skipping creation.");
                    sysApprovePermissionSet.SetAttributeValue(PermissionHelper.GetPermissionSetAttributeType(PermissionType.ApproveElement), true);
                }

                var usersFacet = _context.Rules.Facets["Users"];
                var relationsFacetView = usersFacet.Type.FacetViews["Detail"];
                // A privileged token on the Users facet's Detail view is needed because
                // ConnectPermissionSet reads the relation group from this view's data source.
                var systemContextToken = ContextToken.CreatePrivilegedContextToken(ContextToken.CreateContextToken(usersFacet, _context, null, null, relationsFacetView));
                // Architects who already hold any permission set are skipped. An architect with no
                // sets gets both the architectural and the approver set.
                foreach (var user in storage.GetAllUsers().Where(u => u.IsInRole(Configuration.Rules.Role.Architect)))
                {
                    if (PermissionHelper.GetAssignedPermissionSets(user).IsNotEmpty()) continue;

                    ConnectPermissionSet(systemContextToken, user, sysEditPermissionSet);
                    ConnectPermissionSet(systemContextToken, user, sysApprovePermissionSet);
                    permissionSetExists = true;
                }

                // Both sets are recalculated whenever anything changed, even if only one of them
                // was created.
                if (permissionSetExists)
                {
                    PermissionHelper.RecalculatePermission(sysEditPermissionSet, null);
                    PermissionHelper.RecalculatePermission(sysApprovePermissionSet, null);
                }

                transaction.Commit();

                return permissionSetExists;
            }
        }

        private void ConnectPermissionSet(ContextToken token, IUser user, ProxyBase permissionSet)
        {
            // Finds the RelatedPermissionSets property inside the RelatedPermissionSetsReadOnly
            // group of the token's view. First throws if that property is absent.
            var groupGroup = token.FacetView.DataSource.GetGroup("RelatedPermissionSetsReadOnly").Properties.First(p => p.GroupItem.Key == "RelatedPermissionSets");
            var relatedContext = groupGroup.GroupItem as RelatedContextBase;
            var userProxy = ProxyBase.Get(_context, user);
            // The Contains check keeps a repeated run from adding the same user-to-set relation
            // twice.
            if (!relatedContext.Contains(token, userProxy, permissionSet))
            {
                relatedContext.Add(token, userProxy, permissionSet);
            }
        }

        /// <summary>
        /// The set is inserted as type PermissionSet with the given name.
        /// </summary>
        private ProxyBase CreatePermissionSet(string name, params PermissionType[] setPermissions)
        {
            var permissionSetFacet = _context.Rules.Facets["PermissionSets"];
            var gridFacetView = permissionSetFacet.Type.FacetViews["Grid"];
            var permissionSetToken = ContextToken.CreateContextToken(permissionSetFacet, _context, null, null, gridFacetView);
            var permissionSet = permissionSetToken.FacetView.DataSource.Insert(permissionSetToken, null, "PermissionSet", name);

            // PermissionType.None is filtered out. Each remaining permission is set on the proxy
            // and also passed to SetPermissionSetAttributes for the primary entity.
            foreach (var permissionType in setPermissions.Except(PermissionType.None.YieldThis()))
            {
                var permissionSetPermissionAttributeType = PermissionHelper.GetPermissionSetAttributeType(permissionType);
                permissionSet.SetAttributeValue(permissionSetPermissionAttributeType, true);
                PermissionHelper.SetPermissionSetAttributes(_context, permissionSet.PrimaryEntity, true, permissionSetPermissionAttributeType);
            }

            return permissionSet;
        }
    }
}
