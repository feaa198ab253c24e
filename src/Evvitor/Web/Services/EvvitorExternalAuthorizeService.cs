/*
 * Authorizes requests for providers in "Evvitor" authentication mode by using the claims of an
 * external login. AuthorizeCore leaves with null when the web context, the mode, the email claim
 * or the user loaded by NameIdentifier is missing. Otherwise it copies the name and email claims
 * onto the user and runs the membership sync. It then prepares the principal, unless the user has
 * no roles or is marked inactive. OnCacheAuthorization turns that nullable result into a
 * validation status, and the helpers do case-insensitive set arithmetic on permission-set origin
 * keys and one storage lookup by AT_ID.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Refit;
using Evvitor.Api.Clients.OperationsService;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Plugin.Base.Services;

namespace Evvitor.Web.Services
{
    public partial class EvvitorExternalAuthorizeService : ExternalAuthorizeServiceBase
    {
        public override string ServiceName => "Evvitor External Authorize Service";

        private const string SAML_GROUP_TYPE = "GTX_SAML_GROUP";
        private const string USER_TYPE = "UTX_AUTH_USER";

        /// <summary>
        /// Compared, ignoring case, with the AT_IDs of claimed SAML groups during the membership
        /// sync.
        /// </summary>
        private readonly HashSet<string> _automationAdminUsers;
        /// <summary>
        /// Stays null when the EvvitorOpsServiceUrl app setting is missing or empty.
        /// </summary>
        private readonly IOperationsServiceApi _operationsServiceApi;

        /// <summary>
        /// With no arguments, the admin set is empty, so no group forces Administrator.
        /// </summary>
        public EvvitorExternalAuthorizeService(params string[] automationAdminUsers)
        {
            var operationsServiceUrl = ConfigurationManager.AppSettings.Get("EvvitorOpsServiceUrl");
            if (!string.IsNullOrEmpty(operationsServiceUrl))
            {
                // Refit generates the client implementation for the interface at this base URL.
                _operationsServiceApi = RestService.For<IOperationsServiceApi>(operationsServiceUrl);
            }

            _automationAdminUsers = new HashSet<string>(automationAdminUsers, StringComparer.OrdinalIgnoreCase);
        }

        private static void AddPermissionSets(IUser samlIUser, IEnumerable<IItem> permissionSets)
        {
            // The case-insensitive set collapses keys that differ only in case before they are
            // written back.
            var permissionSetsSet = LinqUtility.ToHashSet(RelatedEntitiesContext.GetOriginKeys(samlIUser, "ATX_PERMISSION_SETS"), StringComparer.OrdinalIgnoreCase);
            permissionSetsSet.UnionWith(permissionSets.Select(ps => ps.OriginKey));
            RelatedEntitiesContext.SetOriginKeys(samlIUser, "ATX_PERMISSION_SETS", permissionSetsSet);
        }

        /// <summary>
        /// The attributes are written on every call, whether or not the claim is present. For
        /// example, with no given name or surname and a Name claim of "Jo Smith", the last name
        /// becomes "Jo Smith" and the first name stays empty.
        /// </summary>
        private static void ApplyClaims(ClaimsIdentity claimsIdentity, IUser user)
        {
            var firstName = claimsIdentity.FindFirst(ClaimTypes.GivenName)?.Value;
            var lastName = claimsIdentity.FindFirst(ClaimTypes.Surname)?.Value;
            var email = claimsIdentity.FindFirst(ClaimTypes.Email)?.Value;

            if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
            {
                var name = claimsIdentity.FindFirst(ClaimTypes.Name)?.Value;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    lastName = name;
                }
            }

            user.SetAttributeValue("ATX_FIRST_NAME", firstName);
            user.SetAttributeValue("ATX_LAST_NAME", lastName);
            user.SetAttributeValue("ATX_PROFILE_EMAIL", email);
            // The name property also gets the email value.
            user.SetAttributeValue("application/x-property.Name", email);
        }

        /// <summary>
        /// The email is returned only for the log message in AuthorizeCore.
        /// </summary>
        private static bool CheckClaims(ClaimsIdentity claimsIdentity,
            out string email)
        {
            email = claimsIdentity.FindFirst(ClaimTypes.Email)?.Value;
            return !string.IsNullOrWhiteSpace(email);
        }

        /// <summary>
        /// Used for both users and groups, because it takes any IEntity.
        /// </summary>
        private static Role GetHighestAppRole(IEntity samlIUserOrGroup, out bool isDeactivated)
        {
            return samlIUserOrGroup.GetHighestRole(out isDeactivated);
        }

        /// <summary>
        /// Removes the given origin keys and keeps all other permission sets.
        /// </summary>
        private static void RemovePermissionSets(IUser samlIUser, IEnumerable<(string, IItem)> permissionSets)
        {
            var permissionSetsSet = LinqUtility.ToHashSet(RelatedEntitiesContext.GetOriginKeys(samlIUser, "ATX_PERMISSION_SETS"), StringComparer.OrdinalIgnoreCase);
            permissionSetsSet.ExceptWith(permissionSets.Select(ps => ps.Item2.OriginKey));
            RelatedEntitiesContext.SetOriginKeys(samlIUser, "ATX_PERMISSION_SETS", permissionSetsSet);
        }

        /// <summary>
        /// Returns the origin keys of every SAML group and permission set the user held before this
        /// call, kept or removed, so the caller can compare them with the new memberships. Groups
        /// of other types are not touched.
        /// </summary>
        private static IEnumerable<string> RemoveUserFromAllCurrentSamlGroupsAndPermissionSets(IUser samlIUser,
            IEnumerable<Claim> groupClaims)
        {
            // Duplicate claim values, including those that differ only in case, collapse to the
            // first claim of each group.
            var claimedAppGroupsOrDefaultPermissionSets = groupClaims.GroupBy(g => g.Value, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var userGroups = new SortedDictionary<string, IUserGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var ug in samlIUser.GetUserGroups().Where(g => g.Type == SAML_GROUP_TYPE))
            {
                // Keyed by AT_ID. A later group with the same ID, ignoring case, replaces the
                // earlier one.
                userGroups[ug.GetAttributeValue<string>("AT_ID")] = ug;
            }

            // remove user from user groups
            foreach (var ug in userGroups.Keys.Except(claimedAppGroupsOrDefaultPermissionSets.Keys).Select(g => userGroups[g]))
            {
                // Held groups A and B with claims B and C remove only A; C is joined later in the
                // sync.
                samlIUser.RemoveUserGroup(ug);
            }

            var permissionSets = new SortedDictionary<string, (string, IItem)>(StringComparer.OrdinalIgnoreCase);
            foreach (var ps in GetPermissionSets(samlIUser))
            {
                // The first tuple element is the key that is compared with the claim values.
                permissionSets[ps.Item1] = ps;
            }
            RemovePermissionSets(samlIUser, permissionSets.Keys.Except(claimedAppGroupsOrDefaultPermissionSets.Keys)
                .Select(g => permissionSets[g]));
            return userGroups.Values.Select(v => v.OriginKey).Union(permissionSets.Values.Select(v => v.Item2.OriginKey));
        }

        /// <summary>
        /// Returns false with empty dictionaries for null storage or no names. It returns true
        /// after the query even when nothing matched. One query ORs an AT_ID equality filter per
        /// name over both entity types.
        /// </summary>
        private static bool TryFindPermissionSetsAndUserGroups(IStorage storage, IEnumerable<string> names,
            out Dictionary<string, IItem> permissionSets, out Dictionary<string, IUserGroup> userGroups)
        {
            permissionSets = new Dictionary<string, IItem>(StringComparer.OrdinalIgnoreCase);
            userGroups = new Dictionary<string, IUserGroup>(StringComparer.OrdinalIgnoreCase);

            if (storage == null || names.IsEmpty()) return false;
            var result = storage.UseViewArgs()
                .AppendEntityTypes(StorageUtility.Yield(typeof(IItem), typeof(IUserGroup)))
                .WithTypeStrings(StorageUtility.Yield("OTX_CONFIG_PERMISSION_SET", SAML_GROUP_TYPE))
                .WithCulture(System.Globalization.CultureInfo.InvariantCulture)
                .OrderBy(new OrderByAttribute("AT_ID"))
                .Filter(new Or(names.Select(x => new ViewAttributeFilter("AT_ID", x))))
                .Execute();
            foreach (var ps in result.OfType<IItem>())
            {
                // Keyed by the stored AT_ID; duplicates keep the last result.
                permissionSets[ps.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture)] = ps;
            }
            foreach (var ug in result.OfType<IUserGroup>())
            {
                userGroups[ug.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture)] = ug;
            }

            return true;
        }

        /// <summary>
        /// Returns true only for an already authenticated request; every other path, including a
        /// successful login, returns null.
        /// </summary>
        public override bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
        {
            principal = null;
            if (httpContext == null)
            {
                return null;
            }

            var context = WebApplication.Current.StorageContext;
            // The comparison with true also covers a null context.
            if (context?.IsValid != true)
            {
                return null;
            }

            var authProvider = AuthenticationHelper.GetAuthProvider(httpContext.Session, context, false);
            // Does nothing unless the provider runs in "Evvitor" authentication mode, so other
            // modes are left to their own handlers.
            if (context.GetEvvitorAuthenticationMode(authProvider) != "Evvitor")
            {
                return null;
            }

            // A request that is already authenticated skips the claim copy and the membership
            // sync.
            if (IsAlreadyAuthenticated(httpContext, out principal))
            {
                return true;
            }

            if (!(httpContext?.User is ClaimsPrincipal contextUser &&
                  contextUser.Identity is ClaimsIdentity claimsIdentity))
            {
                return null;
            }
            if (!CheckClaims(claimsIdentity, out var email))
            {
                return null;
            }

            // No user is created; an unknown NameIdentifier ends authorization.
            var user = context.Storage.LoadByOriginKey<IUser>(claimsIdentity.FindFirst(ClaimTypes.NameIdentifier)?.Value);
            if (user == null)
            {
                return null;
            }

            ApplyClaims(claimsIdentity, user);
            // Must follow ApplyClaims, because the sync ends with the save that persists the
            // copied claims.
            UpdateMembershipAndAppRoles(user, contextUser.Claims.ToList(), authProvider, context);

            // We cannot rely on a highest-app-role being set on a user explicitly.
            // So an 'Incomplete' or 'Inactive' role requires to be checked:
            if (user.GetRoles().IsEmpty() || user.GetAttributeValue<bool>("ATX_ROLE_INACTIVE"))
            {
                // Leaves a marker in the session for this outcome.
                httpContext.Session["ATX_ROLE_INACTIVE"] = "ATX_ROLE_INACTIVE";
                context.EventLog.LogInformation(0, "No application role can be determined for user '{Email}' or user is deactivated!", email);
                return null;
            }

            PrepareAndSetEvvitorPrincipal(httpContext, context, authProvider, user);
            // The result stays null here, so OnCacheAuthorization also returns null for a fresh
            // login.
            return null;
        }

        public override HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
        {
            var result = AuthorizeCore(httpContext, out _);
            // A null result gives null, true gives Valid and false gives Invalid.
            if (result.HasValue == false) return null;
            return result.Value ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid;
        }
    }
}
