/*
 * Authorizes SAML-authenticated HTTP requests by mapping the request's claims identity onto a
 * stored user object of a SAML user type. AuthorizeCore checks the storage context and the
 * authentication mode and reads the unique-key claim. It then calls FindOrCreateSamlIUser through
 * a static per-key ThreadsafeDictionary, so that concurrent logins for one key share a single
 * lookup or creation. FindOrCreateSamlIUser finds or creates the user (copied from the base
 * context, or new as administrator or viewer), then UpdateMembershipAndAppRoles aligns group and
 * permission-set memberships with the group claims and sets the role, and UpdateAttributes writes
 * the mapped claim values. A login service-hook event follows, run on a new thread when the user
 * was just created, and the provider's ATX_IS_ADMIN_ACCESS flag picks the admin or regular user
 * and group types throughout.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings;
using Evvitor.Base.Framework.FrameworkServices.Services;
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

using Newtonsoft.Json;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Collections.Immutable;
using System.Web;

namespace Evvitor.Web.Plugin.Base.Services
{
  /*
   * SAML-specific extension of ExternalAuthorizeServiceBase.
   * 
   * Finds or creates UTX_SAML_USER (or UTX_ADMIN_SAML_USER) user objects,
   * updates their attributes from the mapped claims, synchronizes their
   * memberships in GTX_SAML_GROUP (or GTX_ADMIN_SAML_GROUP) groups and
   * permission sets with the SAML group claims and derives their
   * application role.
   */
  public partial class SamlAuthorizeService : ExternalAuthorizeServiceBase
  {
    public SamlAuthorizeService(params string[] automationAdminUsers)
    {
      // Names are compared ignoring case, so "ABC" and "abc" both match; a login key in this set
      // gets the Administrator role as an override, and a group claim value in it raises the role
      // to Administrator in SAML group management mode.
      _automationAdminUsers = new HashSet<string>(automationAdminUsers, StringComparer.OrdinalIgnoreCase);
    }

    private readonly HashSet<string> _automationAdminUsers;
    /// <summary>
    /// The admin variants are used when the provider's ATX_IS_ADMIN_ACCESS flag is true; these
    /// strings serve both as the Type of created users and as the schemata of the lookup queries.
    /// </summary>
    private const string ADMIN_SAML_GROUP_TYPE = "GTX_ADMIN_SAML_GROUP";
    private const string ADMIN_SAML_USER_TYPE = "UTX_ADMIN_SAML_USER";
    private const string SAML_GROUP_TYPE = "GTX_SAML_GROUP";
    private const string SAML_USER_TYPE = "UTX_SAML_USER";

    /// <summary>
    /// Merges the origin keys of the given permission sets into the user's ATX_PERMISSION_SETS
    /// relation; existing keys are kept, and the case-insensitive set stops a key differing only in
    /// case from being added twice.
    /// </summary>
    private static void AddPermissionSets(IUser samlIUser, List<IItem> permissionSets)
    {
      var currentSets =
        RelatedEntitiesContext.GetOriginKeys(
            samlIUser,
            AttributeIdentifiers.Attributes.ATX_PERMISSION_SETS)
          .ToHashSet(StringComparer.OrdinalIgnoreCase);
      currentSets.UnionWith(permissionSets.Select(ps => ps.OriginKey));
      RelatedEntitiesContext.SetOriginKeys(
            samlIUser,
            AttributeIdentifiers.Attributes.ATX_PERMISSION_SETS,
            currentSets);
    }

    private static IUser CopySamlIUser(IUser what, IContext from, ApplicationLayerStorage to, bool isAdminAccess)
    {
      // && binds tighter than ||, so this returns null unless the source type matches the access
      // mode; a null source also returns null, because its null Type differs from both type names.
      if (isAdminAccess && what?.Type != ADMIN_SAML_USER_TYPE || !isAdminAccess && what?.Type != SAML_USER_TYPE)
      {
        return null;
      }

      IUser iuser = null;
      // The factory lambda creates a transient user in the target storage with the source's name,
      // password and type and captures it in iuser, which stays null unless the factory runs.
      StorageCopyUtility.CopyTo(
          from.Storage,
          StorageUtility.YieldThis(what),
          to,
          (s, e) =>
          {
            iuser = s.CreateTransientUser(e.Name);
            iuser.Password = e.Password;
            iuser.Type = e.Type;
            return iuser;
          });
      return iuser;
    }

    /// <summary>
    /// AT_ID is set to the login key because TryFindSamlIUser filters on AT_ID, so the user is
    /// found again on the next login; the user is stored with dependencies here, but saving the
    /// storage is left to the caller.
    /// </summary>
    private static IUser CreateSamlIUser(ApplicationLayerStorage storage, string upn, Role role, bool isAdminAccess)
    {
      IUser u = storage.CreateTransientUser(upn);
      u.Type = isAdminAccess ? ADMIN_SAML_USER_TYPE : SAML_USER_TYPE;
      u.SetAttributeValue(AttributeIdentifiers.Attributes.AT_ID, CultureInfo.InvariantCulture, upn);

      u.SetRole(role);

      storage.StoreWithDependencies(u);
      return u;
    }

    private static IUser CreateSamlIUserAsAdministrator(ApplicationLayerStorage storage, string upn, bool isAdminAccess)
    {
      return CreateSamlIUser(storage, upn, Role.Administrator, isAdminAccess);
    }

    private static IUser CreateSamlIUserAsViewer(ApplicationLayerStorage storage, string upn, bool isAdminAccess)
    {
      return CreateSamlIUser(storage, upn, Role.Viewer, isAdminAccess);
    }

    /// <summary>
    /// All three prefixes are four characters long, hence Substring(4): key ATX_PHONE with value
    /// "tel:12345" gives "12345", while a "sip:" value under a _PHONE key is returned unchanged.
    /// </summary>
    private static string ExtractContactAddressValue(Property mapping, string value)
    {
      if (value == null)
      {
        return null;
      }

      return mapping.Key.EndsWith("_SIP", StringComparison.OrdinalIgnoreCase) && value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) ||
             mapping.Key.EndsWith("_PHONE", StringComparison.OrdinalIgnoreCase) && value.StartsWith("tel:", StringComparison.OrdinalIgnoreCase) ||
             mapping.Key.EndsWith("_FAX", StringComparison.OrdinalIgnoreCase) && value.StartsWith("fax:", StringComparison.OrdinalIgnoreCase)
        ? value.Substring(4)
        : value;
    }

    /// <summary>
    /// Returns claims whose type equals the given type, ignoring case, with null claims skipped; a
    /// null identity, a missing or empty claim list, or a blank type gives an empty sequence.
    /// </summary>
    private static IEnumerable<Claim> GetClaims(ClaimsIdentity claimsIdentity, string type)
    {
      return claimsIdentity == null || claimsIdentity.Claims == null || claimsIdentity.Claims.IsEmpty() || string.IsNullOrWhiteSpace(type)
        ? Enumerable.Empty<Claim>()
        : claimsIdentity.Claims
          .ExcludeNullValues()
          .Where(c => StringComparer.OrdinalIgnoreCase.Equals(c.Type, type))
          .CheckNull();
    }

    private static Role GetHighestAppRole(IEntity samlIUserOrGroup, out bool isDeactivated)
    {
      return samlIUserOrGroup.GetHighestRole(out isDeactivated);
    }

    /// <summary>
    /// Removes the origin keys of the given permission sets from the user's relation; keys that are
    /// not present are simply ignored.
    /// </summary>
    private static void RemovePermissionSets(IUser samlIUser, IEnumerable<(string, IItem)> permissionSets)
    {
      var currentSets =
        RelatedEntitiesContext.GetOriginKeys(
            samlIUser,
            AttributeIdentifiers.Attributes.ATX_PERMISSION_SETS)
          .ToHashSet(StringComparer.OrdinalIgnoreCase);
      currentSets.ExceptWith(permissionSets.Select(ps => ps.Item2.OriginKey));
      RelatedEntitiesContext.SetOriginKeys(
            samlIUser,
            AttributeIdentifiers.Attributes.ATX_PERMISSION_SETS,
            currentSets);
    }

    private static IEnumerable<string> RemoveUserFromAllCurrentSamlGroupsAndPermissionSets
      (
        IUser samlIUser, 
        IEnumerable<Claim> groupClaims, 
        bool isAdminAccess
      )
    {
      // For example, claims "Sales", "sales" and "HR" give the keys {Sales, HR}; a user in groups
      // with AT_ID "sales" and "Finance" then leaves "Finance" and stays in "sales".
      var claimedGroupsAvailable = 
        groupClaims
          .GroupBy(g => g.Value, StringComparer.OrdinalIgnoreCase)
          .ToDictionary(
            g => g.Key, 
            g => g.First(), 
            StringComparer.OrdinalIgnoreCase); // all current claims ignoring case; a group claimed twice counts once
      // current samlGroups preprared for changing
      var userGroups = new SortedDictionary<string, IUserGroup>(StringComparer.OrdinalIgnoreCase);
      // Only groups of the access mode's SAML group type are keyed by their AT_ID; if two share an
      // AT_ID ignoring case, the last one wins.
      foreach (var ug
        in samlIUser.GetUserGroups().Where
          (
            g => isAdminAccess
                   ? g.Type == ADMIN_SAML_GROUP_TYPE
                   : g.Type == SAML_GROUP_TYPE
          ))
      {
        userGroups[StorageUtility.GetAttributeValue<string>(ug, AttributeIdentifiers.Attributes.AT_ID, null)] = ug;
      }
      // all current groups not matching the claimed ones
      foreach (var v in userGroups.Keys.Except(claimedGroupsAvailable.Keys).Select(g => userGroups[g]))
      {
        samlIUser.RemoveUserGroup(v);
      }

      var permissionSets = new SortedDictionary<string, (string, IItem)>(StringComparer.OrdinalIgnoreCase);
      // Permission sets are keyed by the first element of each pair, so a set is kept only while
      // that key matches a claimed group value ignoring case.
      foreach ((string, IItem) ps in GetPermissionSets(samlIUser))
      {
        permissionSets[ps.Item1] = ps;
      }

      RemovePermissionSets(
        samlIUser, 
        permissionSets.Keys.Except(claimedGroupsAvailable.Keys).Select(g => permissionSets[g]));

      // userGroups and permissionSets are not changed by the removals, so the result holds the
      // origin keys of every mode-matching group and permission set the user had on entry, removed
      // ones included; the caller compares these with the newly added keys.
      return userGroups.Values.Select(v => v.OriginKey).Union(permissionSets.Values.Select(v => v.Item2.OriginKey));
    }

    /// <summary>
    /// Expects a base64 string; a null value or invalid base64 returns without touching the file
    /// system.
    /// </summary>
    private static void SetProfileImage(string value, IUser iuser)
    {
      if (value == null)
      {
        return;
      }

      byte[] byteArray;
      try
      {
        byteArray = Convert.FromBase64String(value);
      }
      catch (FormatException)
      {
        byteArray = null;
      }

      if (!(byteArray is { }))
      {
        return;
      }

      //prepare image in filesystem:
      //  getting Filesystem:
      var fileSystemBehaviour = WebApplication.Current.StorageContext.Behaviours.FileSystemBehaviour;

      //Getting Foldername of Image
      var folderName = "storage://" + iuser.OriginKey + "/ATX_PROFILE_IMAGE";

      // The image lives in a per-user folder derived from the user's origin key, created on first
      // use.
      if (!fileSystemBehaviour.FolderExists(folderName))
      {
        fileSystemBehaviour.CreateFolder(folderName);
      }

      //  load existing image file
      var file = fileSystemBehaviour.GetFilesFromFolder(folderName).FirstOrDefault();

      //  if no image file exits store a new one
      if (file == null)
      {
        // Only the first file in the folder is considered; with none present a new image.png is
        // added.
        fileSystemBehaviour.AddFileToFolder(folderName, byteArray, "image.png");
      }
      else
      {
        //  if image already exits write the new byte array
        using (var stream = file.Owner.GetAsStream(file.Key))
        {
          // Truncating first keeps trailing bytes of a longer old image from remaining after a
          // shorter new one.
          stream.SetLength(0);
          stream.Write(byteArray, 0, byteArray.Length);
        }
      }
    }

    private static void TriggerExternalAuthorizationServiceLoginEvent(
      StorageContext context, 
      IUser iuser, 
      bool newUserWasCreated,
      AuthProviderData authProvider
    )
    {
      // For a new user the hooks run on a new thread that first registers a fixed user service for
      // this user and a context service reporting the Administrator role; for an existing user
      // they run synchronously on the calling thread.
      if (newUserWasCreated)
      {
        ThreadManager.RunInNewThread(
          () =>
          {
            ServiceLocator.Current.RegisterInstance<IUserService>(
                new FixedUserService(iuser?.Name, iuser));
            ServiceLocator.Current.RegisterInstance<IContextService>(
                new FixedContextService(context, () => Role.Administrator));
            DoTriggerExternalAuthorizationServiceLoginEvent(
                context, iuser, newUserWasCreated, authProvider);
          },
          startImmediately: true,
          threadName: nameof(TriggerExternalAuthorizationServiceLoginEvent));
      }
      else
      {
        DoTriggerExternalAuthorizationServiceLoginEvent(
            context, iuser, newUserWasCreated, authProvider);
      }
    }

    /// <summary>
    /// Looks up an item of schema OTX_CONFIG_PERMISSION_SET whose AT_ID equals the name.
    /// </summary>
    private static bool TryFindPermissionSet(
      IStorage storage, 
      string name, 
      out IItem permissionSet
    )
    {
      if (storage != null && !string.IsNullOrWhiteSpace(name))
      {
        try
        {
          EntityViewQuery eq = new EntityViewQuery(
              orderBy: new[] { new OrderByAttribute(
                  AttributeIdentifiers.Attributes.AT_ID, true, 
                  AttributeDataType.Text, isConstant: true) },
              paging: null,
              entityTypes: new[] { typeof(IItem) },
              schemata: new[] { "OTX_CONFIG_PERMISSION_SET" },
              filter: new ViewAttributeFilter(
                AttributeIdentifiers.Attributes.AT_ID,
                name,
                ViewAttributeFilter.ViewAttributeFilterOperator.Equals)
              );
          // True means the query executed, even when nothing matched and permissionSet is null, so
          // callers test permissionSet itself; false comes from a null storage, a blank name, a
          // failed execute or an exception.
          if (storage.Execute(eq))
          {
            permissionSet = 
              eq
                .SearchResult?
                .OfType<IItem>()
                .ExcludeNullValues()
                .FirstOrDefault();
            return true;
          }
        }
        catch (Exception e)
        {
        }
      }

      permissionSet = null;
      return false;
    }

    /// <summary>
    /// Same pattern as TryFindPermissionSet, with the schema chosen by access mode: true with a
    /// null user means "no such user", false means the lookup could not run; FindOrCreateSamlIUser
    /// creates a user only in the first case.
    /// </summary>
    private static bool TryFindSamlIUser(IStorage storage, string upn, bool isAdminAccess, out IUser iuser)
    {
      if (storage != null && !string.IsNullOrWhiteSpace(upn))
      {
        try
        {
          EntityViewQuery eq = new EntityViewQuery(
              orderBy: new[] {new OrderByAttribute(
                  AttributeIdentifiers.Attributes.AT_ID, true, 
                  AttributeDataType.Text, isConstant: true)},
              paging: null,
              entityTypes: new[] {typeof(IUser)},
              schemata: isAdminAccess ? new[] { ADMIN_SAML_USER_TYPE } : new[] { SAML_USER_TYPE },
              filter: new ViewAttributeFilter(
                AttributeIdentifiers.Attributes.AT_ID,
                upn,
                ViewAttributeFilter.ViewAttributeFilterOperator.Equals)
            );
          if (storage.Execute(eq))
          {
            iuser = eq.SearchResult?.OfType<IUser>().ExcludeNullValues().FirstOrDefault();
            return true;
          }
        }
        catch (Exception e)
        {
        }
      }

      iuser = null;
      return false;
    }

    /// <summary>
    /// Unlike the other lookups it has no result flag: igroup is null when nothing matched, the
    /// lookup could not run or it threw; only the first search result is taken, cast to IUserGroup.
    /// </summary>
    private static void TryFindSamlIUserGroup(IStorage storage, string name, bool isAdminAccess, out IUserGroup igroup)
    {
      igroup = null;
      if (storage != null && !string.IsNullOrWhiteSpace(name))
      {
        try
        {
          EntityViewQuery eq = new EntityViewQuery(
              orderBy: new[] {
                  new OrderByAttribute(
                    AttributeIdentifiers.Attributes.AT_ID, true, 
                    AttributeDataType.Text, isConstant: true)},
              paging: null,
              entityTypes: new[] {typeof(IUserGroup)},
              schemata: isAdminAccess ? new[] {ADMIN_SAML_GROUP_TYPE} : new[] {SAML_GROUP_TYPE},
              filter: new ViewAttributeFilter(
                AttributeIdentifiers.Attributes.AT_ID,
                name,
                ViewAttributeFilter.ViewAttributeFilterOperator.Equals)
            );
          if (storage.Execute(eq))
          {
            igroup = eq.SearchResult.FirstOrDefault() as
              IUserGroup;
          }
        }
        catch (Exception e)
        {
          igroup = null;
        }
      }
    }

    /// <summary>
    /// Each mapping's Key names a user attribute and its Value names a claim type; only the first
    /// claim value is used, and a missing claim passes null.
    /// </summary>
    private static void UpdateAttributes(
      string upn, 
      ClaimsIdentity claimsIdentity, 
      IUser iuser,
      AuthProviderData authProvider)
    {
      if (iuser == null)
      {
        return;
      }

      AuthConfig.GetIdentityProvider(authProvider, out SamlClaimsIdentityMapping mappings);

      // Set mapped claims to user properties
      foreach (Property samlMapping in (mappings?.OrderedProperties).CheckNull())
      {
        if (!string.IsNullOrWhiteSpace(samlMapping.Key))
        {
          IEnumerable<string> values = GetClaims(claimsIdentity, samlMapping.Value).Select(c => c.Value);

          string value = values.FirstOrDefault();
          // Scheme prefixes are stripped before either branch, so the profile image path also
          // receives the stripped value.
          value = ExtractContactAddressValue(samlMapping, value);
          // in case of a profile image it needs a special treatment
          if (!StringComparer.OrdinalIgnoreCase.Equals(
                samlMapping.Key, 
                AttributeIdentifiers.Attributes.ATX_PROFILE_IMAGE))
          {
            iuser.SetAttributeValue(samlMapping.Key, CultureInfo.InvariantCulture, value);
          }
          else
          {
            SetProfileImage(value, iuser);
          }
        }
      }

      // A blank last name after mapping is filled with the login key, so the user always has a
      // last name.
      if (string.IsNullOrWhiteSpace(iuser.GetAttributeValue<string>(AttributeIdentifiers.Attributes.ATX_LAST_NAME, CultureInfo.InvariantCulture)))
      {
        iuser.SetAttributeValue(
          AttributeIdentifiers.Attributes.ATX_LAST_NAME,
          CultureInfo.InvariantCulture,
          upn
        );
      }
    }

    public override string ServiceName => "SAML Authorize Service";

    /// <inheritdoc/>
    public override bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
      principal = null;
      if (httpContext == null)
      {
        return null;
      }

      StorageContext context = WebApplication.Current.StorageContext;
      if (context?.IsValid != true)
      {
        return null;
      }

      AuthProviderData authProvider = AuthenticationHelper.GetAuthProvider(httpContext.Session, context);
      // Requests under any other authentication mode are left to other services.
      if (context.GetEvvitorAuthenticationMode(authProvider) != "SAML")
      {
        return null;
      }

      if (IsAlreadyAuthenticated(httpContext))
      {
        return true;
      }

      ClaimsPrincipal principal2 = httpContext?.User as ClaimsPrincipal;
      ClaimsIdentity claimsIdentity = principal2?.Identity as ClaimsIdentity;
      LogClaimsIdentity(context, TraceEventType.Verbose, claimsIdentity, "AUTH");

      AuthConfig.GetIdentityProvider(authProvider, out SamlClaimsIdentityMapping mappings);

      var upnClaims = GetClaims(claimsIdentity, mappings.UniqueKeyClaimType);

      string upn = upnClaims.Select(c => c.Value).FirstOrDefault();
      if (string.IsNullOrWhiteSpace(upn))
      {
        LogClaimsIdentity(context, TraceEventType.Warning, claimsIdentity, "The UPN claim was missing.");
        return null;
      }

      bool newUserWasCreated = false;
      // With waitIfInProgress, a concurrent request for the same key waits for the running factory
      // and gets its user; newUserWasCreated is only assigned where the factory actually runs, so
      // waiting requests see false and do not start the new-user hook thread.
      IUser iuser =
          _userCreationMutex.GetOrAdd(
              upn,
              key => FindOrCreateSamlIUser(
                context, key, claimsIdentity, 
                  authProvider, out newUserWasCreated),
              waitIfInProgress: true);
      try
      {
        if (iuser == null)
        {
          return null;
        }

        if (upn is { } loginIdentifier && !string.IsNullOrWhiteSpace(loginIdentifier))
        {
          TriggerExternalAuthorizationServiceLoginEvent(
              context, iuser, 
              newUserWasCreated, authProvider);
        }
      }
      finally
      {
        // Removing the entry in finally, even when the event trigger throws, makes the next login
        // run the lookup and updates again instead of reusing this user.
        _userCreationMutex.TryRemove(upn);
      }

      // A user without roles or flagged ATX_ROLE_INACTIVE gets the session marker and is not given
      // a principal.
      if (
          iuser.GetRoles().IsEmpty() 
          || iuser.GetAttributeValue<bool>(
              AttributeIdentifiers.Attributes.ATX_ROLE_INACTIVE, null))
      {
        httpContext.Session[AttributeIdentifiers.Attributes.ATX_ROLE_INACTIVE] = AttributeIdentifiers.Attributes.ATX_ROLE_INACTIVE;
        LogClaimsIdentity(
          context, TraceEventType.Information, claimsIdentity,
          $@"No application role can be determined for user {upn} or user is deactivated!");
        return null;
      }

      // Only a user with a role who is not inactive reaches this point, and the principal for the
      // request is built from it.
      PrepareAndSetEvvitorPrincipal(httpContext, context, authProvider, iuser);

      return null;
    }

    /// <inheritdoc/>
    public override HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
    {
      // Maps true to Valid, false to Invalid and null to null.
      return AuthorizeCore(httpContext, out IEvvitorPrincipal principal) is { } result
        ? (result ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid)
        : (HttpValidationStatus?)null;
    }

    private static readonly ThreadsafeDictionary<string, IUser> _userCreationMutex =
      new ThreadsafeDictionary<string, IUser>();

    private static void
      DoTriggerExternalAuthorizationServiceLoginEvent(
        StorageContext context,
        IUser iuser,
        bool newUserWasCreated,
        AuthProviderData authProvider
      )
    {
      // Only hooks whose Id is listed in the provider config's ATX_CONNECTED_SERVICE_HOOKS run for
      // the login event; passOn carries whether the user was newly created.
      context.RunServiceHooks(
        iuser, ProxyBase.GetByPrimaryEntity(context, iuser, null),
        "AVTX_EVENT_USER_LOGGED_IN",
        passOn: newUserWasCreated,
        match:
          (s, h) =>
            RelatedEntitiesContext.GetOriginKeys(authProvider.ConfigItem, AttributeIdentifiers.Attributes.ATX_CONNECTED_SERVICE_HOOKS)
                        .Contains(h.Id));
    }

    /// <summary>
    /// Updates the SAML IUser's user group and permission set memberships matching the "current" SAML claims and its application role.
    /// </summary>
    public void UpdateMembershipAndAppRoles(
      IUser samlIUser, 
      IEnumerable<Claim> groupClaims, 
      Role? overwriteAppRole, 
      AuthProviderData authProvider, 
      IContext context, 
      bool createdNewUser,
      bool isAdminAccess)
    {
      // A null user or a user without storage changes nothing and is not saved.
      IStorage storage = samlIUser?.Storage;
      if (storage == null)
      {
        return;
      }

      bool possibleChange = false;
      bool deactivated = false;
      // Viewer is the starting value; group roles can only raise it, because Math.Max keeps the
      // larger integer value of the Role enum.
      Role role = Role.Viewer;
      // Group management mode rebuilds memberships from the claims; otherwise memberships are left
      // as they are and only the role is reassessed.
      if (SamlState.IsSamlGroupMgmt(authProvider))
      {
        Role oldHighestRole = GetHighestAppRole(samlIUser, out bool oldWasDeactivated);
        // remove all userGroups and permission sets that don't satisfy a claimed SAML group anymore 
        // and remember all userGroups and permission sets left
        IEnumerable<string> oldLeftElementOriginKeys = RemoveUserFromAllCurrentSamlGroupsAndPermissionSets(
                      samlIUser,
                      groupClaims,
                      isAdminAccess);
        // add user to all existing userGroups and permission sets 
        // that are also available as SAML claim and remember 
        // originKeys of all added elements
        bool gotNoMatchingClaims;
        IEnumerable<string> newAddedElementOriginKeys = AddUserToClaimedSamlGroupsAndPermissionSetsReassessingAppRoles(
                      samlIUser,
                      groupClaims,
                      storage,
                      isAdminAccess,
                      ref role,
                      out gotNoMatchingClaims);
        // on empty possible match set use fallback role and update deactivation state
        if (gotNoMatchingClaims)
        {
          // When no claim matched a group, the fallback role replaces the computed one and may
          // mark the user deactivated.
          role = AuthConfig.GetSamlFallbackAppRole(authProvider, out deactivated);
        }
        // If any SAML group argument attribute changed since the last login in SAML
        // group mgmt mode, signal that recalculating permissions is necessary.
        possibleChange =
                    createdNewUser
                    || oldHighestRole != role
                    || oldWasDeactivated != deactivated
                    || oldLeftElementOriginKeys.Except(newAddedElementOriginKeys).IsNotEmpty() // any oldLeftElementOriginKeys not in newly added elements means at least one group membership was removed
                    || newAddedElementOriginKeys.Except(oldLeftElementOriginKeys).IsNotEmpty(); //  any newlyAddedElementOriginKeys not already in old elements means at least one group membership was added
      }
      else
      {
        Role oldRole = GetHighestAppRole(samlIUser, out bool oldWasDeactivated);
        if (createdNewUser)
        {
          // A new user starts from the fallback role; an existing user keeps its current highest
          // role and deactivation state.
          role = AuthConfig.GetSamlFallbackAppRole(authProvider, out deactivated);
        }
        else
        {
          deactivated = oldWasDeactivated;
          role = oldRole;
        }
        foreach (var userGroup in samlIUser.GetUserGroups().Where(g => isAdminAccess ? g.Type == ADMIN_SAML_GROUP_TYPE : g.Type == SAML_GROUP_TYPE))
        {
          Role userGroupRole = GetHighestAppRole(userGroup, out bool userGroupDeactivated);
          // The role is raised to the highest role of any SAML group the user is in: an old Viewer
          // in an Administrator group becomes Administrator.
          role = (Role) Math.Max((int) role, (int) userGroupRole);
        }
        possibleChange = createdNewUser || oldRole != role || oldWasDeactivated != deactivated;
      }

      // An override role, such as for automation admin users, always clears the inactive flag and
      // replaces the computed role.
      samlIUser.SetAttributeValue(
          AttributeIdentifiers.Attributes.ATX_ROLE_INACTIVE,
          CultureInfo.InvariantCulture,
          overwriteAppRole == null && deactivated);
      samlIUser.SetRole(
        overwriteAppRole ?? role
        );

      // Permissions are recalculated only when the role, the deactivation or the memberships may
      // have changed, or the user is new.
      if (possibleChange)
      {
        // clears permissions of requesting user and recomputation
        PermissionHelper.
          RecalculatePermissionsForUser(
            samlIUser, context, 
            useRootContext: false, depth: -1, 
            refreshSessionCacheState: true);
      }

      storage.Save();
    }

    internal IUser FindOrCreateSamlIUser(IContext context, string upn, ClaimsIdentity claimsIdentity, AuthProviderData authProvider, out bool createdNewUser)
    {
      createdNewUser = false;
      // The admin flag from the provider config picks which user and group types are looked up and
      // created.
      var isAdminAccess = authProvider.ConfigItem.GetAttributeValue<bool>("ATX_IS_ADMIN_ACCESS");
      if (!TryFindSamlIUser(context?.Storage, upn, isAdminAccess, out IUser iuser))
      {
        // If the lookup could not run, no user is created and the login fails.
        return null;
      }

      AuthConfig.GetIdentityProvider(authProvider, out SamlClaimsIdentityMapping mappings);

      IEnumerable<Claim> groupClaims = GetClaims(claimsIdentity, mappings?.GroupClaimType);

      Role? overwriteAppRole = null;
      // Listed automation users get Administrator regardless of claims or fallback role.
      if (_automationAdminUsers.Contains(upn))
      {
        overwriteAppRole = Role.Administrator;
      }

      // the user does not exist yet: if the accessing user has the same name,
      // permission copy from base context, otherwise look for an existing
      // permission copy based on his name
      if (iuser == null)
      {
        // A base-context copy is tried first; a plain user with Administrator (when overridden) or
        // Viewer is created only when no copy is possible.
        iuser = CreateSamlIUserFromBaseContextIfPossible(context, upn, isAdminAccess, ref overwriteAppRole);
        if (iuser == null)
        {
          if (overwriteAppRole == Role.Administrator)
          {
            iuser = CreateSamlIUserAsAdministrator(context?.Storage, upn, isAdminAccess);
          }
          else
          {
            iuser = CreateSamlIUserAsViewer(context?.Storage, upn, isAdminAccess);
          }
        }

        createdNewUser = true;

        // The new user is saved before memberships are updated so that UpdateMembershipAndAppRoles
        // works on a stored user.
        iuser.Storage.Save();
      }

      UpdateMembershipAndAppRoles(iuser, groupClaims, overwriteAppRole, authProvider, context, createdNewUser, isAdminAccess);

      //Update Attributes
      UpdateAttributes(upn, claimsIdentity, iuser, authProvider);

      return iuser;
    }

    /// <summary>
    /// For each group claim, looks up a permission set and a SAML group of the mode's type by the
    /// claim value; matched groups get the user added and can raise highestAppRole.
    /// </summary>
    private IEnumerable<string> AddUserToClaimedSamlGroupsAndPermissionSetsReassessingAppRoles
      (
        IUser samlIUser,
        IEnumerable<Claim> groupClaims,
        IStorage storage,
        bool isAdminAccess,
        ref Role highestAppRole,
        out bool gotNoMatchingClaims
      )
    {
      List<IItem> newPermissionSets = new();
      List<IUserGroup> newUserGroups = new();
      gotNoMatchingClaims = true;
      foreach (Claim c in groupClaims)
      {
        string claimValue = c.Value;
        TryFindPermissionSet(storage, claimValue, out IItem item);
        if (item is { })
        {
          newPermissionSets.Add(item);
        }

        TryFindSamlIUserGroup(storage, claimValue, isAdminAccess, out IUserGroup group);
        if (group is { })
        {
          group.AddUser(samlIUser);
          newUserGroups.Add(group);
          Role groupRole = GetHighestAppRole(group, out bool deactivated);
          highestAppRole = (Role)Math.Max((int)highestAppRole, (int)groupRole);
          // Only a matching group clears this flag; a claim that matches just a permission set
          // still leaves the fallback path open.
          gotNoMatchingClaims = false;
          // A claim value in the automation list forces Administrator, but only when it also names
          // an existing group.
          if (_automationAdminUsers.Contains(claimValue))
          {
            highestAppRole = Role.Administrator;
          }
        }
      }
      // A claim repeated with different case may add the same set twice to the list, which
      // AddPermissionSets' case-insensitive set absorbs.
      AddPermissionSets(samlIUser, newPermissionSets);

      return
        newUserGroups.Select(ug => ug.OriginKey).Union(
          newPermissionSets.Select(ps => ps.OriginKey));
    }

    /// <summary>
    /// Works only with a valid base context; returns null when no suitable user there can be
    /// copied, and the caller then creates a new user.
    /// </summary>
    private IUser CreateSamlIUserFromBaseContextIfPossible
      (
        IContext context, 
        string upn, 
        bool isAdminAccess,
        ref Role? overwriteAppRole
      )
    {
      IContext bc = context?.BaseContext;
      IUser iuser = null;
      if (bc != null && bc.IsValid)
      {
        // The creator comes from the storage context's metadata, or from the storage collection
        // context's metadata when the context is of that kind.
        var createdBy =
          (context as IStorageContext)?.StorageMetaData.CreatedBy
          ?? (context as IStorageCollectionContext)?.StorageCollectionMetaData.CreatedBy;

        // When the context was created by the user now logging in, that user is copied from the
        // base context and gets Administrator as an override.
        if (createdBy != null && createdBy.Name == upn)
        {
          iuser = CopySamlIUser(createdBy, bc, context?.Storage, isAdminAccess);
          if (iuser != null)
          {
            overwriteAppRole = Role.Administrator;
          }
        }

        // if this is a context of an existing user (but the user does not exist yet)
        // try to copy another copy of himself
        if (iuser == null)
        {
          // Otherwise the same login key is looked up in the base storage; a failed lookup ends
          // the attempt, and a user of the wrong type is rejected by CopySamlIUser.
          if (!TryFindSamlIUser(bc.Storage, upn, isAdminAccess, out IUser other))
          {
            return null;
          }

          if (other != null)
          {
            iuser = CopySamlIUser(other, bc, context?.Storage, isAdminAccess);
          }
        }
      }

      return iuser;
    }

    /// <summary>
    /// Logs a message together with information about the claims identity.
    /// </summary>
    private void LogClaimsIdentity(IContext context, TraceEventType type, ClaimsIdentity identity, string message, params object[] args)
    {
      if (identity == null)
      {
        // Without an identity the message and arguments are logged as given.
        context.EventLog.LogEvent(this, type, 0, @message, args);
      }
      else
      {
        // With an identity the message is formatted first and logged with a JSON record of the
        // identity's name, claim types, authentication state and every claim's type and value.
        context.EventLog.LogEvent(
          this,
          type,
          0,
          @"{OriginalMessage}. More information about claims identity: {Json}",
          string.Format(message, args),
          JsonConvert.SerializeObject(
              new
              {
                identity.Name,
                identity.NameClaimType,
                identity.Label,
                identity.RoleClaimType,
                identity.IsAuthenticated,
                identity.AuthenticationType,
                Claims = identity.Claims.Select(c => new { Key = c.Type, Value = c.Value })
              })
            .Replace("{", "{{")
            .Replace("}", "}}"));
      }
    }
  }
}
