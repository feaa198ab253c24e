using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  /// <summary>
  /// Contains various methods for handling permissions.
  /// </summary>
  public static partial class PermissionHelper
  {
    /// <summary>
    /// Gets the prpoxy that the given proxy regarding permissions belongs to. This depends on the hierarchy, the object is part of,
    /// or the Facet the proxy is configured with (if the proxy represents a Facet).
    /// If the proxy can have its own permissions or is not part of a hierarchy and is not only a Facet, this method will return null.
    /// </summary>
    /// <param name="permissionCalculationToken">The context token, that the proxy is part of.</param>
    /// <param name="proxy">The proxy to handle.</param>
    /// <returns>Null or a proxy with the permissions to take into account for the given proxy.</returns>
    internal static ProxyBase GetSuperordinatedRegardingPermissions(this ContextToken permissionCalculationToken, ProxyBase proxy)
    {
      if (permissionCalculationToken == null) throw new ParameterException("permissionCalculationToken", "GetSuperordinatedRegardingPermissions");
      ProxyBase permissionsUnited = null;

      // if the context's root facet is a data source with hierarchy and belongs to the current root facets tree get the parent
      if (permissionCalculationToken.FacetView?.DataSource.IsHierarchical ?? false) {
        permissionsUnited = permissionCalculationToken.FacetView.DataSource.GetParentProxy(permissionCalculationToken, proxy);
      }
      // If the proxy can have its own permissions, it cant inherit
      permissionsUnited = permissionsUnited != null && CanHaveOwnPermission(permissionsUnited, permissionCalculationToken) ? permissionsUnited : null;

      // If the FacetPermissionsFeature is active, the facet config proxy is used
      if (
        permissionCalculationToken.Context.ActivatedFeatures.Contains("FacetPermissionsFeature") &&
        permissionsUnited == null
      ) {
        permissionsUnited = GetFacetConfigProxy(permissionCalculationToken);
        if (permissionsUnited?.OriginKey == proxy.OriginKey) {
          return null;
        }
      }
      return permissionsUnited;
    }

    /// <summary>
    /// Calculates the permissions for the given proxies, their facet children navigations and recursively all applicable children.
    /// </summary>
    /// <param name="proxies">The proxies (e.g. a facet-entity) the recalculation should start from.</param>
    /// <param name="calculationContext">The permission calculation context initialized with the current mode (PermissionCalculationMode).</param>
    /// <param name="depth">The depth of permissions calculation.</param>
    /// <param name="users">An optional list of users who's permissions should be refreshed by the DB.</param>
    /// <returns>An enumerable of all proxies that were updated.</returns>
    internal static IEnumerable<ProxyBase> RecalculateAllPermissions_Internal(this IEnumerable<ProxyBase> proxies, PermissionCalculationContext calculationContext, int depth, IEnumerable<IUser> users = null)
    {
      proxies = proxies?.ExcludeNullValues();
      if (proxies.IsEmpty()) return Enumerable.Empty<ProxyBase>();
      if (calculationContext == null) throw new ArgumentNullException("calculationContext");

      // The first proxy's context and storage serve the whole batch, so every proxy is expected to
      // share them.
      var context = proxies.First().Context;
      var storage = proxies.First().Storage;

      // Build a queue that moves user proxies first and then groups. Everything else follows.
      Queue<ProxyBase> pendingProxies = null;
      // Users, groups and permission sets are handled first because their recalculation changes
      // what the remaining objects inherit; those three lists are removed from the queue so they
      // are not processed twice.
      var users_proxies = proxies.Where(p => p.PrimaryEntity is IUser).ToList();
      var groups_proxies = proxies.Where(p => p.PrimaryEntity is IUserGroup).ToList();
      var permissionSets_proxies = proxies.Where(p => ((p.PrimaryEntity as IItem)?.Type == PERMISSIONSET_ITEM_TYPE)).ToList();
      pendingProxies = new Queue<ProxyBase>(proxies.Except(users_proxies).Except(groups_proxies).Except(permissionSets_proxies));
      proxies = null;

      // The queue items returned by the user and permission-set recalculations are discarded here.
      IEnumerable<PermissionCalculationQueueItemBase> qItems; // not needed in this context since we are in a worker anyways
      RecalculatePermissionsForUser_Internal(users_proxies, false, null, out qItems);
      users_proxies.Clear();
      // Recalculate groups
      RecalculatePermissionsForGroups_Internal(groups_proxies);
      groups_proxies.Clear();
      RecalculatePermissionsForPermissionSets_Internal(permissionSets_proxies, out qItems);
      permissionSets_proxies.Clear();

      // Maps each pending proxy's permission base key to the proxy, keeping only the first proxy
      // per key, so RecalculateWithParentInList can tell which objects are already part of this
      // run.
      var protectedProxies = pendingProxies
        .Select(p => new { Key = GetPermissionBasePrimaryKey(p), Proxy = p })
        .DistinctBy(t => t.Key)
        .ToDictionary(t => t.Key, t => t.Proxy);

      while (pendingProxies.Count > 0) {
        var proxy = pendingProxies.Dequeue();
        // Each proxy gets its own cloned context carrying a token for that proxy, while
        // PermissionDict is still read from the shared calculationContext when writing to storage
        // below.
        var newContext = calculationContext.CloneWithNewToken(TryCreatePermissionCalculationContextToken(proxy));
        try {
          if (CanHaveOwnPermission(proxy, newContext.PermissionCalculationToken)) {
            RecalculateWithParentInList(proxy, newContext, protectedProxies, depth, null, users);
          } else if (newContext.Mode != PermissionCalculationMode.NoRedirects) {
            RecalculatePermissionRedirects(proxy, newContext);
          }
        } catch (Exception e) {
          LoggingUtility.LogException(e, 0, "An Exception was thrown in PermissionHelper.RecalculateAllPermissions_Internal at proxy with OriginKey " + proxy.OriginKey + ". The permissions of this proxy and all its children may be incorrect!");
          var pk = GetPermissionBasePrimaryKey(proxy);
          var entry = new PermissionRecalculationDictEntry(proxy.PrimaryEntity, e);
          newContext.PermissionDict[pk] = entry;
        }
      }

      // We need to commit the permissions changes
      using (var transaction = new TransactionScope(storage)) {
        LogVerbose("Adding permission data to transaction ... " + (transaction.IsCreatedTransaction ? string.Empty : IN_OUTER_TRANSACTION_HINT), nameof(RecalculateAllPermissions_Internal));

        if (calculationContext.Mode != PermissionCalculationMode.OnlyRedirects) {
          // Keys whose permissions are cleared: entries without errors that have no permissions of
          // their own or that redirect elsewhere.
          var knownKeys = calculationContext.PermissionDict.Where(kvp => kvp.Value.Exception == null &&
                                                            (kvp.Value.Permissions == null || kvp.Value.RedirectTarget != null))
                                                           .Select(kvp => kvp.Key);
          var permissionDictWithoutErrors = EntityUserPermissions<IPrimaryKey>.Create(false);
          // Only error-free entries with their own permissions and no redirect target are written
          // as real permission rows.
          foreach (var entryKvp in calculationContext.PermissionDict.Where(kvp => kvp.Value.Exception == null &&
                                                                       kvp.Value.Permissions != null &&
                                                                       kvp.Value.RedirectTarget == null)) {
            permissionDictWithoutErrors.GetOrAdd(entryKvp.Key, _ => entryKvp.Value.Permissions);
          }

          // In NoRedirects mode existing rows are not cleared, so SetPermissions only adds or
          // overwrites, limited to the given users when users is not null.
          if (calculationContext.Mode != PermissionCalculationMode.NoRedirects) {
            storage.ClearPermissions(knownKeys);
          }

          storage.SetPermissions(permissionDictWithoutErrors.AsReadOnly(), users?.Select(u => u.PrimaryKey));
        }
        // Every error-free entry gets a redirect row; an entry without a target redirects to
        // itself, so for example key A with no target becomes A -> A and key B with target C
        // becomes B -> C.
        if (calculationContext.Mode != PermissionCalculationMode.NoRedirects) {
          List<IPrimaryKey> knownSlaveKeys = new List<IPrimaryKey>();
          var redirectsDict = RedirectSlaveToMasters<IPrimaryKey>.Create(false);
          foreach (var kvp in calculationContext.PermissionDict.Where(kvp => kvp.Value.Exception == null)) {
            var slaveKey = kvp.Key;
            var redirectTo = kvp.Value.RedirectTarget;
            knownSlaveKeys.Add(slaveKey);
            if (redirectTo == null) {
              redirectsDict.AddRedirect(kvp.Key, kvp.Key);
            } else {
              redirectsDict.AddRedirect(slaveKey, redirectTo);
            }
          }

          // A slave key is added once per additional master, so knownSlaveKeys may hold
          // duplicates.
          foreach (var additionalSlaveKey in calculationContext.AdditionalSlaveToMasterRedirects.GetSlaveKeys()) {
            foreach (var additionalMasterKey in calculationContext.AdditionalSlaveToMasterRedirects.GetMasterKeys(
                       additionalSlaveKey)) {
              knownSlaveKeys.Add(additionalSlaveKey);
              redirectsDict.AddRedirect(additionalSlaveKey, additionalMasterKey);
            }
          }

          // Old redirects of every known slave are removed before the new ones are added, so a
          // slave that lost a master keeps no stale redirect.
          storage.RemovePermissionRedirects(knownSlaveKeys);
          storage.AddPermissionRedirects(redirectsDict);
        }

        // When an outer transaction already exists, Commit only adds the work to it and the
        // logging says so.
        if (transaction.IsCreatedTransaction) {
          LogVerbose("Committing transaction...", nameof(RecalculateAllPermissions_Internal));
        }
        transaction.Commit();

        if (transaction.IsCreatedTransaction) {
          LogVerbose("Transaction committed", nameof(RecalculateAllPermissions_Internal));
        } else {
          LogVerbose("Permission data added to transaction " + IN_OUTER_TRANSACTION_HINT, nameof(RecalculateAllPermissions_Internal));
        }
      }

      // Keys whose entity can no longer be loaded produce no proxy and are dropped.
      var finalProxies = calculationContext.PermissionDict.Keys
                            .Select(pk => ProxyBase.Get(context, pk.Load() as IEntity))
                            .ExcludeNullValues();

      // Clearing the failure timestamp after the commit marks these objects as successfully
      // recalculated; entries recorded with an exception keep their timestamp.
      foreach (var p in calculationContext.PermissionDict.Where(kvp => kvp.Value.Exception == null)
                            .Select(kvp => ProxyBase.Get(context, kvp.Key.Load() as IEntity))
                            .ExcludeNullValues()) {
        p.SetAttributeValue("application/x-attribute.last-failed-permission-calculation-timestamp", CultureInfo.InvariantCulture, null);
      }
      return finalProxies;
    }

    /// <summary>
    /// Recalculates only redirects (and performs no normal recalculation). It only uses the given proxies as a starting point.
    /// This can be used to quickly update redirects where there is already a permission calculation active and the redirects are not yet up to date.
    /// </summary>
    internal static void RecalculatePermissionRedirects_Internal(this IEnumerable<ProxyBase> proxies)
    {
      // OnlyRedirects mode with a shared context, so each proxy's additional redirects accumulate
      // in one collection.
      PermissionCalculationContext context = new PermissionCalculationContext(PermissionCalculationMode.OnlyRedirects, false);
      foreach (var proxy in proxies.CheckNull().ExcludeNullValues()) {
        var ctxWithToken = context.CloneWithNewToken(TryCreatePermissionCalculationContextToken(proxy));
        RecalculatePermissionRedirects(proxy, ctxWithToken);
      }

      // All additional redirects are stored through the storage of the first slave key; when there
      // are none, nothing is written.
      context.AdditionalSlaveToMasterRedirects.GetSlaveKeys().FirstOrDefault()?.Storage.AddPermissionRedirects(context.AdditionalSlaveToMasterRedirects);
    }

    /// <summary>
    /// Recalculates the permissions for the given user groups.
    /// </summary>
    /// <param name="groupProxies">The group proxies to recalculate the permissions for.</param>
    /// <param name="excludeProxiesIds">Proxies to exclude from the permission calculation. Only used in rare cases.</param>
    /// <returns>An enumerable of all updated proxies.</returns>
    internal static IEnumerable<ProxyBase> RecalculatePermissionsForGroups_Internal(this IEnumerable<ProxyBase> groupProxies, HashSet<string> excludeProxiesIds = null) {
      if (groupProxies == null) throw new ParameterException("groupProxies", "RecalculatePermissionsForGroups_Internal");
      if (groupProxies.IsEmpty()) return Enumerable.Empty<ProxyBase>();
      var context = groupProxies.First().Context;
      var primaryEntities = new List<IUserGroup>();
      var referencedProxies = new Dictionary<string, ProxyBase>();
      foreach (var group in groupProxies.Select(p => p.PrimaryEntity as IUserGroup).ExcludeNullValues()) {
        primaryEntities.Add(group);
        foreach (var entity in GetPermissableEntitiesReferencedByPermissionUserGroup(group, context)) {
          var proxy = ProxyBase.Get(context, entity);
          // The dictionary de-duplicates proxies by Id across all groups.
          if (referencedProxies?.ContainsKey(proxy.Id) == false) {
            if (excludeProxiesIds?.Contains(proxy.Id) != true) {
              referencedProxies.Add(proxy.Id, proxy);
            }
          }
        }
      }
      // Users are de-duplicated by primary key so each user's permission string is locked and
      // reset only once.
      var users = primaryEntities.SelectMany(ug => ug.GetUsers()).DistinctBy(u => u.PrimaryKey).ToList();
      // The users' permission strings are locked for the duration of the recalculation and reset
      // afterwards, also when an exception occurs in between.
      UserPermissionHashing.SetPermissionStringToLock(users);
      try {
        // NoRedirects mode with depth 0 is used, and the recalculation is limited to the users of
        // these groups.
        var newContext = new PermissionCalculationContext(PermissionCalculationMode.NoRedirects, false);
        IEnumerable<ProxyBase> affectedProxies = RecalculateAllPermissions_Internal(referencedProxies.Values, newContext, 0, users);
        foreach (var ug in primaryEntities) {
          StorageUtility.SetAttributeValue(ug, "application/x-attribute.last-failed-permission-calculation-timestamp", CultureInfo.InvariantCulture, null);
        }
        return affectedProxies;
      } finally {
        UserPermissionHashing.ResetPermissionString(users, context);
      }
    }

    /// <summary>
    /// Recalculates all permissions for the given permission sets.
    /// </summary>
    /// <param name="proxies">The proxies of the permission sets.</param>
    /// <param name="queuedItems">Out parameter. the queued PermissionCalculationQueueItemBase instances that were fetched from the database</param>
    internal static void RecalculatePermissionsForPermissionSets_Internal(this IEnumerable<ProxyBase> proxies, out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
    {
      // The out parameter is set first so it holds an empty sequence on every early return.
      queuedItems = Enumerable.Empty<PermissionCalculationQueueItem>();
      proxies = proxies?.ExcludeNullValues();
      if (proxies.IsEmpty()) return;
      var context = proxies.First().Context;
      var users = new List<ProxyBase>();
      var groups = new List<ProxyBase>();
      var regarding = new List<ProxyBase>();
      // Proxies that are not permission sets are ignored.
      foreach (var proxy in proxies.Where(p => p.PrimaryEntity.Type == PERMISSIONSET_ITEM_TYPE)) {
        regarding.Add(proxy);
        users.AddRange(FindUsersWithAssignedPermissionSet(proxy.Storage, proxy.OriginKey).Select(e => ProxyBase.Get(context, e)));
        groups.AddRange(FindUserGroupsWithAssignedPermissionSet(proxy.Storage, proxy.OriginKey).Select(e => ProxyBase.Get(context, e)));
      }
      // Proxies already recalculated through users are excluded from the group recalculation to
      // avoid doing them twice.
      var affectedProxies = RecalculatePermissionsForUser_Internal(users, false, null, out queuedItems);
      RecalculatePermissionsForGroups_Internal(groups, affectedProxies.Select(p => p.Id).ToHashSet());
      foreach (var proxy in regarding) {
        proxy.SetAttributeValue("application/x-attribute.last-failed-permission-calculation-timestamp", CultureInfo.InvariantCulture, null);
      }
    }
  }
}
