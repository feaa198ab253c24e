using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Exceptions;
using System.Globalization;

#pragma warning disable CS1591

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class PermissionHelper
    {
        /// <summary>
        /// Recalculates the permissions for user.
        /// </summary>
        /// <param name="userProxies">The list of proxies containing the users</param>
        /// <param name="copyPermissionsFromComparableUser">If true try to find a user with the same permission string and copy permissions from this user instead of recalculating permissions</param>
        /// <param name="taskProxies">if set this list of proxies to tasks that should be updated to inform about permission calculation finished status.</param>
        /// <returns>A List of permission destination entities from which the new permission values should be propagated</returns>
        internal static IEnumerable<ProxyBase> RecalculatePermissionsForUser_Internal(this IEnumerable<ProxyBase> userProxies, bool copyPermissionsFromComparableUser, IEnumerable<ProxyBase> taskProxies, out IEnumerable<PermissionCalculationQueueItemBase> queuedItems)
        {
            queuedItems = Enumerable.Empty<PermissionCalculationQueueItem>();
            if (userProxies == null)
                throw new ParameterException(nameof(userProxies), nameof(RecalculatePermissionsForUser_Internal));
            // An empty input returns before any transaction is opened, and queuedItems stays
            // empty.
            if (userProxies.IsEmpty()) return Enumerable.Empty<ProxyBase>();
            var primaryEntity = userProxies.First().PrimaryEntity;
            var context = userProxies.First().Context;
            // Proxies that are not users are dropped, and duplicates are reduced by primary key.
            var users = userProxies.Select(p => p.PrimaryEntity as IUser).ExcludeNullValues().DistinctBy(u => u.PrimaryKey).ToDictionary(u => u.PrimaryKey);
            LogVerbose("Start for users: '" + string.Join("','", users.Values.Select(x => x.OriginKey)) + "'");

            var owPermDestinations = default(IEnumerable<IEntity>);
            IEnumerable<ProxyBase> resultingProxies;

            using (var t = new TransactionScope(primaryEntity.Storage))
            {
                // so far we need the PS to determine the matching users, afterwards write the new PS
                UserPermissionHashing.SetPermissionStringToLock(users.Values);
                // Withdrawn destinations are kept because they decide the path taken below. If
                // there are none, recalculation is done per group; otherwise it is done per
                // restricted object. They are also passed to the copy so the copied rights cover
                // the same destinations.
                owPermDestinations = primaryEntity.Storage.WithdrawAllSpecialPermissionsForUsers(users.Values)?.ToList();
                LogVerbose("Setting permission string to lock for users" + (t.IsCreatedTransaction ? string.Empty : IN_OUTER_TRANSACTION_HINT) + ": '" + string.Join("','", users.Values.Select(x => x.OriginKey)) + "'");
                t.Commit();
            }

            if (users.IsEmpty()) return Enumerable.Empty<ProxyBase>();
            var taskProxiesAndLogs = LogCalculationStart(taskProxies, out var start);

            // if copyPermissionsFromComparableUser is true try to find a user with the same permission string over all users 
            if (copyPermissionsFromComparableUser)
            {
                LogVerbose("Trying to copy permissions from comparable users");
                // The loop runs over a copy because TryRemove below takes served users out of the
                // dictionary. Enumerating users.Values directly would fail once the first user is
                // removed.
                foreach (IUser user in users.Values.ToList()) //to copy the list because we could manipulate the source
                {
                    var matchingUser = user.GetUserWithMatchingPermissionString(context);
                    if (matchingUser != null)
                    {
                        LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "PERM.RecalculatePermissionsForUser_Internal - Start copying user permission from {MatchingUserName} ({MatchingUserKey}) to {TargetUserName} ({TargetUserKey}).", new object[] { matchingUser.Name, matchingUser.OriginKey, user.Name, user.OriginKey });
                        primaryEntity.Storage.CopyPermissionsFromUserToUser(matchingUser, user, owPermDestinations);
                        LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "PERM.RecalculatePermissionsForUser_Internal - Finished copying user permission from {MatchingUserName} ({MatchingUserKey}) to {TargetUserName} ({TargetUserKey}).", new object[] { matchingUser.Name, matchingUser.OriginKey, user.Name, user.OriginKey });
                        // Removing the user keeps it out of the later group or restrictable
                        // recalculation, and out of the final update. Each user is either copied
                        // or recalculated, never both.
                        users.TryRemove(user.PrimaryKey);
                        user.HandleUserChanges(context);
                        //update failed-recalculation-timestamp
                        user.SetAttributeValue("application/x-attribute.last-failed-permission-calculation-timestamp", CultureInfo.InvariantCulture, (object?)null);
                        FinishRecalculationInfoTasks(taskProxiesAndLogs, start, user.YieldThis());
                    }
                }
            }

            if (users.IsEmpty()) return Enumerable.Empty<ProxyBase>();

            if (copyPermissionsFromComparableUser)
                LogVerbose("Could not copy permissions for following users: '" + string.Join("','", users.Values.Select(x => x.OriginKey)) + "'");

            ////Recalculate permissions. This will start for each usergroup and usergroup member that has a permission entry and
            ////will then recursivley recalculate permissions of all comparable user groups (similar name) and their members.
            resultingProxies = null;

            // if we do not have any special permissions in our system just recalculate user groups
            if (owPermDestinations.IsEmpty())
            {
                LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "No entities with special permissions found, start recalculation based on groups");
                // Each user group is recalculated once, even when it is shared by several users.
                var usergroups = users.Values.SelectMany(u => u.GetUserGroups()).ExcludeNullValues().DistinctBy(e => e.PrimaryKey).Select(g => Evvitor.Base.Framework.BusinessObjects.ProxyBase.Get(context, g)).ToList();
                resultingProxies = usergroups.RecalculatePermissionsForGroups_Internal();
                FinishRecalculationInfoTasks(taskProxiesAndLogs, start, users.Values);
            }
            else //otherwise recalculate for restricted objects (OW_PERMISSION_TYPE that are associated to the restricted object) for specified users
            {
                resultingProxies = owPermDestinations.Select(e => Evvitor.Base.Framework.BusinessObjects.ProxyBase.Get(context, e)).ExcludeNullValues();
                LogVerbose(string.Format("Recalculation of permissions for {0} entities and {1} users", resultingProxies.Count(), users.Count));
                //wait for all restricted objects to have their permission set recalculated, afterwards
                //update the users and mark the permission calculation as finished
                var qItems = new List<PermissionCalculationQueueItemBase>();

                // Destinations are grouped by the type name of their calculation facet, so one
                // queue item is started per facet. Proxies without a facet get a null key and are
                // skipped below.
                foreach (var permisisonDestinationsByType in resultingProxies.ToLookup(p => p == null ? null : GetFacetForCalculation(p)?.Type.Name))
                {
                    var facet = permisisonDestinationsByType.Key == null ? null : context.Facets[permisisonDestinationsByType.Key];
                    if (facet != null)
                        qItems.Add(RecalculatePermissionsForRestrictable(permisisonDestinationsByType, facet, false, -1, PermissionHelper.PermissionCalculationMode.NoRedirects, true, users.Values));
                }
                queuedItems = qItems;
                LogVerbose($"Started restrictable permission recalculation items: {qItems.Count}");
                // The work runs on a background thread, so this method returns before the users
                // are finalised. Callers that must wait use queuedItems. The thread waits for
                // every queued item before it clears the failure timestamp and writes the users,
                // so users are never marked finished while a restrictable is still being
                // calculated.
                ThreadManager.RunInNewThread(() =>
                {
                    foreach (PermissionCalculationQueueItemBase item in qItems)
                        item.WaitFinishing();
                    LogVerbose($"Recalculation of {qItems.Count} tasks completed");
                    using (var t = new TransactionScope(primaryEntity.Storage))
                    {
                        // users is the same dictionary captured by the closure. Users already
                        // served by the copy step were removed from it, so only recalculated users
                        // are updated here.
                        foreach (IUser user in users.Values)
                        {
                            //update failed-recalculation-timestamp
                            user.SetAttributeValue("application/x-attribute.last-failed-permission-calculation-timestamp", CultureInfo.InvariantCulture, (object?)null);
                            user.HandleUserChanges(context);
                        }
                        FinishRecalculationInfoTasks(taskProxiesAndLogs, start, users.Values);
                        LogVerbose("Writing permission string for users" + (t.IsCreatedTransaction ? string.Empty : IN_OUTER_TRANSACTION_HINT) + ": '" + string.Join("','", users.Values.Select(x => x.OriginKey)) + "'");
                        t.Commit();
                        if (t.IsCreatedTransaction)
                            LogVerbose("Committed: Writing permission string for users");
                    }
                }, setApartmentStateManually: false, isBackground: true, threadName: nameof(RecalculatePermissionsForUser_Internal));
            }
            // In the restrictable path these are the destinations being recalculated, not yet
            // finished.
            return resultingProxies;
        }

        internal static void RunUpdatePermissionRedirectsOfShape(this IShape shape, IDiagram? oldDiagram, IContext context, ContextToken? permissionCalculationToken = null)
        {
            // Uses the current diagram, or the old one when the shape no longer has one. If
            // neither exists, the token stays null.
            if (permissionCalculationToken == null)
                permissionCalculationToken = (shape.Diagram ?? oldDiagram)?.TryCreatePermissionCalculationContextToken(context);
            // If the item can hold its own permissions, the shape's redirects are not derived from
            // the diagram, so nothing is changed.
            if (shape.Item is {} shapeItem && shapeItem.CanHaveOwnPermissions(context, out _, permissionCalculationToken))
                return;
            using (var t = new TransactionScope(shape.Storage))
            {
                var newRedirects = RedirectSlaveToMasters<IPrimaryKey>.Create(false);
                if (shape.Item != null && oldDiagram != null && oldDiagram.CanHaveOwnPermissions(context, out _, permissionCalculationToken))
                {
                    // The item's current masters still include those inherited from the old
                    // diagram. Removing the old diagram's masters keeps only the masters that did
                    // not come from it. Example: item masters {A, B, C} and old diagram masters
                    // {B} leave {A, C}.
                    var existingShapeItemRedirectsWithNewDiagram = shape.Storage.GetPermissionRedirectMasters(shape.Item.PrimaryKey).ToHashSet();

                    // remove the old diagram master redirects
                    foreach (var master in shape.Storage.GetPermissionRedirectMasters(oldDiagram.PrimaryKey))
                        existingShapeItemRedirectsWithNewDiagram.Remove(master);

                    // finally add the new master redirects to the item
                    shape.Storage.RemovePermissionRedirects(shape.Item.PrimaryKey.YieldThis());
                    newRedirects.AddRedirects(shape.Item.PrimaryKey, existingShapeItemRedirectsWithNewDiagram);
                }

                // The shape's redirects are always cleared first, so a shape whose diagram cannot
                // have permissions ends up with no redirect.
                shape.Storage.RemovePermissionRedirects(shape.PrimaryKey.YieldThis());
                if (shape.Diagram?.CanHaveOwnPermissions(context, out _, permissionCalculationToken) == true)
                {
                    var diagramMasters = shape.Storage.GetPermissionRedirectMasters(shape.Diagram.PrimaryKey);
                    // The shape and its item both inherit the masters of the new diagram. They are
                    // added to newRedirects, so they are written together with the item's kept
                    // masters in one AddPermissionRedirects call.
                    newRedirects.AddRedirects(shape.PrimaryKey, diagramMasters);
                    if (shape.Item != null)
                        newRedirects.AddRedirects(shape.Item.PrimaryKey, diagramMasters);
                }
                shape.Storage.AddPermissionRedirects(newRedirects);
                t.Commit();
            }
        }

        internal static void RunUpdatePermissionRedirectsOfShape(this IShape shape, IItem? oldItem, IContext context)
        {
            using (var t = new TransactionScope(shape.Storage))
            {
                //Firstly remove existing master redirects
                var token = oldItem?.TryCreatePermissionCalculationContextToken(context);
                // The old item's redirects are removed only if it cannot hold its own permissions,
                // or if no token could be built for it. An item with its own permissions keeps its
                // masters.
                if (oldItem != null)
                    if (token == null || !oldItem.CanHaveOwnPermissions(context, out _, token))
                        shape.Storage.RemovePermissionRedirects(oldItem.PrimaryKey.YieldThis());
                //If the new item can have permissions of its own we copy its master redirects
                shape.Storage.RemovePermissionRedirects(shape.PrimaryKey.YieldThis());
                token = shape.Item?.TryCreatePermissionCalculationContextToken(context);
                if (token != null && shape.Item is {} shapeItem && shapeItem.CanHaveOwnPermissions(context, out _, token))
                {
                    // The shape mirrors the masters of an item that has its own permissions.
                    foreach (var master in shape.Storage.GetPermissionRedirectMasters(shape.Item.PrimaryKey))
                        shape.Storage.AddPermissionRedirect(shape.PrimaryKey, master);
                }
                //else redirect new permissions: defaults based on diagram
                else
                    shape.RunUpdatePermissionRedirectsOfShape(null, context, token);
                t.Commit();
            }
        }

        /// <summary>
        /// Used to create a context token for permission recalculation with elevated privileges.
        /// </summary>
        internal static ContextToken? TryCreatePermissionCalculationContextToken(this ProxyBase proxy)
        {
            if (proxy == null)
                throw new ArgumentNullException(nameof(proxy));
            return TryCreatePermissionCalculationContextToken(proxy.PrimaryEntity, proxy.Context);
        }

        /// <summary>
        /// Used to create a context token for permission recalculation with elevated privileges.
        /// </summary>
        internal static ContextToken? TryCreatePermissionCalculationContextToken(this IEntity entity, IContext context, Facet? fallbackFacet = null)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            // Facet resolution order is the facet determined for the entity, then fallbackFacet,
            // then the first configured facet. With no facets configured, facet is null and
            // facet.Type below throws.
            var facet = context.Rules.DetermineFacet(entity) ?? fallbackFacet ?? context.Rules.Facets.Values.FirstOrDefault();
            // With facet permissions enabled, a facet configuration entity is calculated in the
            // facet it configures, looked up by its AT_ID. An unknown or missing id keeps the
            // facet chosen above.
            if (context.ActivatedFeatures.Contains("FacetPermissionsFeature"))
                if (entity?.Type == "OTX_CONFIGURATION_FACET")
                {
                    var facetKey = entity.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture) ?? string.Empty;
                    if (context.Facets.TryGetValue(facetKey, out var newFacet))
                        facet = newFacet;
                }

            var facetView = context.RuleSet.GetElementType(entity)?.DefaultAtomicFacetView;
            if (facetView == null)
                facetView = facet.Type.HierarchicalView ?? facet.Type.DefaultView;
            // Diagram views are replaced by their fallback view so the token never calculates
            // through a diagram view.
            facetView = FallbackIfDiagramView(facetView);

            // The token is privileged and runs as the system user, so the calculation sees every
            // object regardless of the caller's own rights.
            return ContextToken.CreatePrivilegedContextToken(context, context.Storage.GetSystemUser(), facet, facetView);
        }

        internal static IEnumerable<ProxyBase> CalculationBaseProxies(ContextToken t, ProxyBase p)
        {
            // Keeps child proxies whose default atomic view matches the token's view, and whose
            // facet type matches the token's facet type. Names are compared case-insensitively and
            // diagram views are normalised first. A proxy without an element type passes both
            // checks.
            return t.FacetView.DataSource.GetProxies(t, p)
                                         .Where(c => (FallbackIfDiagramView(c.ElementType?.DefaultAtomicFacetView)?.Key.Equals(FallbackIfDiagramView(t.FacetView).Key, StringComparison.OrdinalIgnoreCase) ?? true) &&
                                                     (c.ElementType?.FacetType.Name.Equals(t.Facet.Type.Name, StringComparison.OrdinalIgnoreCase) ?? true));
        }

        /// <summary>
        /// A Dictionary with some convient functions to add/remove entries or get them with a function
        /// </summary>
        internal class CalculationDictionary<TKey, TValue> : Dictionary<TKey, TValue> where TKey : notnull
        {
            public CalculationDictionary()
            {
            }

            /// <summary>
            /// Uses Add, so duplicate keys in collection throw.
            /// </summary>
            public CalculationDictionary(IEnumerable<KeyValuePair<TKey, TValue>> collection)
            {
                foreach (var pair in collection)
                {
                    Add(pair.Key, pair.Value);
                }
            }

            /// <summary>
            /// Adds a new <see cref="TValue"/> to the dictionary if the key does not exist.
            /// Updates the existing <see cref="TValue"/> otherwise.
            /// </summary>
            /// <param name="key">Key</param>
            /// <param name="addValueFactory">Creates the <see cref="TValue"/> if the key did not exist</param>
            /// <param name="updateValueFactory">Creates the new <see cref="TValue"/> for the specified key</param>
            public TValue AddOrUpdate(TKey key, Func<TKey, TValue> addValueFactory, Func<TKey, TValue, TValue> updateValueFactory)
            {
                addValueFactory = addValueFactory ?? throw new ArgumentNullException(nameof(addValueFactory));
                updateValueFactory = updateValueFactory ?? throw new ArgumentNullException(nameof(updateValueFactory));
                // Both overloads return the value now stored. The update factory receives the key
                // and the current value.
                if (!base.ContainsKey(key))
                    base.Add(key, addValueFactory(key));
                else
                    base[key] = updateValueFactory(key, base[key]);
                return base[key];
            }

            /// <summary>
            /// Adds a new <see cref="TValue"/> to the dictionary if the key does not exist.
            /// Updates the existing <see cref="TValue"/> otherwise.
            /// </summary>
            /// <param name="key">Key</param>
            /// <param name="addValue">Creates the <see cref="TValue"/> if the key did not exist</param>
            /// <param name="updateValueFactory">Creates the new <see cref="TValue"/> for the specified key</param>
            public TValue AddOrUpdate(TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory)
            {
                updateValueFactory = updateValueFactory ?? throw new ArgumentNullException(nameof(updateValueFactory));
                if (!base.ContainsKey(key))
                    base.Add(key, addValue);
                else
                    base[key] = updateValueFactory(key, base[key]);
                return base[key];
            }
        }

        /// <summary>
        /// Provides richer context information for permission calculation and permission recalculation.
        /// </summary>
        internal class PermissionCalculationContext
        {
            private CalculationDictionary<IPrimaryKey, PermissionRecalculationDictEntry>? _permissionDict;

            internal RedirectSlaveToMasters<IPrimaryKey> AdditionalSlaveToMasterRedirects { get; private set; } = RedirectSlaveToMasters<IPrimaryKey>.Create(true);

            internal PermissionCalculationContext(PermissionCalculationMode mode, bool listOfProxiesContainsAllMaintainedChildren, ContextToken? token = null)
            {
                Mode = mode;
                PermissionCalculationToken = token;
                ListOfProxiesContainsAllMaintainedChildren = listOfProxiesContainsAllMaintainedChildren;
            }

            internal bool ListOfProxiesContainsAllMaintainedChildren { get; }
            internal PermissionCalculationMode Mode { get; }
            internal ContextToken? PermissionCalculationToken { get; }

            internal CalculationDictionary<IPrimaryKey, PermissionRecalculationDictEntry> PermissionDict
            {
                // The dictionary is created on first access, so a context that never stores
                // results allocates none.
                get => _permissionDict ??= new CalculationDictionary<IPrimaryKey, PermissionRecalculationDictEntry>();
                private set => _permissionDict = value;
            }

            /// <summary>
            /// The clone gets the new token but shares the same PermissionDict and redirect
            /// instances. Results written through either context are seen by both.
            /// </summary>
            internal PermissionCalculationContext CloneWithNewToken(ContextToken token)
            {
                var result = new PermissionCalculationContext(Mode, ListOfProxiesContainsAllMaintainedChildren, token);
                result.AdditionalSlaveToMasterRedirects = AdditionalSlaveToMasterRedirects;
                result.PermissionDict = PermissionDict;
                return result;
            }
        }

        /// <summary>
        /// A wrapper class for an entry in <see cref="PermissionCalculationContext.PermissionDict"/>.
        /// </summary>
        internal class PermissionRecalculationDictEntry
        {
            public PermissionRecalculationDictEntry(IEntity entity)
            {
                // EnsureOriginKey gives the entity an origin key if it has none, so
                // EntityOriginKey is always set.
                EntityOriginKey = entity.EnsureOriginKey().OriginKey;
                Permissions = null;
                RedirectTarget = null;
                ExceptionEntityOriginKey = null;
                Exception = null;
            }

            public PermissionRecalculationDictEntry(IEntity entity, UserPermissions<IPrimaryKey>? permissions, IPrimaryKey redirectTarget) : this(entity, redirectTarget)
            {
                // Entries must hold mutable permissions because they are changed during
                // calculation.
                if (permissions != null && permissions.IsReadOnly)
                    throw new ArgumentException("permissions must not be read-only");
                Permissions = permissions;
            }

            public PermissionRecalculationDictEntry(IEntity entity, UserPermissions<IPrimaryKey>? permissions) : this(entity)
            {
                if (permissions != null && permissions.IsReadOnly)
                    throw new ArgumentException("permissions must not be read-only");
                Permissions = permissions;
            }

            public PermissionRecalculationDictEntry(IEntity entity, IPrimaryKey? redirectTarget) : this(entity)
            {
                RedirectTarget = redirectTarget;
            }

            public PermissionRecalculationDictEntry(IEntity entity, Exception e) : this(entity)
            {
                ExceptionEntityOriginKey = entity.EnsureOriginKey().OriginKey;
                Exception = e;
            }

            public PermissionRecalculationDictEntry(IEntity entity, PermissionRecalculationDictEntry sourceEntry) : this(entity)
            {
                // The permissions are copied lazily into a mutable value, so editing this entry
                // does not change the source entry.
                Permissions = sourceEntry.Permissions?.CreateMutableValueCopyLazy();
                RedirectTarget = sourceEntry.RedirectTarget;
                // The copied entry records the source entry's origin key as the exception origin.
                // An error inherited through a redirect therefore still names the entity where it
                // happened.
                ExceptionEntityOriginKey = sourceEntry.EntityOriginKey;
                Exception = sourceEntry.Exception;
            }

            public string EntityOriginKey { get; }
            public Exception? Exception { get; }
            public string? ExceptionEntityOriginKey { get; }
            public UserPermissions<IPrimaryKey>? Permissions { get; set; }
            public IPrimaryKey? RedirectTarget { get; set; }
        }
    }
}
