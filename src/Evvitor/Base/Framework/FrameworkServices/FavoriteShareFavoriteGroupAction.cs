using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using static Evvitor.Base.Framework.FrameworkServices.Configuration.RelatedEntitiesContext;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using static Evvitor.LinqUtility;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Offered only to the creator of the selected folder, and only while both sharing features are
    /// active. Execute re-checks CanExecute, so a stale client cannot bypass the owner check.
    /// </summary>
    public class FavoriteShareFavoriteGroupAction : IViewContentAction
    {
        #region Constants

        private const string CREATED_BY_ATTRIBUTE = "AT_CRT_BY";

        #endregion

        #region IViewContentAction Members

        /// <summary>
        /// Implementation of <see cref="IViewContentAction.CanExecute(FacetViewSelection)"/>.
        /// </summary>
        /// <param name="selection">
        /// The current selected facet view.
        /// </param>
        /// <returns>
        /// An <see cref="OperationDataResult{T}"/>, which indicates, whether the view action can be executed or not.
        /// Data is <c langword="true"/> if the view action can be executed; otherwise, <c langword="false"/>.
        /// </returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return false;
            }

            // Check if the context is null.
            IContext context = selection.Token.Context;

            if (context == null)
            {
                return false;
            }

            // Check, if the features used for this delevopment are activated.
            if (!context.ActivatedFeatures.Contains("FavoriteGroupManagementSharing") ||
                !context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature"))
            {
                return false;
            }

            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
            IEntity entity = proxy?.PrimaryEntity;

            if (entity == null)
            {
                return false;
            }

            // Ownership is decided by comparing the user's origin key with the key held in the
            // created-by attribute. A folder with no creator recorded never matches a real user.
            if (selection.Token.User.OriginKey != GetOriginKey(entity, CREATED_BY_ATTRIBUTE))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Implementation of <see cref="IViewContentAction.Execute(FacetViewSelection, IEnumerable{FacetViewSelection})"/>.
        /// </summary>
        /// <param name="selection">
        /// The current selected facet view.
        /// </param>
        /// <param name="dialogResult">Sequence of facet view selections that contain the respective selected elements within the dialog.</param>
        /// <returns>
        /// An <see cref="OperationDataResult{T}"/> which indicates the result of the operation.
        /// </returns>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Execute repeats every CanExecute guard, because a client can call it directly
            // without the action having been offered.
            if (!CanExecute(selection).Data)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, Enumerable.Empty<FacetViewSelection>(), null, null, false, null, false, false, null),
                    OperationResultType.Error, Resources.NotPossible);
            }

            // Get the current proxy.
            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);

            // Get the dialog request and get the proxy for it.
            if (dialogResult.IsEmpty())
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, Enumerable.Empty<FacetViewSelection>(), null, null, false, null, false, false, null),
                    OperationResultType.Error, Resources.NotPossible);
            }

            // Only the first dialog selection is used, so any further selected groups are ignored.
            FacetViewSelection dialogSelection = dialogResult.First();
            ProxyBase selectedGroup = dialogSelection.Token.FacetView.DataSource.GetProxy(dialogSelection);

            if (selectedGroup == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, Enumerable.Empty<FacetViewSelection>(), null, null, false, null, false, false, null),
                    OperationResultType.Error, Resources.NotPossible);
            }

            // CheckNull turns a missing attribute into an empty sequence. A group without users or
            // groups still produces a share, but it grants access to no one.
            IEnumerable<string> userKeys = GetOriginKeys(selectedGroup.PrimaryEntity, "ATX_PERMISSION_USERS").CheckNull();
            IEnumerable<string> groupKeys = GetOriginKeys(selectedGroup.PrimaryEntity, "ATX_PERMISSION_GROUPS").CheckNull();

            // We can only support FavoriteGroups that share access to folders without permissions.

            // Get all existing permission controls.
            IEnumerable<IItem> permissionControls = GetOriginKeys(proxy.PrimaryEntity, "ATX_PERMISSION_CONTROLS")
                .Select(pok => StorageUtility.LoadByOriginKey<IItem>(selection.Token.Context.Storage, pok))
                .ExcludeNullValues();

            // Search for one that suits our needs (ALL).
            IItem existingPermissionControl = permissionControls.FirstOrDefault(
                c => GetOriginKeys(c, "ATX_PERMISSION_SETS").All(x => x == "F63787D4-D734-4894-9BD2-E9D27B540B59"));

            // Create a new permission control for setting up the share functionality.
            IItem newPermissionControl = existingPermissionControl ??
                selection.Token.Context.Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();

            // The type is set even on a reused control, so a transient item and an existing one
            // end up in the same shape.
            newPermissionControl.Type = "OTX_PERMISSION_CONTROL";

            // Set the owner.
            PermissionHelper.SetPermissionControlOwner(newPermissionControl, proxy);

            // Additional attributes.
            newPermissionControl.SetInitialNamingAttributeValue($"Permission Control_{proxy.OriginKey}_SHARE");

            // Set all essential information.
            SetOriginKeys(newPermissionControl, "ATX_PERMISSION_SETS", "F63787D4-D734-4894-9BD2-E9D27B540B59");

            // These assignments replace the previous members rather than adding to them, so
            // sharing again with another group removes access for the first group.
            SetOriginKeys(newPermissionControl, "ATX_PERMISSION_USERS", userKeys);
            SetOriginKeys(newPermissionControl, "ATX_PERMISSION_GROUPS", groupKeys);

            // Add the permission control to the folder.
            SetOriginKeys(
                proxy.PrimaryEntity,
                "ATX_PERMISSION_CONTROLS",
                GetOriginKeys(proxy.PrimaryEntity, "ATX_PERMISSION_CONTROLS")
                    .Append(newPermissionControl.OriginKey));

            // Set the none permission for all other users (who own the folder).
            PermissionHelper.SetPermissionForOtherUserToNoPermissions(proxy);

            // Turn off permission inheriting (since we have to override it in any case).
            proxy.PrimaryEntity.SetAttributeValue(
                "ATX_PERMISSION_INHERIT_MODE",
                CultureInfo.InvariantCulture,
                "AVTX_INHERIT_NONE");

            // Permissions are recalculated last, after the controls, the other-user setting and
            // the inherit mode are all in place, so the result reflects every one of those
            // changes.
            PermissionHelper.RecalculatePermissions(proxy, selection.Token.Context, selection.Token.Facet);

            return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, selection.YieldThis(), null, null, false, null, false, false, null),
                    OperationResultType.Success, null);
        }
        #endregion

    }
}
