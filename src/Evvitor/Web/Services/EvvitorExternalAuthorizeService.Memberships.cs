/*
 * Brings a signed-in user's SAML groups, permission sets and application role in line with the
 * group claims received at login, and then saves the user. Group management is read from the
 * provider's config item; when it is on, the user leaves the SAML groups and permission sets that
 * are no longer claimed and joins those named by the "x-user-group" claim values. The role is
 * raised to the highest role among the joined groups, or taken from the provider's fallback when
 * no group matched. Permissions are recalculated only if the role, the deactivation flag or the
 * group and permission-set keys changed.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using System.Security.Claims;
using System;

namespace Evvitor.Web.Services
{
    public partial class EvvitorExternalAuthorizeService
    {
        private void UpdateMembershipAndAppRoles(IUser user, IEnumerable<Claim> claims, AuthProviderData authProvider, IContext context)
        {
            var storage = user?.Storage;
            if (storage == null) return;
            var isDeactivated = false;
            var desiredHighestAppRole = Role.None;
            // Read before any membership change, so the comparison below uses the state from
            // before this login.
            var highestAppRole = GetHighestAppRole(user, out var wasDeactivated);
            if (IsGroupManagementActivated(authProvider))
            {
                // Claim values are matched against AT_ID attributes, and the match ignores case.
                var claimedSamlGroupsIDs = claims.Where(x => x.Type == "x-user-group").ToList();

                var currentUserSamlGroupsSet = RemoveUserFromAllCurrentSamlGroupsAndPermissionSets(user, claimedSamlGroupsIDs);
                var userWasAddedToTheseGroups = AddUserToClaimedSamlGroupsAndPermissionSetsReassessingAppRoles(
                    user, claimedSamlGroupsIDs, storage, ref desiredHighestAppRole, out var gotNoMatchingClaims);

                // Set only when no user group matched; a login that matches only permission sets
                // still gets the fallback role.
                if (gotNoMatchingClaims)
                {
                    desiredHighestAppRole = AuthConfig.GetSamlFallbackAppRole(authProvider, out isDeactivated);
                }

                // only recalculate when the user has new permissions
                var hasPermissionChanges = highestAppRole != desiredHighestAppRole || wasDeactivated != isDeactivated
                    || currentUserSamlGroupsSet.Except(userWasAddedToTheseGroups).IsNotEmpty()
                    || userWasAddedToTheseGroups.Except(currentUserSamlGroupsSet).IsNotEmpty();

                // update the app roles
                user.SetAttributeValue("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture, isDeactivated);
                // Role and flag are written even when nothing changed.
                user.SetRole(desiredHighestAppRole);
                if (hasPermissionChanges)
                {
                    PermissionHelper.RecalculatePermissionsForUser(user, context, false);
                }
            }
            // Saved with or without group management: the caller's claims on the user are kept
            // by this save.
            storage.Save();
        }

        /// <summary>
        /// Returns false when the provider or its config item is null.
        /// </summary>
        private bool IsGroupManagementActivated(AuthProviderData authProvider)
        {
            var authProviderConfigItem = authProvider?.ConfigItem;
            if (authProviderConfigItem == null)
            {
                return false;
            }
            return authProviderConfigItem.GetAttributeValue<bool>("ATX_SAML_GROUP_MGMT", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The ref role is updated only by the loop; it returns the origin keys of the matched
        /// groups and permission sets, or an empty sequence when storage is null or there are no
        /// claims.
        /// </summary>
        private IEnumerable<string> AddUserToClaimedSamlGroupsAndPermissionSetsReassessingAppRoles(IUser samlIUser,
            IEnumerable<Claim> groupClaims, IStorage storage, ref Role highestAppRole, out bool gotNoMatchingClaims)
        {
            gotNoMatchingClaims = true;
            if (!TryFindPermissionSetsAndUserGroups(storage, groupClaims.Select(x => x.Value), out var permissionSets, out var userGroups)) return Enumerable.Empty<string>();
            
            // Automation Configuration: add user if one of their claims is group(permission) mapped to automation app during login
            foreach (var (groupId, userGroup) in userGroups)
            {
                userGroup.AddUser(samlIUser);
                var groupRole = GetHighestAppRole(userGroup, out _);
                if (groupRole > highestAppRole)
                {
                    highestAppRole = groupRole;
                }
                gotNoMatchingClaims = false;
                // A listed group ID sets Administrator, whatever roles were seen so far in the
                // loop.
                if (_automationAdminUsers.Contains(groupId))
                {
                    highestAppRole = Role.Administrator;
                }
            }

            // New permission sets are merged with the ones the user already has.
            AddPermissionSets(samlIUser, permissionSets.Values);
            return userGroups.Values.Select(v => v.OriginKey).Union(permissionSets.Values.Select(ps => ps.OriginKey));
        }
    }
}
