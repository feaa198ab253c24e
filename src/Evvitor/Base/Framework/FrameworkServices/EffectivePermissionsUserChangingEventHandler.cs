/*
 * Reacts to a change of the user chosen in an effective-permissions dialog by recomputing what
 * that user may do on the underlying element. It resolves the dialog's base entity and element
 * item and loads the user from the first origin key in the input. It then builds a context token
 * for that user's highest role. Using that token, it writes a hint message and one permission
 * checkbox attribute per grantable permission type onto the element item. The input value is
 * returned unchanged, so the handler works only through these side effects.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices {
    public class EffectivePermissionsUserChangingEventHandler : IAttributeChangingEventHandler {
        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue,
            HashSet<IEntity> changedEntities = null) {
            // Splits the dialog entity into the element whose permissions are evaluated and the
            // item whose attributes are written.
            EntityHelper.GetBaseEntityFromDialogEntity(entity, out var elementEntity, out var elementItem);

            // Only the first origin key parsed from the input string is used to load the user.
            var userKey = RelatedEntitiesContext.GetOriginKeys(inputValue as string).FirstOrDefault();
            var user = StorageUtility.LoadByOriginKey<IUser>(entity.Storage, userKey);
            // Called here only for its out flag marking an inactive user; the role it returns is
            // discarded.
            StorageUtility.GetHighestRole(user, out var userIsNotActive, Role.Deactivated);

            var facet = elementItem.Context.Rules.DetermineFacet(elementEntity);
            // With no user, the token is created with a null role and a null user.
            var token = ContextToken.CreateContextToken(
                facet,
                elementItem.Context,
                user != null ? StorageUtility.GetHighestRole(user, out _, Role.Deactivated) : (Role?)null, user);

            // set hint message
            var hintMessageAttribute = token.Context.Method.GetAttributeType("ATX_EFFECTIVE_PERMISSIONS_HINT_MESSAGE");

            // The deactivated hint is shown when the token role, the user's roles or the inactive
            // flag say so. Otherwise the hint is cleared, so a message left by a previously chosen
            // user does not remain.
            if (user != null &&
                (token.Role == Role.Deactivated || user.IsInRole(Role.Deactivated) || userIsNotActive)) {
                elementItem.SetAttributeValue(hintMessageAttribute.Key,
                    "EffectivePermissionsHintMessageRoleDeactivated".AsLocalizable()
                        ?.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.CurrentUICulture));
            } else {
                elementItem.SetAttributeValue(hintMessageAttribute.Key, null);
            }

            // set permission checkbox
            foreach (var permissionType in PermissionHelper.GetAllGrantablePermissionTypes(token.Context)) {
                // Without a user, every permission checkbox is written as false.
                var isPermitted = user != null && PermissionHelper.IsPermitted(token, elementEntity, permissionType);
                StorageUtility.SetAttributeValue(
                    elementItem.OriginItem,
                    PermissionHelper.GetPermissionSetAttributeType(permissionType), culture,
                    isPermitted,
                    null);
                // A viewer granted anything beyond opening or showing the element gets the viewer
                // hint, which overwrites the hint set above.
                if (token.Role == Role.Viewer && isPermitted && permissionType != PermissionType.OpenElement &&
                    permissionType != PermissionType.ShowElement) {
                    elementItem.SetAttributeValue(hintMessageAttribute.Key,
                        "EffectivePermissionsHintMessageRoleViewer".AsLocalizable()
                            ?.GetLocalizedDisplayName(token.Context.Storage, CultureInfo.CurrentUICulture));
                }
            }

            return inputValue;
        }
    }
}
