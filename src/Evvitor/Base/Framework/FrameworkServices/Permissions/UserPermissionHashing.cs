/*
 * Builds a text fingerprint of what decides a user's permissions and stores it in a user
 * attribute, so users with identical permissions carry identical strings. The fingerprint joins
 * the highest role, the sorted permission-set keys and either the sorted keys of permission
 * controls that reference the user or the user's groups, or the sorted group keys, depending on an
 * activated feature. HandleUserChanges and ResetPermissionString recompute and store it,
 * SetPermissionStringToLock overwrites it with a fixed marker, and
 * GetUserWithMatchingPermissionString recomputes a user's string and searches storage for a
 * different user whose stored string is equal. Sorting every part keeps the string independent of
 * the order in which storage returns keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
    public static class UserPermissionHashing
    {
        /// <summary>
        /// Contains no semicolon, while every computed string contains at least two, so a locked
        /// user never matches a computed string.
        /// </summary>
        private const string PERMISSIONS_LOCK_STRING = "PermissionsLock";

        /// <summary>
        /// With role text R, permission sets S2 and S1 and one group G1, this yields "R;S1,S2;G1";
        /// a null user gives null.
        /// </summary>
        public static string CalculatePermissionString(this IUser user, Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            if (user == null) return null;
            var highestRole = GetHighestRoleString(user);
            var permissionSetsString = GetSortedPermissionSetsString(user);
            var permissionHoldersString = GetSortedPermissionHoldersString(user, context);
            return $"{highestRole};{permissionSetsString};{permissionHoldersString}";
        }

        public static string GetPermissionString(this IUser user)
        {
            return user?.GetAttributeValue<string>("application/x-attribute.user-permission-string", CultureInfo.InvariantCulture);
        }

        public static IUser GetUserWithMatchingPermissionString(this IUser user, Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            var storage = user?.Storage;
            // Without a user or its storage there is nothing to search, so the result is null.
            if (storage == null)
            {
                return null;
            }
            var permissionString = user.CalculatePermissionString(context);
            // At most two hits are fetched; that is enough to return another user even when one
            // hit is the user itself, which the OriginKey comparison skips.
            return storage.FindEntities(
                    (IEnumerable<OrderByAttribute>)null,
                    -1,
                    typeof(IUser).YieldThis(),
                    (IEnumerable<string>)null,
                    new ViewAttributeFilter("application/x-attribute.user-permission-string", permissionString, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                    CultureInfo.InvariantCulture,
                    Paging.Limit(2),
                    (IEnumerable<ItemKind>)null,
                    (IContextToken)null,
                    LastVersionStrategy.DetectFromRole,
                    PermissionType.None)
                .OfType<IUser>()
                .FirstOrDefault(u => u.OriginKey != user.OriginKey);
        }

        public static void HandleUserChanges(this IUser user, Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            // Recomputes from current data and overwrites the stored attribute; a null user is
            // left alone.
            if (user == null) return;
            var permissionString = CalculatePermissionString(user, context);
            user.SetPermissionString(permissionString);
        }

        public static void ResetPermissionString(this IEnumerable<IUser> users, Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            // Each user is recomputed in turn with the same context.
            foreach (var user in users.CheckNull().ExcludeNullValues())
            {
                user.HandleUserChanges(context);
            }
        }

        public static void SetPermissionString(this IUser user, string permissionString)
        {
            if (user != null)
            {
                user.SetAttributeValue("application/x-attribute.user-permission-string", CultureInfo.InvariantCulture, permissionString);
            }
        }

        public static void SetPermissionStringToLock(this IEnumerable<IUser> users)
        {
            // Writes the lock marker instead of a computed string, so these users find no match
            // until they are recomputed.
            foreach (var user in users.CheckNull().ExcludeNullValues())
            {
                user.SetAttributeValue("application/x-attribute.user-permission-string", CultureInfo.InvariantCulture, PERMISSIONS_LOCK_STRING);
            }
        }

        private static string GetHighestRoleString(this IUser user)
        {
            // Falls back to an empty string when the user is null or the role text is null, so the
            // first part is never null.
            return (user != null ? user.GetHighestRole(out _, Role.Deactivated).ToString() : null) ?? string.Empty;
        }

        private static IEnumerable<string> GetKeysOfPermissionControlsReferencingOriginKey(this IStorage storage, string attributeType, string originKey)
        {
            // Returns the origin keys of items whose attribute named by attributeType references
            // the given origin key.
            return storage.FindEntities<IItem>((IEnumerable<ItemKind>)null, (IEnumerable<string>)null, attributeType.YieldThis(), CultureInfo.InvariantCulture.YieldThis(), originKey, true, PermissionType.None)
                .Select(c => c.OriginKey);
        }

        private static IEnumerable<string> GetKeysOfPermissionControlsReferencingUser(this IUser user)
        {
            return user.Storage.GetKeysOfPermissionControlsReferencingOriginKey("ATX_PERMISSION_USERS", user.OriginKey);
        }

        private static IEnumerable<string> GetKeysOfPermissionControlsReferencingUserGroup(this IUserGroup group)
        {
            return group.Storage.GetKeysOfPermissionControlsReferencingOriginKey("ATX_PERMISSION_GROUPS", group.OriginKey);
        }

        private static string GetSortedPermissionHoldersString(this IUser user, Evvitor.Base.Framework.Services.ContextService.IContext context)
        {
            if (user == null)
                return string.Empty;

            // With the feature active, the third part lists permission-control keys that reference
            // the user directly or any of its groups; without it, only the group keys are listed.
            var containsFeature = context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature");
            if (containsFeature)
            {
                var partUser = user.GetKeysOfPermissionControlsReferencingUser();
                var partGroups = user.GetUserGroups().SelectMany(GetKeysOfPermissionControlsReferencingUserGroup);
                // Union merges and drops duplicates, and ordering makes the text stable, e.g. user
                // keys {B, A} and group keys {A, C} give "A,B,C".
                var values = partUser.Union(partGroups).Distinct().OrderBy(k => k);
                return string.Join(",", values);
            }
            else
            {
                var partGroups = user.GetUserGroups().Select(group => group.OriginKey).OrderBy(k => k);
                return string.Join(",", partGroups);
            }
        }

        private static string GetSortedPermissionSetsString(this IUser user)
        {
            // Permission-set keys come from the ATX_PERMISSION_SETS attribute and are sorted so
            // that assignment order does not change the string.
            return string.Join(",", user.GetOriginKeys("ATX_PERMISSION_SETS", null).OrderBy(k => k));
        }
    }
}
