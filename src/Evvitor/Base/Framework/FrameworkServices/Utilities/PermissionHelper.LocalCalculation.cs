/*
 * Computes user permissions and permission redirects for the Evvitor permission model. Shape
 * changes are queued on PermissionCalculationQueue, or handled directly when the queue rejects the
 * scope, and callers can poll queued items until they finish. Bulk routines withdraw permissions
 * or special user permissions inside one storage transaction. The private routines build a
 * UserPermissions dictionary from per-user defaults or inherited values, then add grants from user
 * groups or control items. Most calculation routines take an optional users filter that narrows
 * the work to those users; without one, all users are considered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.ContextService;
using JetBrains.Annotations;
using Facet = Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class PermissionHelper
    {
        /// <summary>
        /// Updates permission redirects after a shape moved from oldDiagram. The new diagram is
        /// used when there is one, otherwise oldDiagram; the work is queued when possible.
        /// </summary>
        public static void UpdatePermissionRedirectsOfShape([NotNull] this IShape shape, [CanBeNull] IDiagram oldDiagram, [NotNull] IContext context)
        {
            // A missing context is an error, while a null shape is silently ignored.
            if (context == null)
                throw new ParameterException(nameof(context), nameof(UpdatePermissionRedirectsOfShape));

            if (shape == null)
                return;

            // If neither shape.Diagram nor oldDiagram is set, the null-conditional yields null,
            // and null != false is true. So shapes with no diagram at all return here, as do
            // shapes on association or release cycle diagrams.
            if ((shape.Diagram ?? oldDiagram)?.IsAssociationDiagram() != false ||
                (shape.Diagram ?? oldDiagram)?.IsReleaseCycleDiagram() != false)
                return;

            try
            {
                PermissionCalculationQueue.EnqueueTask(new TaskUpdatePermissionRedirectsOfShape(shape, oldDiagram, context), true);
            }
            catch (PermissionCalculationInvalidScopeException)
            {
                RunUpdatePermissionRedirectsOfShape(shape, oldDiagram, context, null);
                // The recalculation task covers the shape and, when given, the old diagram, so
                // redirects on both sides of the move are rebuilt.
                var taskEntities = new List<ProxyBase>(ProxyBase.Get(context, shape).YieldThis());

                if (oldDiagram != null)
                    taskEntities.Add(ProxyBase.Get(context, oldDiagram));

                PermissionCalculationQueue.EnqueueTask(
                    new TaskRecalculatePermissionRedirects(taskEntities, context, context.Rules.DetermineFacet(shape.Diagram ?? oldDiagram)), false, -1);
            }
        }

        /// <summary>
        /// Overload for a shape whose item changed. It follows the same queue-or-run-directly
        /// pattern, but only the current diagram is checked, so a shape without a diagram is
        /// skipped.
        /// </summary>
        public static void UpdatePermissionRedirectsOfShape([NotNull] this IShape shape, [CanBeNull] IItem oldItem, [NotNull] IContext context)
        {
            if (context == null)
                throw new ParameterException(nameof(context), nameof(UpdatePermissionRedirectsOfShape));

            if (shape == null)
                return;

            // Without a diagram the comparison is null != false, which is true, so the method
            // returns.
            if (shape.Diagram?.IsAssociationDiagram() != false || shape.Diagram?.IsReleaseCycleDiagram() != false)
                return;

            try
            {
                PermissionCalculationQueue.EnqueueTask(new TaskUpdatePermissionRedirectsOfShape(shape, oldItem, context), true);
            }
            catch (PermissionCalculationInvalidScopeException)
            {
                RunUpdatePermissionRedirectsOfShape(shape, oldItem, context);
                // The recalculation task covers the shape and, when given, the previously linked
                // item.
                var taskEntities = new List<ProxyBase>(ProxyBase.Get(context, shape).YieldThis());

                if (oldItem != null)
                    taskEntities.Add(ProxyBase.Get(context, oldItem));

                PermissionCalculationQueue.EnqueueTask(
                    new TaskRecalculatePermissionRedirects(taskEntities, context, context.Rules.DetermineFacet(shape.Diagram)), false, -1);
            }
        }

        /// <summary>
        /// Polls the queue item every 100 ms until it completes, is canceled or fails, and then
        /// returns true. It returns false when the time budget runs out; a null item counts as
        /// finished.
        /// </summary>
        [ContractAnnotation("qItem:null => true")]
        public static Boolean WaitFinishing([CanBeNull] this PermissionCalculationQueueItemBase qItem, Int32 waitMaxSeconds = -1)
        {
            if (qItem == null)
                return true;

            // The budget is counted in milliseconds. For waitMaxSeconds = 3, i starts at 3000 and
            // falls by 100, giving 30 polls of about 3 s in total. Zero or a negative value uses
            // Int32.MaxValue ms, roughly 24.8 days, which is effectively unbounded.
            for (var i = waitMaxSeconds > 0 ? waitMaxSeconds * 1000 : Int32.MaxValue; i > 0; i -= 100)
            {
                if (qItem.IsCompleted || qItem.IsCanceled || qItem.IsFailed) return true;

                // The queue is re-checked on every poll, so a waiting caller keeps the queue
                // processing instead of sleeping on a queue that is idle.
                qItem.EnsureQueueRunning();
                Thread.Sleep(100);
            }

            return false;
        }

        /// <summary>
        /// Delegates to PermissionCalculationQueue.WaitForQueue with the same seconds semantics as
        /// the caller passes.
        /// </summary>
        public static Boolean WaitForCalculationQueue(this IContext context, Int32 waitMaxSeconds = -1)
        {
            return PermissionCalculationQueue.WaitForQueue(context, waitMaxSeconds);
        }

        /// <summary>
        /// Withdraws permissions or adds redirects for each proxy. A single
        /// PermissionCalculationContext in OnlyRedirects mode collects the extra slave-to-master
        /// redirects found across all proxies, and these are written in one transaction at the end.
        /// </summary>
        public static void WithdrawAllPermissionsOrAddRedirects([NotNull] [ItemNotNull] this IEnumerable<ProxyBase> proxies, PermissionWithdrawToRecalculationScope withdrawScope)
        {
            if (proxies.IsEmpty())
                return;

            var permissionSets = new Dictionary<String, HashSet<String>>();
            // The calculation token comes from the first proxy and is shared by all the others.
            var permissionsContext = new PermissionCalculationContext(PermissionCalculationMode.OnlyRedirects, false, TryCreatePermissionCalculationContextToken(proxies.First()));
            // This query is lazy and is evaluated once, by the Union below.
            var entitiesToWithdraw = proxies.Where(p => CanHaveOwnPermission(p, null));

            // Withdrawing permissions will be performed using parallel queries. PostgreSQL has no optimal parallelization, thus wrap current transaction by a dummy (maintain active DB connection)
            using (var ts = new TransactionScope(proxies.First().PrimaryEntity.Storage))
            {
                // Union puts the proxies that can have their own permission first, followed by the
                // remaining proxies. Duplicates are removed, so each proxy is processed exactly
                // once.
                foreach (var proxy in entitiesToWithdraw.Union(proxies))
                {
                    WithdrawAllPermissionsOrAddRedirects(proxy, withdrawScope, permissionsContext, permissionSets);
                }

                // Existing redirects for every collected slave key are removed before the new ones
                // are added, so each slave ends up with only the collected redirect. All proxies
                // are written through the first proxy's storage.
                proxies.First().PrimaryEntity.Storage
                    .RemovePermissionRedirects(permissionsContext.AdditionalSlaveToMasterRedirects.GetSlaveKeys());

                proxies.First().PrimaryEntity.Storage
                    .AddPermissionRedirects(permissionsContext.AdditionalSlaveToMasterRedirects);

                // If anything above throws, the scope is disposed without Commit.
                ts.Commit();
            }
        }

        /// <summary>
        /// Withdraws special permissions from the users among the proxies and returns proxies for
        /// the entities the storage reports back. Proxies whose primary entity is not an IUser are
        /// ignored.
        /// </summary>
        [NotNull]
        public static IEnumerable<ProxyBase> WithdrawAllSpecialPermissionsForUser([NotNull] [ItemNotNull] this IEnumerable<ProxyBase> userProxies)
        {
            if (userProxies.IsEmpty())
                return Enumerable.Empty<ProxyBase>();

            // All users are handled through the first proxy's storage and context.
            var ts = userProxies.First().PrimaryEntity.Storage;
            var context = userProxies.First().Context;

            IList<IEntity> result;
            using (var scope = new TransactionScope(ts))
            {
                // Lock to prevent multiple processes from setting the permission string simultaneously
                UserPermissionHashing.SetPermissionStringToLock(userProxies.Select(p => p.PrimaryEntity).OfType<IUser>());
                // ToList materialises the storage result before the transaction commits.
                result = ts.WithdrawAllSpecialPermissionsForUsers(userProxies.Select(p => p.PrimaryEntity).OfType<IUser>()).ToList();
                scope.Commit();
            }

            // Entities for which ProxyBase.Get returns null are dropped from the result.
            return result.Select(e => ProxyBase.Get(context, e)).ExcludeNullValues();
        }

        /// <summary>
        /// For each control item, adds the item's permission-set permissions to every user the item
        /// names, whether directly or through its user groups. The keys of every user touched are
        /// returned in userKeysMentioned.
        /// </summary>
        private static void AddPermissionsFromControlItems([NotNull] UserPermissions<IPrimaryKey> entityPermissionDict,
            [NotNull] [ItemNotNull] IEnumerable<IItem> controlItems,
            [NotNull] out HashSet<IPrimaryKey> userKeysMentioned,
            [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            if (entityPermissionDict == null)
                throw new ArgumentNullException(nameof(entityPermissionDict));

            userKeysMentioned = new HashSet<IPrimaryKey>();
            foreach (var controlItem in controlItems)
            {
                var permissions = controlItem.GetPermissionsFromAssignedPermissionSets();

                // Users are keyed by primary key, so a user who is both a direct member and a
                // group member is aggregated only once per item.
                var allUsers = new Dictionary<IPrimaryKey, IUser>();

                var storage = controlItem.Storage;
                // Origin keys that do not resolve to a stored group are dropped by
                // ExcludeNullValues.
                IEnumerable<IUserGroup> userGroups = controlItem
                    .GetOriginKeys(USERGROUPS_ATTRIBUTE_TYPE)
                    .Select(storage.LoadByOriginKey<IUserGroup>)
                    .ExcludeNullValues();

                foreach (var u in userGroups.CheckNull().SelectMany(ug => ug.GetUsers()))
                    allUsers[u.PrimaryKey] = u;

                IEnumerable<IUser> groupUsers = controlItem
                    .GetOriginKeys(USERS_ATTRIBUTE_TYPE)
                    .Select(storage.LoadByOriginKey<IUser>)
                    .ExcludeNullValues();

                foreach (var u in groupUsers.CheckNull())
                    allUsers[u.PrimaryKey] = u;

                // When a users filter is given, only users contained in it receive the item's
                // permissions.
                foreach (var user in allUsers.Values.Where(u => users.IsEmpty() || users.Contains(u)))
                {
                    userKeysMentioned.Add(user.PrimaryKey);
                    entityPermissionDict.AggregatePermissions(user.PrimaryKey, permissions);
                }
            }
        }

        /// <summary>
        /// Adds each group's permission-set permissions to all of its users and returns the keys of
        /// those users. With a users filter, only the filtered users are affected.
        /// </summary>
        private static void AddPermissionsFromGroups([NotNull] UserPermissions<IPrimaryKey> entityPermissionDict,
            [NotNull] [ItemNotNull] IEnumerable<IUserGroup> userGroups,
            [NotNull] out HashSet<IPrimaryKey> userKeysInGroups,
            [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            if (entityPermissionDict == null)
                throw new ArgumentNullException(nameof(entityPermissionDict));

            // userKeysInGroups is reset here, so it reflects only this call and later feeds
            // DenyForAllOtherUser.
            userKeysInGroups = new HashSet<IPrimaryKey>();
            foreach (var userGroup in userGroups.CheckNull())
            {
                var permissions = userGroup.GetPermissionsFromAssignedPermissionSets();

                var usrs = userGroup.GetUsers();
                if (users.IsNotEmpty())
                    usrs = usrs.Where(u => users.ContainsUser(u));

                foreach (var user in usrs)
                {
                    userKeysInGroups.Add(user.PrimaryKey);
                    entityPermissionDict.AggregatePermissions(user.PrimaryKey, permissions);
                }
            }
        }

        /// <summary>
        /// Starts from permissionsToInherit, or from per-user defaults when it is null, and adds
        /// the group permissions. In exclude-others mode, every user not reached through a group is
        /// then denied. The same dictionary instance is mutated and returned.
        /// </summary>
        [NotNull]
        private static UserPermissions<IPrimaryKey> CalculatePermissionsLocally([NotNull] ContextToken permissionCalculationToken,
            [CanBeNull] UserPermissions<IPrimaryKey> permissionsToInherit,
            [NotNull] IEntity permissionEditableEntity,
            [CanBeNull] [ItemNotNull] IEnumerable<IUserGroup> userGroups,
            [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            if (permissionsToInherit == null)
                permissionsToInherit = GetPermissionsFromUserPermissionSets(permissionCalculationToken, users);

            AddPermissionsFromGroups(permissionsToInherit, userGroups, out var groupUserKeysMentioned, users);

            // The mode is compared as an invariant-culture string. Users mentioned by the groups
            // are excluded from the deny step.
            if (PERMISSION_MODE_EXCLUDE_OTHERS.Equals(StorageUtility.GetAttributeValue(permissionEditableEntity, PERMISSION_MODE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture)))
                DenyForAllOtherUser(permissionCalculationToken, permissionsToInherit, groupUserKeysMentioned, users);

            return permissionsToInherit;
        }

        /// <summary>
        /// Adds the control-item permissions to the given dictionary. If the entity defines a
        /// permission set for other users, that set is applied to every user no control item
        /// covered.
        /// </summary>
        [NotNull]
        private static UserPermissions<IPrimaryKey> CalculatePermissionsLocallyFromControls([NotNull] ContextToken permissionCalculationToken,
            [NotNull] IEntity permissionEditableEntity,
            [NotNull] UserPermissions<IPrimaryKey> permissions,
            [NotNull] [ItemNotNull] IEnumerable<IItem> controls,
            [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            if (permissions == null)
                throw new ArgumentNullException(nameof(permissions));

            AddPermissionsFromControlItems(permissions, controls, out var controlledUserKeys);

            if (HasPermissionForOtherUserSetToSpecificPermissionSet(permissionEditableEntity, permissionCalculationToken, out var otherUsersControlPermissionSet))
            {
                var permissionMode = permissionEditableEntity.GetAttributeValue<String>(PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);
                // The flag passed to SetForAllOtherUser is false only when the inherit mode is
                // inherit-none.
                SetForAllOtherUser(permissionCalculationToken, permissions, controlledUserKeys, otherUsersControlPermissionSet, permissionMode != PERMISSION_INHERIT_MODE_INHERIT_NONE, users);
            }

            return permissions;
        }

        /// <summary>
        /// Collects, depth first, the ids of the proxy and of every proxy subordinated to it
        /// regarding permissions. The collection also serves as the visited set, which stops
        /// repeated or cyclic visits.
        /// </summary>
        [ContractAnnotation("proxy:null => void")]
        private static void CollectWithPermissionChildren(this ProxyBase proxy, [NotNull] HashSet<String> collection, [CanBeNull] ContextToken permissionCalculationToken = null)
        {
            if (proxy == null || collection == null)
                return;

            if (collection.Contains(proxy.Id))
                return;

            // The id is added before the token check, so a proxy without a token is still
            // collected, but its children are not.
            collection.Add(proxy.Id);

            // The token is created lazily from the first proxy and then passed down the recursion.
            if (permissionCalculationToken == null)
                permissionCalculationToken = TryCreatePermissionCalculationContextToken(proxy);

            if (permissionCalculationToken == null)
                return;

            // Recursively collect subordinated proxies
            foreach (var (tok, col) in GetSubordinatedRegardingPermissions(permissionCalculationToken, proxy))
            {
                foreach (var p in col)
                {
                    // A child group can bring its own token; otherwise the parent's token is
                    // reused.
                    p.CollectWithPermissionChildren(collection, tok ?? permissionCalculationToken);
                }
            }
        }

        /// <summary>
        /// Denies all users outside excludeUser by calling SetForAllOtherUser with no permission
        /// set and the flag false.
        /// </summary>
        private static void DenyForAllOtherUser([NotNull] ContextToken permissionCalculationToken, [NotNull] UserPermissions<IPrimaryKey> entityPermissionDict, [NotNull] HashSet<IPrimaryKey> excludeUser, [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            SetForAllOtherUser(permissionCalculationToken, entityPermissionDict, excludeUser, null, false, users);
        }

        /// <summary>
        /// Replaces a diagram view with its facet type's hierarchical view, or with the default
        /// view when there is none. Null and non-diagram views are returned unchanged.
        /// </summary>
        [CanBeNull]
        private static FacetView FallbackIfDiagramView(FacetView v)
        {
            return v == null || v.Type != FacetViewType.Diagram ? v : v.FacetType.HierarchicalView ?? v.FacetType.DefaultView;
        }

        /// <summary>
        /// For each task assigned to one of finishedUser, logs the elapsed time, clears the
        /// in-progress attribute and runs the release auto transitions.
        /// </summary>
        private static void FinishRecalculationInfoTasks(
            IEnumerable<(ProxyBase task, TaskEventLog taskLog)> taskProxiesAndLogs,
            DateTime start,
            IEnumerable<IUser> finishedUser)
        {
            // A single timestamp is taken before the loop, so every task logs the same duration,
            // measured from start.
            var totalTimeNow = DateTime.Now;
            foreach (var (proxy, taskLog) in taskProxiesAndLogs.CheckNull())
            {
                var behaviours = proxy.Context.Behaviours;
                var assignedToOriginKey = proxy.PrimaryEntity.GetOriginKey(behaviours.TaskBehaviour.AttributeAssignedTo);
                // A task matches when its assigned-to origin key equals a finished user's origin
                // key.
                if (finishedUser.Any(u => u.OriginKey == assignedToOriginKey))
                {
                    taskLog.LogInformation(0, @"Calculation finished (Duration: {Duration})", (totalTimeNow - start).ToString(@"G"));
                    proxy.SetAttributeValue(@"application/x-attribute.plugin-operation-in-progress", CultureInfo.InvariantCulture, null);
                    behaviours.ReleaseBehaviour.ExecuteAutoTransitions(proxy.PrimaryEntity);
                }
            }
        }

        /// <summary>
        /// Prefers the context of the entity's application-layer storage. Otherwise it falls back
        /// to the current context from the registered IContextService; the result is null when
        /// neither is available.
        /// </summary>
        [CanBeNull]
        private static IContext GetContext([CanBeNull] this IEntity entity)
        {
            return (entity?.Storage as ApplicationLayerStorage)?.Context ?? ServiceLocator.Current.GetService<IContextService>()?.Current;
        }

        /// <summary>
        /// Returns a proxy for the configuration item of the token's facet. It returns null for the
        /// facet type named Facets (compared without case) and for facets that have no
        /// configuration item.
        /// </summary>
        [CanBeNull]
        private static ProxyBase GetFacetConfigProxy(this ContextToken permissionCalculationToken)
        {
            var facetName = permissionCalculationToken.Facet.Type.Name;
            if ("Facets".Equals(facetName, StringComparison.OrdinalIgnoreCase)) // all facets and all facetpermissions have same parents 
                return null;

            if (!permissionCalculationToken.Context.Rules.FacetConfigItems.TryGetValue(facetName, out var item))
                return null;

            return ProxyBase.Get(permissionCalculationToken.Context, item);
        }

        /// <summary>
        /// Returns the default permissions maintained on the facet's configuration item. The result
        /// is null when the facet has no such item or the item has no own permission settings.
        /// </summary>
        [CanBeNull]
        private static UserPermissions<IPrimaryKey> GetFacetPermissions([NotNull] this ContextToken permissionCalculationToken, [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            if (permissionCalculationToken == null)
                throw new ArgumentNullException(nameof(permissionCalculationToken));

            // A facet without a configuration item has no maintained defaults, as in
            // GetFacetConfigProxy which returns null.
            if (!permissionCalculationToken.Context.Rules.FacetConfigItems.TryGetValue(permissionCalculationToken.Facet.Type.Name, out var facetConfigItem))
                return null;

            if (HasOwnPermissionSettingsMaintained(facetConfigItem, permissionCalculationToken, out var controls, out var userGroups))
            {
                // With the extension feature, defaults come from the item's controls on top of
                // per-user defaults; otherwise they come from its user groups.
                if (permissionCalculationToken.Context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature"))
                    return CalculatePermissionsLocallyFromControls(permissionCalculationToken, facetConfigItem, GetPermissionsFromUserPermissionSets(permissionCalculationToken, users), controls, users);
                else
                    return CalculatePermissionsLocally(permissionCalculationToken, null, facetConfigItem, userGroups, users);
            }

            return null;
        }

        /// <summary>
        /// Permissions are based on the entity's element container when the release behaviour
        /// reports one, otherwise on the entity itself.
        /// </summary>
        [CanBeNull]
        private static IEntity GetPermissionBaseEntity([CanBeNull] this ProxyBase proxy)
        {
            if (proxy == null)
                return null;

            var behaviors = proxy.Context.Behaviours.ReleaseBehaviour;
            return behaviors.GetElementContainer(proxy.PrimaryEntity) ?? proxy.PrimaryEntity;
        }

        [CanBeNull]
        private static IPrimaryKey GetPermissionBasePrimaryKey([CanBeNull] this ProxyBase proxy)
        {
            return proxy.GetPermissionBaseEntity()
                ?.PrimaryKey;
        }

        /// <summary>
        /// Finds the proxy this proxy's permissions derive from: its superordinate when it inherits
        /// from the parent, otherwise the facet configuration proxy when the facet permissions
        /// feature is active.
        /// </summary>
        [CanBeNull]
        private static ProxyBase GetPermissionParent([CanBeNull] this ProxyBase proxy, [NotNull] ContextToken permissionCalculationToken)
        {
            if (proxy == null)
                return null;

            if (permissionCalculationToken == null)
                throw new ArgumentNullException(nameof(permissionCalculationToken));

            // Inheritance is read from the permission-editable entity when one exists, falling
            // back to the proxy's own entity.
            var permissionTargetEntity = GetPermissionEditableEntity(proxy.PrimaryEntity, permissionCalculationToken) ?? proxy.PrimaryEntity;

            // With the extension feature, inheritance is a mode string that must equal
            // inherit-parent; without it, it is a Boolean attribute.
            var inheritsFromParent =
                proxy.Context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature")
                    ? PERMISSION_INHERIT_MODE_INHERIT_PARENT.Equals(StorageUtility.GetAttributeValue(permissionTargetEntity, PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture))
                    : StorageUtility.GetAttributeValue<Boolean>(permissionTargetEntity, PERMISSION_INHERIT_ATTRIBUTE_TYPE);

            if (inheritsFromParent)
                return GetSuperordinatedRegardingPermissions(permissionCalculationToken, proxy);

            var facetProxy = proxy.Context.ActivatedFeatures.Contains("FacetPermissionsFeature")
                ? permissionCalculationToken.GetFacetConfigProxy()
                : null;

            // The facet configuration item is never returned as its own parent; that case yields
            // null.
            return facetProxy?.OriginKey == proxy.OriginKey ? null : facetProxy;
        }

        /// <summary>
        /// Merges the permissions of every non-null permission set assigned to the entity. A null
        /// entity, or one with no assigned sets, yields default(PermissionsHolder).
        /// </summary>
        private static PermissionsHolder GetPermissionsFromAssignedPermissionSets([CanBeNull] this IEntity entity)
        {
            if (entity == null)
                return default;

            var assignedPermissionSets = GetAssignedPermissionSets(entity);
            return assignedPermissionSets
                .ExcludeNullValues()
                .Select(GetPermissionsListFromPermissionSet)
                .Aggregate(default(PermissionsHolder), (accu, elem) =>
                {
                    accu.Aggregate(elem);
                    return accu;
                });
        }

        /// <summary>
        /// Builds a fresh dictionary holding each user's default permissions. When no users filter
        /// is given, all users are loaded from the context's storage.
        /// </summary>
        [NotNull]
        private static UserPermissions<IPrimaryKey> GetPermissionsFromUserPermissionSets([NotNull] ContextToken permissionCalculationToken, [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            if (permissionCalculationToken == null)
                throw new ArgumentNullException(nameof(permissionCalculationToken));

            var permissionDict = UserPermissions<IPrimaryKey>.Create(false);
            foreach (var user in users.IsEmpty() ? permissionCalculationToken.Context.Storage.GetAllUsers() : users)
                permissionDict.SetPermissions(user.PrimaryKey, GetDefaultPermissions(user));

            return permissionDict;
        }

        /// <summary>
        /// Chooses the base permissions an entity inherits from, based on its inherit mode. The
        /// result is returned read-only.
        /// </summary>
        [NotNull]
        private static UserPermissions<IPrimaryKey> GetPermissionsToInheritFrom([NotNull] this PermissionCalculationContext calculationContext, [NotNull] IEntity permissionEditableEntity, [CanBeNull] IPrimaryKey redirectTarget, [CanBeNull] [ItemNotNull] IEnumerable<IUser> users = null)
        {
            UserPermissions<IPrimaryKey> permissionsToInheritFrom = null;

            var inheritMode = permissionEditableEntity.GetAttributeValue<String>(PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);
            // Inherit-parent without a redirect target falls back to the facet defaults, so
            // redirectTarget is never null in the parent case below.
            if (inheritMode == PERMISSION_INHERIT_MODE_INHERIT_PARENT && redirectTarget == null)
                inheritMode = PERMISSION_INHERIT_MODE_INHERIT_DEFAULT;

            switch (inheritMode)
            {
                case PERMISSION_INHERIT_MODE_INHERIT_NONE:
                    permissionsToInheritFrom = UserPermissions<IPrimaryKey>.Create(false);
                    break;
                
                case PERMISSION_INHERIT_MODE_INHERIT_DEFAULT:
                    // This can be null when the facet has no maintained defaults; the fallback at
                    // the end then supplies per-user defaults.
                    permissionsToInheritFrom = calculationContext.PermissionCalculationToken.GetFacetPermissions(users);
                    break;
                
                case PERMISSION_INHERIT_MODE_INHERIT_PARENT:
                    // Permissions already computed in this run are taken from PermissionDict.
                    // Otherwise they are loaded from the target's storage, or the context's
                    // storage when the target has none, limited to the filtered users.
                    var storage = (calculationContext.PermissionDict.ContainsKey(redirectTarget) ? null : redirectTarget?.Storage) ?? calculationContext.PermissionCalculationToken.Context.Storage;
                    permissionsToInheritFrom = !calculationContext.PermissionDict.ContainsKey(redirectTarget)
                        ? storage.GetPermissions(redirectTarget, users?.Select(u => u.PrimaryKey))
                        : calculationContext.PermissionDict[redirectTarget].Permissions;
                    break;
            }

            // An unrecognised mode, or a null result from the branches above, falls back to
            // per-user default permissions.
            return (permissionsToInheritFrom ?? GetPermissionsFromUserPermissionSets(calculationContext.PermissionCalculationToken, users)).AsReadOnly();
        }
    }
}
