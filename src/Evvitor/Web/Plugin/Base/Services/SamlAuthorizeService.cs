/*
 * Authorizes web requests for auth providers running in SAML mode. It takes the unique-key claim
 * (the UPN) from the request's claims identity, finds or creates a user record for it, and syncs
 * that record from the claims: group memberships, permission sets, app role and profile
 * attributes. AuthorizeCore drives the flow. It checks the mode and reuses an existing
 * authentication. It then runs FindOrCreateSamlIUser through a static per-UPN dictionary, fires
 * login service hooks, and installs a principal only when the user holds an active role.
 * FindOrCreateSamlIUser works inside a transaction scope in a fixed order: find, else copy or
 * create, then update memberships and roles, then update attributes, then commit. Admin-access
 * providers use their own user and group type strings, chosen by the provider's
 * ATX_IS_ADMIN_ACCESS attribute.
 */
#region Using

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;

#endregion

namespace Evvitor.Web.Plugin.Base.Services
{
    public partial class SamlAuthorizeService : ExternalAuthorizeServiceBase
    {
        #region Constructor

        /// <summary>
        /// The names given here are matched case-insensitively: against the UPN in
        /// FindOrCreateSamlIUser, and against matched group AT_ID values in
        /// AddUserToClaimedSamlGroupsAndPermissionSetsReassessingAppRoles. A match forces the
        /// Administrator role.
        /// </summary>
        public SamlAuthorizeService(params string[] automationAdminUsers)
        {
            _automationAdminUsers = new HashSet<string>(automationAdminUsers, StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region Overridden Properties

        public override string ServiceName
        {
            get { return "SAML Authorize Service"; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Each query, filter and creation picks one type of each pair by isAdminAccess, so
        /// admin-access users and groups never mix with regular SAML ones.
        /// </summary>
        private const string AdminAccessSamlGroupType = "GTX_ADMIN_SAML_GROUP";
        private const string AdminAccessSamlUserType = "UTX_ADMIN_SAML_USER";
        private const string SamlGroupType = "GTX_SAML_GROUP";
        private const string SamlUserType = "UTX_SAML_USER";

        /// <summary>
        /// Static, so all instances share it. An entry for a UPN exists only between GetOrAdd and
        /// the TryRemove in AuthorizeCore's finally block.
        /// </summary>
        private static readonly ThreadsafeDictionary<string, IUser> _userCreationMutex = new ThreadsafeDictionary<string, IUser>();

        private readonly HashSet<string> _automationAdminUsers;

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns true only when IsAlreadyAuthenticated succeeds. Every other path returns null,
        /// including a successful first login, whose principal is installed through
        /// PrepareAndSetEvvitorPrincipal instead.
        /// </summary>
        public override bool? AuthorizeCore(
            HttpContextBase httpContext,
            out IEvvitorPrincipal principal)
        {
            principal = null;
            // A missing request or an invalid storage context means this service makes no
            // decision.
            if (httpContext == null)
                return null;
            var context = WebApplication.Current.StorageContext;
            if (context?.IsValid != true)
                return null;
            var authProvider = AuthenticationHelper.GetAuthProvider(httpContext.Session, context, false);
            // Any authentication mode other than "SAML" is left undecided here.
            if (ContextUtility.GetEvvitorAuthenticationMode(context, authProvider) != "SAML")
                return null;

            if (IsAlreadyAuthenticated(httpContext, out principal))
                return true;

            // When User is not a ClaimsPrincipal with a ClaimsIdentity, this is null. GetClaims
            // then yields nothing, so the UPN check below logs a warning and returns null.
            var claimsIdentity = (httpContext?.User as ClaimsPrincipal)?.Identity as ClaimsIdentity;
            LogClaimsIdentity(context, TraceEventType.Verbose, claimsIdentity, "AUTH");
            AuthConfig.GetIdentityProvider(authProvider, out var provider);
            // The provider's UniqueKeyClaimType names the claim that identifies the user. Types
            // match case-insensitively and the first matching claim wins.
            var upn = GetClaims(claimsIdentity, provider.UniqueKeyClaimType)
                .Select(c => c.Value).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(upn))
            {
                LogClaimsIdentity(context, TraceEventType.Warning, claimsIdentity, "The UPN claim was missing.");
                return null;
            }
            // Set only if this request's factory delegate actually runs. If GetOrAdd returns an
            // entry that is already present, it stays false and the login hook runs synchronously.
            var wasNewlyCreated = false;
            var iuser = _userCreationMutex.GetOrAdd(upn, upnArg => FindOrCreateSamlIUser(context, upnArg, claimsIdentity, authProvider, out wasNewlyCreated),
                true, true);
            try
            {
                if (iuser == null)
                    return null;

                TriggerExternalAuthorizationServiceLoginEvent(context, iuser, wasNewlyCreated, authProvider);
            }
            finally
            {
                // Removing the entry in finally, even when the hook throws, means the next request
                // for this UPN runs FindOrCreateSamlIUser again instead of getting the old object.
                _userCreationMutex.TryRemove(upn);
            }

            // A user with no roles, or flagged ATX_ROLE_INACTIVE by UpdateMembershipAndAppRoles,
            // gets a session marker and no principal.
            if (iuser.GetRoles().IsEmpty() || iuser.GetAttributeValue<bool>("ATX_ROLE_INACTIVE"))
            {
                httpContext.Session["ATX_ROLE_INACTIVE"] = "ATX_ROLE_INACTIVE";
                LogClaimsIdentity(context, TraceEventType.Information, claimsIdentity, "No application role can be determined for user " + upn + " or user is deactivated!");
                return null;
            }
            PrepareAndSetEvvitorPrincipal(httpContext, context, authProvider, iuser);
            return null;
        }

        /// <summary>
        /// Maps the tri-state result: null stays null, true becomes Valid, false becomes Invalid.
        /// AuthorizeCore as written yields only true or null.
        /// </summary>
        public override HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
        {
            var resultCore = AuthorizeCore(httpContext, out _);
            if (!resultCore.HasValue)
                return null;
            return resultCore.Value ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid;
        }

        /// <summary>
        /// With SAML group management, the user's SAML groups and permission sets are made to match
        /// the group claims, and the role becomes the highest role among matched groups. If no
        /// group matched, the provider's fallback role is used. Without it,
        /// HandleStandardGroupManagement decides. Permissions are recalculated only when something
        /// changed, and the storage is always saved. A null user or storage returns without
        /// changes.
        /// </summary>
        public void UpdateMembershipAndAppRoles(IUser samlIUser, IEnumerable<Claim> groupClaims,
            Role? overwriteAppRole, AuthProviderData authProvider, IContext context, bool createdNewUser, bool isAdminAccess)
        {
            var storage = samlIUser?.Storage;
            if (storage == null)
                return;

            bool wasRoleDeactivated = false;
            // Starts at Viewer; the Math.Max widening that follows can only raise it.
            var highestAppRole = Role.Viewer;
            bool groupsChanged;
            if (authProvider.IsSamlGroupMgmt())
            {
                // Captured before any removal, so the change check below compares the state before
                // the sync with the state after it.
                var oldHighestAppRole = GetHighestAppRole(samlIUser, out var oldWasRoleDeactivated);
                // Returns the origin keys of every SAML group and permission set the user held
                // before removal, including those that are kept.
                var oldSpecialCaseAppRoleImpliedByGroupMemberships = RemoveUserFromAllCurrentSamlGroupsAndPermissionSets(samlIUser, groupClaims, isAdminAccess);
                var specialCaseAppRoleImpliedByGroupMemberships = AddUserToClaimedSamlGroupsAndPermissionSetsReassessingAppRoles(samlIUser, groupClaims,
                    storage, isAdminAccess, ref highestAppRole, out var gotNoMatchingClaims);
                // A fallback role may be configured as deactivated, and that feeds the
                // ATX_ROLE_INACTIVE flag below.
                if (gotNoMatchingClaims)
                    highestAppRole = AuthConfig.GetSamlFallbackAppRole(authProvider, out wasRoleDeactivated);

                // For example, old groups {A, B} and claims now matching only {A, C} give
                // differing origin-key sets, so permissions are recalculated even if the highest
                // role is unchanged.
                groupsChanged = createdNewUser ||
                    oldHighestAppRole != highestAppRole ||
                    oldWasRoleDeactivated != wasRoleDeactivated ||
                    specialCaseAppRoleImpliedByGroupMemberships.Except(oldSpecialCaseAppRoleImpliedByGroupMemberships).IsNotEmpty() ||
                    oldSpecialCaseAppRoleImpliedByGroupMemberships.Except(specialCaseAppRoleImpliedByGroupMemberships).IsNotEmpty();
            }
            else
            {
                groupsChanged = HandleStandardGroupManagement(samlIUser, authProvider, createdNewUser, isAdminAccess, out wasRoleDeactivated,
                    out highestAppRole);
            }
            // A given overwriteAppRole keeps the user's role (e.g. administrator of a cloned user);
            // otherwise the role is overwritten by the highest gained app role.
            samlIUser.SetAttributeValue("ATX_ROLE_INACTIVE", CultureInfo.InvariantCulture, !overwriteAppRole.HasValue & wasRoleDeactivated);
            samlIUser.SetRole(overwriteAppRole ?? highestAppRole);

            // The role and attribute writes above persist through Save whether or not a
            // recalculation ran.
            if (groupsChanged)
                PermissionHelper.RecalculatePermissionsForUser(samlIUser, context, false, -1, true);
            storage.Save();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Never removes groups. A new user starts from the provider's fallback role and flag. An
        /// existing user keeps its current highest role and flag. Either is then raised to the
        /// highest role of any SAML group of the matching type the user already belongs to. Returns
        /// true for a new user or when the role or flag changed.
        /// </summary>
        private static bool HandleStandardGroupManagement(IUser samlIUser, AuthProviderData authProvider,
            bool createdNewUser, bool isAdminAccess, out bool isDeactivatedAppRole, out Role highestAppRole)
        {
            // keep current profile (set by claims) and add configured groups
            var oldHighestAppRole = GetHighestAppRole(samlIUser, out var oldWasRoleDeactivated);
            if (createdNewUser)
                highestAppRole = AuthConfig.GetSamlFallbackAppRole(authProvider, out isDeactivatedAppRole);
            else
            {
                // we DO have a role already and we widen it only by groups!
                isDeactivatedAppRole = oldWasRoleDeactivated;
                highestAppRole = oldHighestAppRole;
            }

            foreach (var group in samlIUser.GetUserGroups().Where(g =>
                isAdminAccess ? g.Type == AdminAccessSamlGroupType : g.Type == SamlGroupType))
            {
                var appRole = GetHighestAppRole(group, out _);
                // Roles rank by their integer values. For example, a user at Viewer in a group
                // whose role has a larger value ends at that group's role, and the method returns
                // true.
                highestAppRole = (Role)Math.Max((int)highestAppRole, (int)appRole);
            }

            return createdNewUser || oldHighestAppRole != highestAppRole || oldWasRoleDeactivated != isDeactivatedAppRole;
        }

        /// <summary>
        /// Adds the user to every group of the matching type whose AT_ID equals a claim value, and
        /// merges matching permission sets into ATX_PERMISSION_SETS. Returns the origin keys of
        /// what matched. When there is no storage or no claims, it returns empty with
        /// gotNoMatchingClaims still true.
        /// </summary>
        private IEnumerable<string> AddUserToClaimedSamlGroupsAndPermissionSetsReassessingAppRoles(IUser samlIUser, IEnumerable<Claim> groupClaims, IStorage storage,
            bool isAdminAccess, ref Role highestAppRole, out bool gotNoMatchingClaims)
        {
            gotNoMatchingClaims = true;
            if (!TryFindPermissionSetsAndUserGroups(storage, groupClaims.Select(x => x.Value), isAdminAccess, out var permissionSets, out var userGroups))
                return Enumerable.Empty<string>();

            foreach (var (userId, userGroup) in userGroups)
            {
                userGroup.AddUser(samlIUser);
                var appRole = GetHighestAppRole(userGroup, out _);
                highestAppRole = (Role)Math.Max((int)highestAppRole, (int)appRole);

                // Only a matched group clears the flag; permission sets matched alone leave it
                // true, so the caller still applies the fallback role.
                gotNoMatchingClaims = false;

                if (_automationAdminUsers.Contains(userId))
                    highestAppRole = Role.Administrator;
            }
            AddPermissionSets(samlIUser, permissionSets.Values);

            return userGroups.Values.Select(ug => ug.OriginKey).Union(permissionSets.Values.Select(ps => ps.OriginKey));
        }

        /// <summary>
        /// Removes the user from SAML groups of the matching type, and from permission sets, whose
        /// AT_ID is not among the claim values. Returns the origin keys of all groups and sets held
        /// before removal, for the caller's change check.
        /// </summary>
        private static IEnumerable<string> RemoveUserFromAllCurrentSamlGroupsAndPermissionSets(IUser samlIUser, IEnumerable<Claim> groupClaims,
            bool isAdminAccess)
        {
            // Duplicate claim values, including those that differ only in case, collapse to the
            // first claim of each group.
            var groupClaimsById = groupClaims
                .GroupBy(g => g.Value, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var userGroups = new SortedDictionary<string, IUserGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var userGroup in samlIUser.GetUserGroups().Where(g =>
                isAdminAccess ? g.Type == AdminAccessSamlGroupType : g.Type == SamlGroupType))
            {
                // Keyed by AT_ID. Two groups whose ids differ only in case collapse into one
                // entry, and the later one wins.
                userGroups[userGroup.GetAttributeValue<string>("AT_ID")] = userGroup;
            }

            var userGroupsToRemoveFromUser = userGroups.Keys.Except(groupClaimsById.Keys)
                .Select(g => userGroups[g]);
            foreach (var userGroup in userGroupsToRemoveFromUser)
            {
                samlIUser.RemoveUserGroup(userGroup);
            }

            var permissionSets = new SortedDictionary<string, (string, IItem)>(StringComparer.OrdinalIgnoreCase);
            // Keyed by the first tuple element, the permission set's id, so the comparison with
            // claim values works the same way as for groups.
            foreach (var t in GetPermissionSets(samlIUser))
            {
                permissionSets[t.Item1] = t;
            }

            RemovePermissionSets(samlIUser, permissionSets.Keys.Except(groupClaimsById.Keys)
                .Select(g => permissionSets[g]));

            return userGroups.Values.Select(v => v.OriginKey).Union(permissionSets.Values.Select(v => v.Item2.OriginKey));
        }

        /// <summary>
        /// Works only when the context has a valid base context. If the storage or collection was
        /// created by a user with this UPN, that creator is copied and the role is forced to
        /// Administrator. Otherwise the UPN is looked up in the base storage and copied. Returns
        /// null when the lookup fails, nothing matches, or the type does not fit isAdminAccess.
        /// </summary>
        private IUser CreateSamlIUserFromBaseContextIfPossible(IContext context, string upn, bool isAdminAccess, ref Role? overwriteAppRole)
        {
            var baseContext = context?.BaseContext;
            IUser result = null;
            if (baseContext?.IsValid == true)
            {
                // Creator metadata comes from whichever of the two context kinds this context is.
                var copyFrom = (context as IStorageContext)?.StorageMetaData.CreatedBy ?? (context as IStorageCollectionContext)?.StorageCollectionMetaData.CreatedBy;
                if (copyFrom?.Name == upn)
                {
                    result = CopySamlIUser(copyFrom, baseContext, context?.Storage, isAdminAccess);
                    if (result != null)
                    {
                        // Keep the administrator app role of the copied user, even though the transient
                        // SAML context does not know about its associations and attributes.
                        overwriteAppRole = Role.Administrator;
                    }
                }
                if (result == null)
                {
                    // A failed lookup aborts. A successful lookup with no match leaves result
                    // null, so the caller creates a fresh user.
                    if (!TryFindSamlIUser(baseContext.Storage, upn, isAdminAccess, out var iuser))
                        return null;

                    if (iuser != null)
                        result = CopySamlIUser(iuser, baseContext, context?.Storage, isAdminAccess);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when storage is missing or the lookup fails. createdNewUser is true both
        /// for a copied user and for a brand-new one. Group claims are read with the provider's
        /// GroupClaimType.
        /// </summary>
        internal IUser FindOrCreateSamlIUser(IContext context, string upn, ClaimsIdentity claimsIdentity, AuthProviderData authProvider, out bool createdNewUser)
        {
            createdNewUser = false;
            if (context?.Storage == null)
                return null;
            var isAdminAccess = authProvider.ConfigItem.GetAttributeValue<bool>("ATX_IS_ADMIN_ACCESS");

            if (!TryFindSamlIUser(context.Storage, upn, isAdminAccess, out var iuser))
                return null;

            AuthConfig.GetIdentityProvider(authProvider, out var mapping);
            var groupClaims = GetClaims(claimsIdentity, mapping?.GroupClaimType);

            // The using declaration disposes the scope at method exit. Commit is reached only if
            // every step before it completes.
            using var transactionScope = new TransactionScope(context.Storage);
            Role? overwriteAppRole = null;
            // An automation admin gets Administrator whether it is new or existing, and the
            // overwrite also stops the fallback role from marking it inactive.
            if (_automationAdminUsers.Contains(upn))
                overwriteAppRole = Role.Administrator;
            if (iuser == null)
            {
                iuser = CreateSamlIUserFromBaseContextIfPossible(context, upn, isAdminAccess, ref overwriteAppRole);
                if (iuser == null)
                {
                    if (overwriteAppRole == Role.Administrator)
                        iuser = CreateSamlIUserAsAdministrator(context.Storage, upn, isAdminAccess);
                    else
                        iuser = CreateSamlIUserAsViewer(context.Storage, upn, isAdminAccess);
                }

                createdNewUser = true;
                // Saved before the membership update, so the new user exists in storage before
                // groups reference it.
                iuser.Storage.Save();
            }

            UpdateMembershipAndAppRoles(iuser, groupClaims, overwriteAppRole, authProvider, context, createdNewUser, isAdminAccess);

            UpdateAttributes(upn, claimsIdentity, iuser, authProvider);

            transactionScope.Commit();

            return iuser;
        }

        /// <summary>
        /// With no identity, message and args are logged as given. Otherwise the message is
        /// formatted first, and selected identity properties plus all claim types and values are
        /// serialized to JSON. Braces in the JSON are doubled, the escape form for literal braces
        /// in format strings: {"Name":"x"} becomes {{"Name":"x"}}.
        /// </summary>
        private void LogClaimsIdentity(IContext context, TraceEventType type, ClaimsIdentity identity, string message, params object[] args)
        {
            if (identity == null)
            {
                context.EventLog.LogEvent(this, type, 0, message, args);
                return;
            }

            var serialized = new
            {
                identity.Name,
                identity.NameClaimType,
                identity.Label,
                identity.RoleClaimType,
                identity.IsAuthenticated,
                identity.AuthenticationType,
                Claims = identity.Claims.Select(c => new { c.Type, c.Value }),
            };
            context.EventLog.LogEvent(this, type, 0, "{OriginalMessage}. More information about claims identity: {Json}",
                string.Format(message, args), JsonConvert.SerializeObject(serialized).Replace("{", "{{").Replace("}", "}}"));
        }

        private static Role GetHighestAppRole(IEntity samlIUserOrGroup, out bool isDeactivated)
        {
            return StorageUtility.GetHighestRole(samlIUserOrGroup, out isDeactivated);
        }

        /// <summary>
        /// Returns false, with empty case-insensitive maps, for null storage or no names. Otherwise
        /// one query fetches permission-set items and groups of the matching type whose AT_ID
        /// equals any name, ordered by AT_ID; duplicate ids keep the last result.
        /// </summary>
        private static bool TryFindPermissionSetsAndUserGroups(IStorage storage, IEnumerable<string> names, bool isAdminAccess, out
            Dictionary<string, IItem> permissionSets, out Dictionary<string, IUserGroup> userGroups)
        {
            permissionSets = new Dictionary<string, IItem>(StringComparer.OrdinalIgnoreCase);
            userGroups = new Dictionary<string, IUserGroup>(StringComparer.OrdinalIgnoreCase);
            if (storage == null || names.IsEmpty())
                return false;
            var result = storage.UseViewArgs()
                .AppendEntityTypes(StorageUtility.Yield(typeof(IItem), typeof(IUserGroup)))
                .WithTypeStrings(StorageUtility.Yield("OTX_CONFIG_PERMISSION_SET", isAdminAccess ? AdminAccessSamlGroupType : SamlGroupType))
                .WithCulture(CultureInfo.InvariantCulture)
                .OrderBy(new OrderByAttribute("AT_ID"))
                .Filter(new Or(names.Select(x => new ViewAttributeFilter("AT_ID", x))))
                .Execute();
            foreach (var ps in result.OfType<IItem>())
            {
                permissionSets[ps.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture)] = ps;
            }
            foreach (var ug in result.OfType<IUserGroup>())
            {
                userGroups[ug.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture)] = ug;
            }

            return true;
        }

        /// <summary>
        /// For each mapped property with a non-blank key, the first claim of the mapped type is
        /// written to that attribute, so a missing claim writes null. ATX_PROFILE_IMAGE is stored
        /// as an image file instead. A blank last name then falls back to the UPN.
        /// </summary>
        private static void UpdateAttributes(string upn, ClaimsIdentity claimsIdentity, IUser iuser, AuthProviderData authProvider)
        {
            if (iuser == null)
                return;

            AuthConfig.GetIdentityProvider(authProvider, out var mapping);
            foreach (var property in mapping?.OrderedProperties.CheckNull() ?? Enumerable.Empty<PropertyCollection.Property>())
            {
                if (string.IsNullOrWhiteSpace(property.Key))
                    continue;

                var value = GetClaims(claimsIdentity, property.Value).Select(c => c.Value).FirstOrDefault();
                value = ExtractContactAddressValue(property, value);

                if (!StringComparer.OrdinalIgnoreCase.Equals(property.Key, "ATX_PROFILE_IMAGE"))
                    iuser.SetAttributeValue(property.Key, CultureInfo.InvariantCulture, value);
                else
                    SetProfileImage(value, iuser);
            }

            if (string.IsNullOrWhiteSpace(iuser.GetAttributeValue<string>("ATX_LAST_NAME", CultureInfo.InvariantCulture)))
                iuser.SetAttributeValue("ATX_LAST_NAME", CultureInfo.InvariantCulture, upn);
        }

        /// <summary>
        /// Ignores null or non-base64 values. Each user has its own folder under its origin key.
        /// The first file there is overwritten in place; if there is none, image.png is added.
        /// </summary>
        private static void SetProfileImage(string value, IUser iuser)
        {
            if (value == null)
                return;

            byte[] data;
            try
            {
                data = Convert.FromBase64String(value);
            }
            catch (FormatException)
            {
                // "value" does not base64 decode, just ignore the data
                data = null;
            }
            if (data == null)
                return;

            var fsb = WebApplication.Current.StorageContext.Behaviours.FileSystemBehaviour;
            var folderPath = "storage://" + iuser.OriginKey + "/ATX_PROFILE_IMAGE";
            if (!fsb.FolderExists(folderPath))
                fsb.CreateFolder(folderPath);

            var imageFile = fsb.GetFilesFromFolder(folderPath).FirstOrDefault();
            if (imageFile == null)
            {
                fsb.AddFileToFolder(folderPath, data, "image.png");
            }
            else
            {
                using (var imageFileStream = imageFile.Owner.GetAsStream(imageFile.Key))
                {
                    // Truncating first matters when the new image is smaller: writing 4 KB over a
                    // 10 KB file would otherwise leave 6 KB of old bytes at the end.
                    imageFileStream.SetLength(0);
                    imageFileStream.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>
        /// Returns true when the query runs, even with no match (iuser is then null). Returns false
        /// for null storage, a blank UPN, a query that did not execute, or any exception. Callers
        /// rely on this difference: false aborts, while true with null leads to creation.
        /// </summary>
        private static bool TryFindSamlIUser(IStorage storage, string upn, bool isAdminAccess, out IUser iuser)
        {
            if (storage != null && !string.IsNullOrWhiteSpace(upn))
            {
                try
                {
                    var result = new EntityViewQuery(
                        new[] { new OrderByAttribute("AT_ID") },
                        null,
                        new[] {
                            typeof(IUser),
                        },
                        isAdminAccess ? new[] { AdminAccessSamlUserType } : new[] { SamlUserType },
                        new ViewAttributeFilter("AT_ID", upn),
                        CultureInfo.InvariantCulture);

                    if (storage.Execute(result))
                    {
                        iuser = result.SearchResult?.OfType<IUser>().ExcludeNullValues().FirstOrDefault();

                        storage.Execute(new CacheUserPermissionsCommand(iuser));

                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
            iuser = null;
            return false;
        }

        /// <summary>
        /// All three prefixes are four characters long, so Substring(4) strips whichever one
        /// matched. For example, key ATX_PHONE with "tel:+4912" gives "+4912". A prefix that does
        /// not fit the key's suffix, such as "tel:" on a _SIP key, leaves the value unchanged.
        /// </summary>
        private static string ExtractContactAddressValue(PropertyCollection.Property mapping, string value)
        {
            if (value == null)
                return null;
            // && binds tighter than ||, so each suffix is paired only with its own prefix.
            if (mapping.Key.EndsWith("_SIP", StringComparison.OrdinalIgnoreCase) && value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
                || mapping.Key.EndsWith("_PHONE", StringComparison.OrdinalIgnoreCase) && value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)
                || mapping.Key.EndsWith("_FAX", StringComparison.OrdinalIgnoreCase) && value.StartsWith("fax:", StringComparison.OrdinalIgnoreCase))
                return value.Substring(4);
            return value;
        }

        /// <summary>
        /// Yields nothing without an identity, without claims, or for a blank type. Otherwise it
        /// returns non-null claims whose type matches case-insensitively.
        /// </summary>
        private static IEnumerable<Claim> GetClaims(ClaimsIdentity claimsIdentity, string type)
        {
            if (claimsIdentity?.Claims == null || claimsIdentity.Claims.IsEmpty() || string.IsNullOrWhiteSpace(type))
                return Enumerable.Empty<Claim>();

            return claimsIdentity.Claims
                .ExcludeNullValues()
                .Where(c => StringComparer.OrdinalIgnoreCase.Equals(c.Type, type))
                .CheckNull();
        }

        /// <summary>
        /// Runs AVTX_EVENT_USER_LOGGED_IN hooks, limited to hook ids listed in the provider's
        /// ATX_CONNECTED_SERVICE_HOOKS. For a new user they run on a new thread with user and
        /// context services registered first. For an existing user they run synchronously on the
        /// request thread.
        /// </summary>
        private static void TriggerExternalAuthorizationServiceLoginEvent(StorageContext context, IUser iuser, bool newUserWasCreated, AuthProviderData authProvider)
        {
            void activity()
            {
                ServiceHookUtility.RunServiceHooks(context, iuser, ProxyBase.GetByPrimaryEntity(context, iuser, null), "AVTX_EVENT_USER_LOGGED_IN",
                    newUserWasCreated, (_, h) => authProvider.ConfigItem.GetOriginKeys("ATX_CONNECTED_SERVICE_HOOKS").Contains(h.Id));
            }

            void activityInNewThread()
            {
                // Register user and environment as services for the service hook.
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(iuser?.Name, iuser));
                // The registered context service reports Administrator as the current role while
                // the hooks run.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context,
                    () => Role.Administrator));

                activity();
            }

            if (newUserWasCreated)
                ThreadManager.RunInNewThread(activityInNewThread, true, false, true, null, nameof(TriggerExternalAuthorizationServiceLoginEvent));
            else
                activity();
        }

        /// <summary>
        /// Set union on origin keys, so a set the user already holds is not added twice, regardless
        /// of case.
        /// </summary>
        private static void AddPermissionSets(IUser samlIUser, IEnumerable<IItem> permissionSets)
        {
            var originKeys = samlIUser.GetOriginKeys("ATX_PERMISSION_SETS").ToHashSet(StringComparer.OrdinalIgnoreCase);
            originKeys.UnionWith(permissionSets.Select(ps => ps.OriginKey));
            samlIUser.SetOriginKeys("ATX_PERMISSION_SETS", originKeys);
        }

        private static void RemovePermissionSets(IUser samlIUser, IEnumerable<(string Id, IItem PermissionSet)> permissionSets)
        {
            var originKeys = samlIUser.GetOriginKeys("ATX_PERMISSION_SETS").ToHashSet(StringComparer.OrdinalIgnoreCase);
            originKeys.ExceptWith(permissionSets.Select(ps => ps.PermissionSet.OriginKey));
            samlIUser.SetOriginKeys("ATX_PERMISSION_SETS", originKeys);
        }
        /// <summary>
        /// Copies the user from the source context's storage into the target storage. The factory
        /// builds a transient user with the source's name, password and type. Returns null on a
        /// type mismatch, or if the factory is never called.
        /// </summary>
        private static IUser CopySamlIUser(IUser what, IContext from, ApplicationLayerStorage to, bool isAdminAccess)
        {
            // A null source fails both type checks and returns null before the copy is attempted.
            if (isAdminAccess && what?.Type != AdminAccessSamlUserType || !isAdminAccess && what?.Type != SamlUserType)
                return null;
            IUser iuser = null;
            from.Storage.CopyTo(what.YieldThis(), to, (s, e) =>
            {
                iuser = s.CreateTransientUser(e.Name);
                iuser.Password = e.Password;
                iuser.Type = e.Type;
                return iuser;
            });
            return iuser;
        }

        /// <summary>
        /// AT_ID is set to the UPN, the attribute TryFindSamlIUser filters on, so later logins find
        /// this user.
        /// </summary>
        private static IUser CreateSamlIUser(ApplicationLayerStorage storage, string upn, Role role, bool isAdminAccess)
        {
            var iuser = storage.CreateTransientUser(upn);
            iuser.Type = isAdminAccess ? AdminAccessSamlUserType : SamlUserType;
            iuser.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, upn);
            iuser.SetRole(role);
            storage.StoreWithDependencies(iuser);
            return iuser;
        }

        private static IUser CreateSamlIUserAsAdministrator(ApplicationLayerStorage storage, string upn, bool isAdminAccess)
        {
            return CreateSamlIUser(storage, upn, Role.Administrator, isAdminAccess);
        }
        private static IUser CreateSamlIUserAsViewer(ApplicationLayerStorage storage, string upn, bool isAdminAccess)
        {
            return CreateSamlIUser(storage, upn, Role.Viewer, isAdminAccess);
        }

        #endregion
    }
}
