/*
 * Propagates permission redirects across related entities while permissions are recalculated. A
 * slave entity (shape, version, item, file) is linked to the master whose permissions it follows,
 * and new links are collected in calculationContext.AdditionalSlaveToMasterRedirects. A master key
 * is resolved from PermissionDict first, then from the pending redirects, then from storage, and
 * falls back to the master itself. A dictionary keyed by method name records visited origin keys,
 * so the mutually recursive master and slave passes handle each entity once per method. Entry
 * points deal with the proxy's own permissions before running the master pass and then the slave
 * pass; the "parent in list" variants climb to the nearest listed ancestor first, so parents are
 * handled before children.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class PermissionHelper
    {
        /// <summary>
        /// Walks from a master entity to the entities whose redirects depend on it: element
        /// container content for items, linked files for every entity, and diagram content for
        /// diagrams. The visit is recorded before the mode check, so in NoRedirects mode the origin
        /// key is still marked as visited.
        /// </summary>
        private static void RecalculatePermissionRedirectsForMaster(this IEntity entity, IContext context, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys)
        {
            if (entity == null)
            {
                return;
            }

            // The visit set is keyed by this method's name, so an entity already seen here can
            // still be processed by the slave pass or by the other handlers.
            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, nameof(RecalculatePermissionRedirectsForMaster), entity.OriginKey))
            {
                return;
            }

            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects)
            {
                return;
            }

            {
                if (entity is IItem item)
                {
                    RecalculatePermissionRedirectsForElementContainerContent(item, context, calculationContext, visitedOriginKeys);
                }
            }

            // Linked files are processed for every entity type, unlike the item and diagram
            // branches, which depend on the runtime type.
            RecalculatePermissionRedirectsForLinkedFiles(entity, context, calculationContext, visitedOriginKeys);

            if (entity is IDiagram diagram)
            {
                RecalculatePermissionRedirectsForDiagramContent(diagram, context, calculationContext, visitedOriginKeys);
            }
        }

        /// <summary>
        /// Redirects a shape to the master of its diagram's permission entity and then continues
        /// with the item the shape shows. Null context or calculation context throws, a null shape
        /// is ignored, and NoRedirects mode returns before the dictionaries are validated.
        /// </summary>
        private static void RecalculatePermissionRedirectsForShapes(this IShape shape, IContext context, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys)
        {
            if (shape == null)
            {
                return;
            }

            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (calculationContext == null)
            {
                throw new ArgumentNullException(nameof(calculationContext));
            }

            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects)
            {
                return;
            }

            if (calculationContext.PermissionDict == null)
            {
                throw new ArgumentException(nameof(calculationContext.PermissionDict));
            }

            if (calculationContext.AdditionalSlaveToMasterRedirects == null)
            {
                throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));
            }

            // The visit is checked only after validation, so an invalid calculation context throws
            // even for a shape that was already visited.
            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, nameof(RecalculatePermissionRedirectsForShapes), shape.OriginKey))
            {
                return;
            }

            // Without a diagram no master can be found, so the shape gets no redirect and its item
            // is not visited.
            if (shape.Diagram == null)
            {
                LoggingUtility.LogWarning(context.EventLog, 0, "RecalculatePermissionRedirectsForShapes: Shape with OriginKey '{OriginKey}' has no diagram - cannot calculate correct permissions!", shape.OriginKey);
                return;
            }

            // When the diagram cannot hold its own permissions the method stops here: no redirect
            // is added for the shape and its item is not visited.
            if (!CanHaveOwnPermissions(shape.Diagram, context, out var diagramPermissionsEntity, calculationContext.PermissionCalculationToken))
            {
                return;
            }

            IEnumerable<IPrimaryKey> permissionRedirectMasters;
            // Example: if PermissionDict has an entry for diagram key D with RedirectTarget M, the
            // shape is redirected to M; if the entry has no target, it is redirected to D itself.
            // Without an entry the pending redirects for D are used, then the stored ones, then D.
            if (calculationContext.PermissionDict.TryGetValue(diagramPermissionsEntity.PrimaryKey, out var parentEntry))
            {
                permissionRedirectMasters = (parentEntry.RedirectTarget ?? diagramPermissionsEntity.PrimaryKey).YieldThis();
            }
                else
                {
                // ToList takes a snapshot, so the loop below, which adds to this same redirect
                // collection, does not enumerate it while it changes.
                var additionalSlaveToMasterMasters = calculationContext.AdditionalSlaveToMasterRedirects.GetMasterKeys(diagramPermissionsEntity.PrimaryKey).ToList();
                if (additionalSlaveToMasterMasters.IsEmpty())
                {
                    // Stored masters are read only when no pending redirect exists, so redirects
                    // added earlier in this calculation take precedence over persisted ones.
                    var storageSlaveToMasterMasters = shape.Storage.GetPermissionRedirectMasters(diagramPermissionsEntity.PrimaryKey);
                    permissionRedirectMasters = storageSlaveToMasterMasters;
                }
                else
                {
                    permissionRedirectMasters = additionalSlaveToMasterMasters;
                }

                // Falling back to the diagram's own key guarantees that the shape receives at
                // least one master.
                if (permissionRedirectMasters.IsEmpty())
                {
                    permissionRedirectMasters = diagramPermissionsEntity.PrimaryKey.YieldThis();
                }
            }

            // Storage may return several masters; the shape is redirected to each of them.
            foreach (var master in permissionRedirectMasters)
            {
                calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(shape.PrimaryKey, master);
            }

            // The redirect has already been added at this point, so a shape without an item keeps
            // its redirect and only the item walk is skipped.
            if (shape.Item == null)
            {
                LoggingUtility.LogWarning(context.EventLog, 0, "RecalculatePermissionRedirectsForShapes: Shape with OriginKey '{OriginKey}' has no item - cannot calculate all permissions!", shape.OriginKey);
                return;
            }

            RecalculatePermissionRedirectsForItemOverShapes(shape.Item, context, calculationContext, visitedOriginKeys);
        }

        /// <summary>
        /// Slave pass for a proxy. It starts from the defining shape, or from the primary entity
        /// when there is none, together with the hierarchical shape; null entries are removed
        /// before each start entity is processed.
        /// </summary>
        private static void RecalculatePermissionRedirectsForSlave(this ProxyBase proxy, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys)
        {
            if (proxy == null)
            {
                return;
            }

            IEntity referencingEntity = proxy.DefiningShape;
            var startEntities = (referencingEntity ?? proxy.PrimaryEntity).Yield(proxy.HierarchicalShape).ExcludeNullValues();
            foreach (var referenceEntity in startEntities)
            {
                RecalculatePermissionRedirectsForSlave(referenceEntity, calculationContext, visitedOriginKeys);
            }
        }

        /// <summary>
        /// Rebuilds the redirects of an entity that takes its permissions from elsewhere. Depending
        /// on its type it is routed to the version, linked file, item, shape and file handlers; an
        /// entity can match more than one.
        /// </summary>
        private static void RecalculatePermissionRedirectsForSlave(IEntity entity, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys)
        {
            if (entity == null)
            {
                return;
            }

            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, nameof(RecalculatePermissionRedirectsForSlave), entity.OriginKey))
            {
                return;
            }

            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects)
            {
                return;
            }

            // An entity that is its own permission holder is a master, not a slave, and is left
            // untouched. When permissionsEntity is null, the entity is compared with itself, so
            // the method also returns here.
            if (CanHaveOwnPermissions(entity, calculationContext.PermissionCalculationToken.Context, out var permissionsEntity,
                calculationContext.PermissionCalculationToken) 
                    && entity.PrimaryKey == (permissionsEntity ?? entity).PrimaryKey)
            {
                return;
            }

            // The persisted redirects of this entity are cleared before the handlers below collect
            // new ones in the pending redirect collection.
            entity.Storage.RemovePermissionRedirects(entity.PrimaryKey.YieldThis());

            // Every handler uses the context of the calculation token, because this overload
            // receives no separate context.
            RecalculatePermissionRedirectsForVersionContainerOrVersion(entity, calculationContext.PermissionCalculationToken.Context, calculationContext, visitedOriginKeys);
            RecalculatePermissionRedirectsForLinkedFiles(entity, calculationContext.PermissionCalculationToken.Context, calculationContext, visitedOriginKeys);

            {
                if (entity is IItem item)
                {
                    RecalculatePermissionRedirectsForItemOverShapes(item, calculationContext.PermissionCalculationToken.Context, calculationContext, visitedOriginKeys);
                }
            }

            {
                if (entity is IShape shape)
                {
                    RecalculatePermissionRedirectsForShapes(shape, calculationContext.PermissionCalculationToken.Context, calculationContext, visitedOriginKeys);
                }
            }

            if (entity is IFile file)
            {
                RecalculatePermissionRedirectsForFile(file, calculationContext.PermissionCalculationToken.Context, calculationContext, visitedOriginKeys);
            }
        }

        /// <summary>
        /// Redirects a version container or a version to the master of its element container. The
        /// validation and resolution order match the shape handler, but here the visit check comes
        /// before the mode check.
        /// </summary>
        private static void RecalculatePermissionRedirectsForVersionContainerOrVersion(this IEntity entity, IContext context, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys)
        {
            if (entity == null)
            {
                return;
            }

            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (calculationContext == null)
            {
                throw new ArgumentNullException(nameof(calculationContext));
            }

            if (calculationContext.PermissionDict == null)
            {
                throw new ArgumentException(nameof(calculationContext.PermissionDict));
            }

            if (calculationContext.AdditionalSlaveToMasterRedirects == null)
            {
                throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));
            }

            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, nameof(RecalculatePermissionRedirectsForVersionContainerOrVersion), entity.OriginKey))
            {
                return;
            }

            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects)
            {
                return;
            }

            var releaseBehavior = context.Behaviours.ReleaseBehaviour;
            // Entities that are neither version containers nor versions have nothing to inherit
            // from an element container.
            if (!releaseBehavior.IsVersionContainer(entity) && !releaseBehavior.IsVersionEntity(entity))
            {
                return;
            }

            var elementContainer = releaseBehavior.GetElementContainer(entity);
            // A missing element container, or one that cannot hold its own permissions, leaves the
            // entity without a new redirect.
            if (elementContainer == null || !CanHaveOwnPermissions(elementContainer, context, out var elementPermissionsEntity, calculationContext.PermissionCalculationToken))
            {
                return;
            }

            IEnumerable<IPrimaryKey> permissionRedirectMasters;
            // Same resolution as for shapes: a RedirectTarget in PermissionDict wins, otherwise
            // the container's own key; without an entry the pending redirects, then the stored
            // masters, then the container key are used.
            if (calculationContext.PermissionDict.TryGetValue(elementContainer.PrimaryKey, out var parentEntry))
            {
                permissionRedirectMasters = parentEntry.RedirectTarget != null ? parentEntry.RedirectTarget.YieldThis() : elementContainer.PrimaryKey.YieldThis();
            }
            else
            {
                // A snapshot again, because AddRedirect below writes to the same collection that
                // GetMasterKeys reads.
                var additionalSlaveToMasterMasters = calculationContext.AdditionalSlaveToMasterRedirects.GetMasterKeys(elementContainer.PrimaryKey).ToList();
                if (additionalSlaveToMasterMasters.IsEmpty())
                {
                    var storageSlaveToMasterMasters = elementContainer.Storage.GetPermissionRedirectMasters(elementContainer.PrimaryKey);
                    permissionRedirectMasters = storageSlaveToMasterMasters;
                }
                else
                {
                    permissionRedirectMasters = additionalSlaveToMasterMasters;
                }

                if (permissionRedirectMasters.IsEmpty())
                {
                    permissionRedirectMasters = elementContainer.PrimaryKey.YieldThis();
                }
            }

            foreach (var master in permissionRedirectMasters)
            {
                calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(entity.PrimaryKey, master);
            }
        }

        /// <summary>
        /// Recalculates a proxy only after the nearest ancestor found in possibleParentProxies has
        /// been recalculated. The parent is handled recursively with depth - 1, so a chain of
        /// listed ancestors is processed top-down.
        /// </summary>
        private static void RecalculateWithParentInList(this ProxyBase proxy, PermissionCalculationContext calculationContext, Dictionary<IPrimaryKey, ProxyBase> possibleParentProxies, int depth, HashSet<string> visitedOriginKeysOnRootPath = null, IEnumerable<IUser> users = null)
        {
            if (proxy == null)
            {
                return;
            }

            // A proxy whose permission base key is already in PermissionDict was computed earlier,
            // for example as the parent of another proxy, and is skipped.
            if (calculationContext.PermissionDict.ContainsKey(GetPermissionBasePrimaryKey(proxy)))
            {
                return;
            }

            if (possibleParentProxies == null)
            {
                throw new ArgumentNullException(nameof(possibleParentProxies));
            }

            // The path set is created once per top-level call and passed up the recursion, so it
            // holds every origin key on the current climb.
            if (visitedOriginKeysOnRootPath == null)
            {
                visitedOriginKeysOnRootPath = new HashSet<string>();
            }

            // When a cycle is detected the proxy is still recalculated, just without its parents,
            // so no proxy is left without permissions.
            if (visitedOriginKeysOnRootPath.Contains(proxy.OriginKey))
            {
                LoggingUtility.LogError(proxy.EventLog, 0, "Cyclic root path in PermissionHelper.RecalculateWithParentInList at proxy with {OriginKey}", proxy.OriginKey);
                RecalculatePermissionInternal(proxy, calculationContext, depth, users);
                return;
            }

            visitedOriginKeysOnRootPath.Add(proxy.OriginKey);

            var permissionParent = GetPermissionParent(proxy, calculationContext.PermissionCalculationToken);
            // Ancestors that are not in the list are skipped while the climb continues. Example:
            // for chain P → A → B where only B is listed, A is recorded on the path, B is found
            // and recalculated at depth - 1, and then P itself is recalculated.
            while (permissionParent != null)
            {
                var parentKey = GetPermissionBasePrimaryKey(permissionParent);
                if (possibleParentProxies.ContainsKey(parentKey))
                {
                    var parentProxy = possibleParentProxies[parentKey];
                    LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "PERM.RecalculateWithParentInList - Moving from {Name} depth={Depth} UP to its parent {ParentName}", proxy.Name, depth, parentProxy?.Name);
                    RecalculateWithParentInList(parentProxy, calculationContext, possibleParentProxies, depth - 1, visitedOriginKeysOnRootPath, users);
                    break;
                }

                // An ancestor already on the path ends the climb; P is still recalculated after
                // the loop.
                if (visitedOriginKeysOnRootPath.Contains(permissionParent.OriginKey))
                {
                    LoggingUtility.LogError(proxy.EventLog, 0, "Cyclic root path in PermissionHelper.RecalculateWithParentInList at proxy with OriginKey {OriginKey}", proxy.OriginKey);
                    break;
                }

                visitedOriginKeysOnRootPath.Add(permissionParent.OriginKey);

                permissionParent = GetPermissionParent(permissionParent, calculationContext.PermissionCalculationToken);
            }

            RecalculatePermissionInternal(proxy, calculationContext, depth, users);
        }

        /// <summary>
        /// Sets or narrows the permissions of every user except the excluded ones. With no
        /// permission set, the default PermissionsHolder is applied; a null or empty users sequence
        /// means all users in storage.
        /// </summary>
        private static void SetForAllOtherUser(ContextToken permissionCalculationToken, UserPermissions<IPrimaryKey> entityPermissionDict, HashSet<IPrimaryKey> excludeUser, IItem specificPermissionSet, bool limitExistingPermissions, IEnumerable<IUser> users = null)
        {
            if (permissionCalculationToken == null)
            {
                throw new ArgumentNullException(nameof(permissionCalculationToken));
            }

            if (entityPermissionDict == null)
            {
                throw new ArgumentNullException(nameof(entityPermissionDict));
            }

            var permissions = specificPermissionSet == null ? default(PermissionsHolder) : GetPermissionsListFromPermissionSet(specificPermissionSet);
            foreach (var otherUser in users.IsEmpty() ? permissionCalculationToken.Context.Storage.GetAllUsers() : users)
            {
                if (excludeUser?.Contains(otherUser.PrimaryKey) == true)
                {
                    continue;
                }

                // Limiting narrows the user's existing permissions, while setting replaces them.
                if (limitExistingPermissions)
                {
                    entityPermissionDict.LimitPermissions(otherUser.PrimaryKey, permissions);
                }
                else
                {
                    entityPermissionDict.SetPermissions(otherUser.PrimaryKey, permissions);
                }
            }
        }

        /// <summary>
        /// Points the "other user" origin key of the editable entity to the given permission set;
        /// the entity may be a version rather than the container it was called on.
        /// </summary>
        private static void SetPermissionForOtherUserTo(this IEntity entity, IItem permissionSet, ContextToken permissionCalculationToken)
        {
            var permissionsEntity = GetPermissionEditableEntity(entity, permissionCalculationToken);
            permissionsEntity.SetOriginKeys(PERMISSION_FOR_OTHER_USER_TYPE, CultureInfo.InvariantCulture, permissionSet.OriginKey);
        }

        private static void SetPermissionForOtherUserToNoPermissions(this IEntity entity, ContextToken permissionCalculationToken)
        {
            var permissionsEntity = GetPermissionEditableEntity(entity, permissionCalculationToken);
            // Uses the standard no-permissions set as the value for other users.
            permissionsEntity.SetOriginKeys(PERMISSION_FOR_OTHER_USER_TYPE, CultureInfo.InvariantCulture, PERMISSION_FOR_OTHER_USER_NO_PERMISSIONS_STD_PERMISSION_SET_ORIGIN_KEY);
        }

        private static void SetPermissionForOtherUserToUnchanged(this IEntity entity, ContextToken permissionCalculationToken)
        {
            var permissionsEntity = GetPermissionEditableEntity(entity, permissionCalculationToken);
            // Passing no origin keys leaves the "other user" setting empty, which stands for
            // "unchanged".
            permissionsEntity.SetOriginKeys(PERMISSION_FOR_OTHER_USER_TYPE, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets up redirects for new proxies parent-first, like RecalculateWithParentInList. The
        /// visit check uses the primary entity's origin key, while the cycle path uses the proxy's
        /// origin key.
        /// </summary>
        private static void SetPermissionRedirectsForNewProxyWithParentInList(this ProxyBase proxy, Dictionary<IPrimaryKey, ProxyBase> possibleParentProxies, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys, HashSet<string> visitedOriginKeysOnRootPath = null)
        {
            if (proxy == null)
            {
                return;
            }

            if (possibleParentProxies == null)
            {
                throw new ArgumentNullException(nameof(possibleParentProxies));
            }

            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, nameof(SetPermissionRedirectsForNewProxyWithParentInList), proxy.PrimaryEntity.OriginKey))
            {
                return;
            }

            if (visitedOriginKeysOnRootPath == null)
            {
                visitedOriginKeysOnRootPath = new HashSet<string>();
            }

            // A cycle does not stop processing: the proxy's redirects are still set, just without
            // its parents.
            if (visitedOriginKeysOnRootPath.Contains(proxy.OriginKey))
            {
                LoggingUtility.LogError(proxy.EventLog, 0, "Cyclic root path in PermissionHelper.RecalculateWithParentInList at proxy with OriginKey {OriginKey}", proxy.OriginKey);
                SetPermissionRedirectsForNewProxy_Internal(proxy, calculationContext, visitedOriginKeys);
                return;
            }

            visitedOriginKeysOnRootPath.Add(proxy.OriginKey);

            var permissionParent = GetPermissionParent(proxy, calculationContext.PermissionCalculationToken);
            while (permissionParent != null)
            {
                var parentKey = GetPermissionBasePrimaryKey(permissionParent);
                // The listed parent is handled first so that its redirects, read from storage by
                // the internal step below, exist before the child inherits them.
                if (possibleParentProxies.ContainsKey(parentKey))
                {
                    var parentProxy = possibleParentProxies[parentKey];

                    SetPermissionRedirectsForNewProxyWithParentInList(parentProxy, possibleParentProxies, calculationContext, visitedOriginKeys, visitedOriginKeysOnRootPath);
                    break;
                }

                if (visitedOriginKeysOnRootPath.Contains(permissionParent.OriginKey))
                {
                    LoggingUtility.LogError(proxy.EventLog, 0, "Cyclic root path in PermissionHelper.RecalculateWithParentInList at proxy with OriginKey {OriginKey}", proxy.OriginKey);
                    break;
                }

                visitedOriginKeysOnRootPath.Add(permissionParent.OriginKey);

                permissionParent = GetPermissionParent(permissionParent, calculationContext.PermissionCalculationToken);
            }

            SetPermissionRedirectsForNewProxy_Internal(proxy, calculationContext, visitedOriginKeys);
        }

        /// <summary>
        /// When the primary entity can hold permissions, has no stored redirect masters, has a
        /// permission parent and has no own permission settings, it inherits the parent's stored
        /// masters as pending redirects, and the master pass then spreads them to its dependents.
        /// The slave pass for the proxy runs in every case.
        /// </summary>
        private static void SetPermissionRedirectsForNewProxy_Internal(this ProxyBase proxy, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys)
        {
            if (CanHaveOwnPermissions(proxy.PrimaryEntity, proxy.Context, out var permissionsEntity, calculationContext.PermissionCalculationToken)
                && proxy.PrimaryEntity.Storage.GetPermissionRedirectMasters(proxy.PrimaryEntity.PrimaryKey).IsEmpty())
            {
                var permissionParent = GetPermissionParent(proxy, calculationContext.PermissionCalculationToken);
                var permissionBaseEntity = GetPermissionEditableEntity(proxy.PrimaryEntity, calculationContext.PermissionCalculationToken);
                if (permissionParent != null && !HasOwnPermissionSettingsMaintained(permissionBaseEntity, calculationContext.PermissionCalculationToken, out _, out _))
                {
                    // The masters are read for the parent's primary entity key; if the parent has
                    // none stored, no redirect is added, but the master pass below still runs.
                    var parentBaseMasters = proxy.PrimaryEntity.Storage.GetPermissionRedirectMasters(permissionParent.PrimaryEntity.PrimaryKey);
                    foreach (var parentBaseMaster in parentBaseMasters)
                    {
                        calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect((permissionsEntity ?? proxy.PrimaryEntity).PrimaryKey, parentBaseMaster);
                    }

                    RecalculatePermissionRedirectsForMaster(permissionsEntity ?? proxy.PrimaryEntity, proxy.Context, calculationContext, visitedOriginKeys);
                }
            }

            RecalculatePermissionRedirectsForSlave(proxy, calculationContext, visitedOriginKeys);
        }

        /// <summary>
        /// Writes a boolean permission-set attribute and, when a provider is given, also marks the
        /// matching "is set" attribute as true so the value counts as explicitly set.
        /// </summary>
        private static void SetPermissionSetAttribute(this IEntity entity, IAttributeValueProvider provider, string attributeType, bool value)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            entity.SetAttributeValue(attributeType, CultureInfo.InvariantCulture, value);
            if (provider != null)
            {
                entity.SetAttributeValue(provider.GetIsSetAttribute(attributeType, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, true);
            }
        }

        /// <summary>
        /// Returns true if this origin key was already recorded for methodName; otherwise it
        /// records the key and returns false. A null dictionary turns tracking off, so every call
        /// returns false and no visit is deduplicated.
        /// </summary>
        private static bool VisitsManager_RecognizeVisit_WasVisitedBefore(Dictionary<string, HashSet<string>> visitedOriginKeys, string methodName, string originKey)
        {
            if (visitedOriginKeys == null)
            {
                return false;
            }

            // Each method name gets its own set on first use, so visits recorded by different
            // methods never block each other.
            if (!visitedOriginKeys.ContainsKey(methodName))
            {
                visitedOriginKeys.Add(methodName, new HashSet<string>());
            }

            if (visitedOriginKeys[methodName].Contains(originKey))
            {
                return true;
            }

            visitedOriginKeys[methodName].Add(originKey);
            return false;
        }

        /// <summary>
        /// Withdraws an entity's own permissions or redirects it to a withdrawn master, then runs
        /// the master and slave passes. Exceptions are logged and not rethrown, so earlier steps
        /// stay applied and the caller continues.
        /// </summary>
        private static void WithdrawAllPermissionsOrAddRedirects(this ProxyBase proxy, PermissionWithdrawToRecalculationScope withdrawScope, PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys)
        {
            if (proxy == null)
            {
                return;
            }

            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, nameof(WithdrawAllPermissionsOrAddRedirects), proxy.PrimaryEntity.OriginKey))
            {
                return;
            }

            try
            {
                if (CanHaveOwnPermissions(proxy.PrimaryEntity, proxy.Context, out var permissionsEntity,
                    calculationContext.PermissionCalculationToken))
                {
                    // Stored redirects are removed first, because the entity becomes a master
                    // itself or is redirected only to the withdrawn master.
                    proxy.PrimaryEntity.Storage.RemovePermissionRedirects(proxy.PrimaryEntity.PrimaryKey.YieldThis());

                    if (withdrawScope != null)
                    {
                        // With a scope, the entity is redirected to the withdrawn master and its
                        // own permissions are cleared. The PermissionDict entry is what later
                        // lookups by shapes and versions find for this key.
                        calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(permissionsEntity.PrimaryKey,
                            withdrawScope.WithdrawnMasterKey);

                        proxy.PrimaryEntity.Storage.ClearPermissions(permissionsEntity.PrimaryKey.YieldThis());
                        var entry = new PermissionRecalculationDictEntry(permissionsEntity, withdrawScope.WithdrawnMasterKey);
                        calculationContext.PermissionDict[permissionsEntity.PrimaryKey] = entry;
                    }
                    else
                    {
                        // Without a scope, only special permissions are withdrawn, and the entry
                        // records the entity itself.
                        proxy.PrimaryEntity.Storage.WithdrawAllSpecialPermissionsForEntities(permissionsEntity.YieldThis());
                        var entry = new PermissionRecalculationDictEntry(permissionsEntity);
                        calculationContext.PermissionDict[permissionsEntity.PrimaryKey] = entry;
                    }

                    RecalculatePermissionRedirectsForMaster(permissionsEntity, proxy.Context,
                        calculationContext, visitedOriginKeys);
                }

                // Runs even when the primary entity cannot hold its own permissions, so the
                // proxy's related entities are still processed.
                RecalculatePermissionRedirectsForSlave(proxy, calculationContext, visitedOriginKeys);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex, 0, "An Exception was thrown in PermissionHelper.WithdrawAllPermissionsOrAddRedirects at proxy with OriginKey " + proxy.OriginKey + ". The permissions of this proxy and all its children may be not withdrawn!");
            }
        }

        internal static IEnumerable<int> GetCalculationQueueWorkerThreadIds()
        {
            return PermissionCalculationQueue.GetAllManagedThreadIds();
        }

        /// <summary>
        /// For element or version containers, returns the version the token's user edits, then the
        /// first subjacent version, then the container itself. Other entities are returned
        /// unchanged, and null returns null.
        /// </summary>
        internal static IEntity GetPermissionEditableEntity(this IEntity entity, ContextToken permissionCalculationToken)
        {
            if (entity == null)
            {
                return null;
            }

            if (permissionCalculationToken == null)
            {
                throw new ArgumentNullException(nameof(permissionCalculationToken));
            }

            IEntity editableEntity = entity;

            var releaseBehavior = permissionCalculationToken.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehavior.IsElementContainer(entity) || releaseBehavior.IsVersionContainer(entity))
            {
                editableEntity = releaseBehavior.GetVersionEntity(entity, Role.Editor, permissionCalculationToken.User)
                    ?? releaseBehavior.GetSubjacentVersionEntities(entity).FirstOrDefault()
                    ?? entity;
            }

            return editableEntity;
        }

        /// <summary>
        /// Returns pairs of context token and base proxies that a permission calculation must
        /// cover. Facet configuration entities get one facet token per view; otherwise only
        /// hierarchical facet views produce a single pair.
        /// </summary>
        internal static IEnumerable<(ContextToken permissionCalculationToken, IEnumerable<ProxyBase> proxies)> GetSubordinatedRegardingPermissions(this ContextToken permissionCalculationToken, ProxyBase proxy)
        {
            if (permissionCalculationToken == null)
            {
                throw new ParameterException(nameof(permissionCalculationToken), nameof(GetSubordinatedRegardingPermissions));
            }

            // The facet branch requires the FacetPermissionsFeature and an OTX_CONFIGURATION_FACET
            // entity; if AT_ID is not a string or names no known facet, processing falls through
            // to the hierarchical check.
            if (permissionCalculationToken.Context.ActivatedFeatures.Contains("FacetPermissionsFeature") && proxy.PrimaryEntity.Type == "OTX_CONFIGURATION_FACET")
            {
                if (proxy.GetAttributeValue("AT_ID", CultureInfo.InvariantCulture) is string facetId
                    && permissionCalculationToken.Context.Facets.TryGetValue(facetId, out var facet))
                {
                    // Collects the default atomic view of each element type and drops null views;
                    // if none remain, the facet type's own default view is used.
                    var views = LinqUtility.ExcludeNullValues(facet.Type.ElementTypes
                        .Select(e => e.Value.DefaultAtomicFacetView));
                    if (views.IsEmpty())
                    {
                        views = facet.Type.DefaultAtomicFacetView.YieldThis();
                    }

                    // Views are mapped through FallbackIfDiagramView before Distinct, so two views
                    // that map to the same fallback yield a single token.
                    views = views.Select(v => FallbackIfDiagramView(v)).Distinct();
                    // Select is deferred, so facet tokens and their base proxies are created again
                    // on each enumeration of the result, and the facet path passes no proxy.
                    var facetTokens = views
                        .Select(v =>
                        {
                            var facetToken = ContextToken.CreateFacetContextToken(permissionCalculationToken, facet, v);
                            return (facetToken, CalculationBaseProxies(facetToken, null));
                        });

                    return facetTokens;
                }
            }

            // A token without a facet view, or with a non-hierarchical data source, has nothing
            // subordinate and returns an empty sequence.
            if (permissionCalculationToken.FacetView?.DataSource.IsHierarchical != true)
            {
                return Enumerable.Empty<(ContextToken, IEnumerable<ProxyBase>)>();
            }
            return (permissionCalculationToken, CalculationBaseProxies(permissionCalculationToken, proxy)).YieldThis();
        }
    }
}
