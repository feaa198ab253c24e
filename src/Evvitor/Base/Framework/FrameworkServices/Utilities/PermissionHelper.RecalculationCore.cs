/*
 * Recalculates permissions over a tree of proxies and collects redirects that point slave entities
 * at the master entity whose permissions they use. RecalculatePermissionInternal drives the walk.
 * It stores one entry per permission base key in the shared PermissionDict, computes local
 * permissions where an entity maintains its own settings, runs the redirect helpers and then
 * descends into the subordinated proxies, which read their parent's stored entry. The redirect
 * helpers write slave-to-master pairs into AdditionalSlaveToMasterRedirects and look master keys
 * up in PermissionDict, the pairs gathered so far or storage. A per-proxy dictionary of visited
 * origin keys, with each helper passing its own name, stops repeated or circular visits.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities {
    /// <summary>
    /// Provides functionality to determine the permissions for an entity or a user.
    /// </summary>
    public static partial class PermissionHelper {

        /// <summary>Checks if the given item has an attribute with key
        /// <see cref="PERMISSIONSETS_ATTRIBUTE_TYPE"/> referencing some real item.</summary>
        private static bool HasAssignedPermissionSets(this IEntity entity) {
            // Is there some valid permission set assigned?
            if (entity == null) return false;
            // Each origin key stored in the permission-sets attribute is loaded as an item; keys
            // that load nothing are dropped below, so a key that no longer resolves does not make
            // the entity count as having permission sets.
            IEnumerable<IItem> assignedPermissionSets = RelatedEntitiesContext.GetOriginKeys(entity, PERMISSIONSETS_ATTRIBUTE_TYPE, null).Select(entity.Storage.LoadByOriginKey<IItem>);
            return assignedPermissionSets.ExcludeNullValues().IsNotEmpty();
        }

        /// <summary>
        /// Checks whether <paramref name="permissionEditableEntity"/> has any permission control assigned, an inherit mode other than <see cref="PERMISSION_INHERIT_MODE_INHERIT_PARENT"/>
        /// or permissions for a user set other than unchanged; without the permissions maintenance feature, whether it has any permission group assigned.
        /// </summary>
        /// <param name="permissionEditableEntity">The <see cref="IEntity"/> to check the permission controls of and the permissions on.</param>
        /// <param name="permissionCalculationToken">The <see cref="ContextToken"/> to use for loading.</param>
        /// <param name="relatedPermissionControls">If the permissions maintenance feature is activated the permission controls of <paramref name="permissionEditableEntity"/>, else <see langword="null"/>.</param>
        /// <param name="relatedPermissionGroups">If the permissions maintenance feature is not activated the permission groups of <paramref name="permissionEditableEntity"/>, else <see langword="null"/>.</param>
        private static bool HasOwnPermissionSettingsMaintained(IEntity permissionEditableEntity, ContextToken permissionCalculationToken, out IEnumerable<IItem> relatedPermissionControls, out IEnumerable<IUserGroup> relatedPermissionGroups) {
            // The feature flag picks the permission model: with it, permission controls, the
            // inherit mode and per-user settings count as own settings and the groups out value is
            // null; without it, only assigned permission groups count and the controls out value
            // is null.
            if (permissionCalculationToken.Context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature")) {
                relatedPermissionGroups = null;
                // Controls are checked first and handed back through the out value, so the caller
                // passes this sequence on instead of reading the attribute again.
                relatedPermissionControls = RelatedEntitiesContext.GetOriginKeys(permissionEditableEntity, PERMISSION_CONTROLS_ATTRIBUTE_TYPE, null).Select(permissionEditableEntity.Storage.LoadByOriginKey<IItem>).ExcludeNullValues();
                if (relatedPermissionControls.Any()) return true;
                // Any inherit mode value that does not equal the inherit-parent constant counts as
                // an own setting, whatever that value is.
                if (!PERMISSION_INHERIT_MODE_INHERIT_PARENT.Equals(permissionEditableEntity.GetAttributeValue(PERMISSION_INHERIT_MODE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture)))
                    return true;
                // Reached only with no controls and the inherit-parent mode; the entity still
                // counts as maintained when the per-user check reports a setting other than
                // unchanged.
                if (!HasPermissionForOtherUserSetToUnchanged(permissionEditableEntity, permissionCalculationToken)) return true;
                return false;
            }
            relatedPermissionControls = null;
            // Without the feature only the groups stored under the user-groups attribute are
            // considered; group keys that load as null are dropped.
            relatedPermissionGroups = RelatedEntitiesContext.GetOriginKeys(permissionEditableEntity, USERGROUPS_ATTRIBUTE_TYPE, null).Select(permissionEditableEntity.Storage.LoadByOriginKey<IUserGroup>).ExcludeNullValues();
            return relatedPermissionGroups.Any();
        }

        /// <summary>
        /// Builds a list rather than a lazy sequence, so every proxy gets its own TaskEventLog and
        /// its start entry is written before this method returns; the caller gets each proxy paired
        /// with that log, plus the start time through the out parameter.
        /// </summary>
        private static IEnumerable<(Evvitor.Base.Framework.BusinessObjects.ProxyBase,TaskEventLog TaskEventLog)> LogCalculationStart(IEnumerable<Evvitor.Base.Framework.BusinessObjects.ProxyBase> taskProxies, out DateTime start) {
            var taskProxiesArray = new List<(Evvitor.Base.Framework.BusinessObjects.ProxyBase,TaskEventLog TaskEventLog)>();
            foreach (var proxy in taskProxies.CheckNull()) {
                var taskEventLog = new TaskEventLog(proxy);
                LoggingUtility.LogInformation(taskEventLog, 0, "{0}", "Calculation started");
                taskProxiesArray.Add((proxy, taskEventLog));
            }
            // Local time taken after all start entries are logged, so writing them is not part of
            // any duration measured from this value.
            start = DateTime.Now;
            return taskProxiesArray;
        }

        /// <summary>
        /// Log internal information (which is ignored for more information than warnings) on the <see cref="ExternalServices.SystemEventLog"/>.
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="callerName">Never specify this argument! The name of the method that calls <see cref="LogVerbose"/>.</param>
        private static void LogVerbose(string message, [CallerMemberName] string callerName = null) {
            // CallerMemberName fills in the caller, so a call from RecalculatePermissionInternal
            // with message "done" logs "PERM.RecalculatePermissionInternal - done" as a verbose
            // entry on the system event log.
            LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "PERM.{Name} - {Message}", callerName, message);
        }

        /// <summary>
        /// Inner part of <see cref="RecalculatePermission"/> recursively calling itself to calculate the
        /// permissions for all related entities. Uses <paramref name="calculationContext"/> to cache the calculated permissions
        /// and the permission redirects.
        /// </summary>
        /// <param name="proxy">The current proxy to calculate the permissions for (and call this method for each child).</param>
        /// <param name="calculationContext">All shared context for the <see cref="RecalculatePermissionInternal"/> calls.</param>
        /// <param name="depth">The current recalculation depth used for debugging information.</param>
        /// <param name="users">The users to restrict the calculation to.</param>
        private static void RecalculatePermissionInternal(
                this Evvitor.Base.Framework.BusinessObjects.ProxyBase proxy, PermissionCalculationContext calculationContext,
                int depth, IEnumerable<IUser> users = null) {
            // A null proxy ends the branch quietly, while a context lacking its token, permission
            // dictionary or redirect collection throws before anything is written.
            if (proxy == null) return;
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.PermissionCalculationToken == null) throw new ArgumentException(nameof(calculationContext.PermissionCalculationToken));
            if (calculationContext.PermissionDict == null) throw new ArgumentException(nameof(calculationContext.PermissionDict));
            if (calculationContext.AdditionalSlaveToMasterRedirects == null) throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));

            // A proxy that cannot have its own permission is left out together with its whole
            // subtree, since the recursion into children further down is never reached for it.
            if (!proxy.CanHaveOwnPermission(calculationContext.PermissionCalculationToken)) return;
            // The dictionary is keyed by the permission base key, not the proxy key, so once any
            // proxy with that base key has been processed, later proxies sharing it and their
            // children are skipped; this also ends the walk when a proxy is reached a second time.
            if (calculationContext.PermissionDict.ContainsKey(proxy.GetPermissionBasePrimaryKey())) return;

            // With the maintenance feature the entry only gets a redirect target here and
            // permissions come later from the controls; without it the entry also starts with
            // permissions taken over from the parent or from the facet.
            var entityPermissionDictEntry = (calculationContext.PermissionCalculationToken.Context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature") ?
                    RecalculatePermissionInternal_CreateDictEntryWithRedirectionTarget(proxy, calculationContext) :
                    RecalculatePermissionInternal_DetermineEntityPermissionDictAndRedirectionTarget(proxy, calculationContext, users));
            var permissionBaseKey = proxy.GetPermissionBasePrimaryKey();
            // The entry is stored before permissions are computed and before any child is visited;
            // the dictionary holds this same object, so the Permissions and RedirectTarget
            // assignments below are seen by children reading their parent's entry and by the
            // master-key lookups of the redirect helpers.
            calculationContext.PermissionDict.AddOrUpdate(permissionBaseKey, entityPermissionDictEntry, (_, __) => entityPermissionDictEntry);

            // An entry carrying an exception stays in the dictionary but gets neither local
            // permissions nor redirects, and its children are not visited.
            if (entityPermissionDictEntry.Exception != null) {
                LoggingUtility.LogError(proxy.EventLog, 0, "Permissions of proxy with OriginKey {OriginKey} are not recalculated due to the exception {Exception} at proxy with OriginKey {ExceptionEntityOriginKey}.",
                    proxy.OriginKey, entityPermissionDictEntry.Exception, entityPermissionDictEntry.ExceptionEntityOriginKey);
                return;
            }

            // OnlyRedirects mode keeps the entry as built above and skips the local calculation;
            // the redirect and child passes still run.
            if (calculationContext.Mode != PermissionCalculationMode.OnlyRedirects) {
                // Own settings are read from the permission-editable entity of the proxy's primary
                // entity, and the calculation below works on that entity.
                var permissionEditableEntity = proxy.PrimaryEntity.GetPermissionEditableEntity(calculationContext.PermissionCalculationToken);
                if (HasOwnPermissionSettingsMaintained(permissionEditableEntity, calculationContext.PermissionCalculationToken, out var relatedPermissionControls, out var relatedPermissionGroups)) {
                    if (calculationContext.PermissionCalculationToken.Context.ActivatedFeatures.Contains("PermissionsMaintenanceExtensionFeature")) {
                        // Starting permissions come from the context for the entry's redirect
                        // target; a null result is passed on as null, otherwise it goes through
                        // CreateMutableValueCopyLazy before the controls are applied.
                        var permissionsToInheritFrom = calculationContext.GetPermissionsToInheritFrom(permissionEditableEntity, entityPermissionDictEntry.RedirectTarget, users)?.CreateMutableValueCopyLazy(false);

                        entityPermissionDictEntry.Permissions = CalculatePermissionsLocallyFromControls(
                            calculationContext.PermissionCalculationToken, permissionEditableEntity, permissionsToInheritFrom, relatedPermissionControls, users);
                    } else {
                        // Without the feature the groups are applied on top of the permissions
                        // already in the entry, which came from the parent's entry, the parent's
                        // stored permissions or the facet.
                        entityPermissionDictEntry.Permissions = CalculatePermissionsLocally(
                            calculationContext.PermissionCalculationToken, entityPermissionDictEntry.Permissions, permissionEditableEntity, relatedPermissionGroups, users);
                    }
                    // We set the redirect to null, as the master has got its own permissions now and therefore all redirecting proxies have to get new permissions, too!
                    entityPermissionDictEntry.RedirectTarget = null;
                }
            }
            // NoRedirects mode skips collecting slave-to-master redirects for this proxy.
            if (calculationContext.Mode != PermissionHelper.PermissionCalculationMode.NoRedirects) {
                var currentKey = proxy.PrimaryKey;

                // A fresh visited dictionary per proxy: each redirect helper records origin keys
                // under its own name, so one entity can be handled by several helpers but only
                // once by each during this proxy's pass.
                var visitedOriginKeys = new Dictionary<string, HashSet<string>>();
                // Only when the base key loads as an item are its version containers and subjacent
                // versions redirected to its master keys.
                if (permissionBaseKey.Load() is IItem item) {
                    item.RecalculatePermissionRedirectsForElementContainerContent(proxy.Context, calculationContext, visitedOriginKeys);
                }
                // When the proxy's key differs from its base key and the entry has no redirect
                // target, the proxy itself must point at the base key; for example proxy key P
                // with base key B and a null target adds the redirect P to B.
                if (!currentKey.Equals(permissionBaseKey) && entityPermissionDictEntry.RedirectTarget == null) {
                    calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(currentKey, permissionBaseKey);
                }

                // Versions and version containers of the primary entity are redirected next, then
                // its masters are recalculated, all sharing the same visited dictionary.
                if (proxy.PrimaryEntity != null) RecalculatePermissionRedirectsForVersionContainerOrVersion(proxy.PrimaryEntity, proxy.Context, calculationContext, visitedOriginKeys);
                proxy.PrimaryEntity?.RecalculatePermissionRedirectsForMaster(proxy.Context, calculationContext, visitedOriginKeys);
            }
            // Children are skipped only when the proxy list already holds all maintained children
            // and the mode is NoRedirects; in every other case each subordinated proxy is
            // calculated recursively.
            if (!calculationContext.ListOfProxiesContainsAllMaintainedChildren || calculationContext.Mode != PermissionHelper.PermissionCalculationMode.NoRedirects) {
                // Loop over all children and call this method again for each of them
                foreach (var ts in GetSubordinatedRegardingPermissions(calculationContext.PermissionCalculationToken, proxy)) {
                    // A non-null token from the subordinates lookup means that subtree runs with a
                    // clone of the context carrying that token; otherwise the children share this
                    // context unchanged.
                    var pct = ts.Item1;
                    var childProxies = ts.Item2;
                    foreach (var childProxy in childProxies) {
                        LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "PERM.RecalculatePermissionInternal - Moving from {Name} depth={depth} DOWN to its child {ChildName}", proxy.Name, depth, childProxy.Name);
                        // Depth only feeds the verbose log lines.
                        childProxy.RecalculatePermissionInternal(pct != null ? calculationContext.CloneWithNewToken(pct) : calculationContext, depth + 1, users);
                    }
                }
            } else
                LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "PERM.RecalculatePermissionInternal - Calculated {Name} depth={depth}", proxy.Name, depth);
        }

        /// <summary>
        /// Builds the entry without permissions. The redirect target is the parent's cached target
        /// when the parent is already in the dictionary, otherwise the first redirect master stored
        /// for the parent, and when that is null the parent's base key. A proxy without permission
        /// parent gets no redirect target. Example: a parent cached with target M gives M; a parent
        /// cached with a null target gives the parent's base key, with no storage lookup.
        /// </summary>
        private static PermissionRecalculationDictEntry RecalculatePermissionInternal_CreateDictEntryWithRedirectionTarget(
            Evvitor.Base.Framework.BusinessObjects.ProxyBase proxy, PermissionCalculationContext calculationContext) {
            if (proxy == null) throw new ArgumentNullException(nameof(proxy));
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.PermissionCalculationToken == null) throw new ArgumentException(nameof(calculationContext.PermissionCalculationToken));
            if (calculationContext.PermissionDict == null) throw new ArgumentException(nameof(calculationContext.PermissionDict));

            PermissionHelper.PermissionRecalculationDictEntry ret = new PermissionHelper.PermissionRecalculationDictEntry(proxy.PrimaryEntity);

            var permissionParent = proxy.GetPermissionParent(calculationContext.PermissionCalculationToken);
            if (permissionParent != null) {
                var permissionParentKey = permissionParent.GetPermissionBasePrimaryKey();
                ret.RedirectTarget = calculationContext.PermissionDict.ContainsKey(permissionParentKey) ?
                    calculationContext.PermissionDict[permissionParentKey].RedirectTarget :
                    permissionParent.Storage.GetPermissionRedirectMasters(permissionParent.PrimaryKey).FirstOrDefault();
                // A proxy (or some parent) MUST have a permission master (redirect target), else we cannot calculate the permissions!
                if (ret.RedirectTarget == null) {
                    ret.RedirectTarget = permissionParentKey;
                }
            }

            return ret;
        }

        /// <summary>
        /// With a permission parent, the entry is built from the parent's cached entry when
        /// present, else from the parent's stored permissions and its first stored redirect master;
        /// given users restrict the stored permissions to their primary keys, and null users passes
        /// null. A null redirect target falls back to the parent's base key. Without a parent the
        /// entry starts from the token's facet permissions.
        /// </summary>
        private static PermissionRecalculationDictEntry RecalculatePermissionInternal_DetermineEntityPermissionDictAndRedirectionTarget(
                Evvitor.Base.Framework.BusinessObjects.ProxyBase proxy, PermissionCalculationContext calculationContext, IEnumerable<IUser> calculateForUsers = null) {
            PermissionHelper.PermissionRecalculationDictEntry ret = null;

            if (proxy == null) throw new ArgumentNullException(nameof(proxy));
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.PermissionCalculationToken == null) throw new ArgumentException(nameof(calculationContext.PermissionCalculationToken));
            if (calculationContext.PermissionDict == null) throw new ArgumentException(nameof(calculationContext.PermissionDict));

            var permissionParent = proxy.GetPermissionParent(calculationContext.PermissionCalculationToken);
            if (permissionParent != null) {
                var permissionParentKey = permissionParent.GetPermissionBasePrimaryKey();
                ret = calculationContext.PermissionDict.ContainsKey(permissionParentKey) ?
                    new PermissionRecalculationDictEntry(proxy.PrimaryEntity, calculationContext.PermissionDict[permissionParentKey]) :
                    new PermissionRecalculationDictEntry(proxy.PrimaryEntity, permissionParent.Storage.GetPermissions(permissionParent.PrimaryKey, calculateForUsers?.Select(u => u.PrimaryKey))?.CreateMutableValueCopyLazy(false),
                        permissionParent.Storage.GetPermissionRedirectMasters(permissionParent.PrimaryKey).FirstOrDefault());
                // A proxy (or some parent) MUST have a permission master (redirect target), else we cannot calculate the permissions!
                if (ret.RedirectTarget == null) ret.RedirectTarget = permissionParentKey;
            } else {
                ret = new PermissionRecalculationDictEntry(proxy.PrimaryEntity, calculationContext.PermissionCalculationToken.GetFacetPermissions(calculateForUsers));
            }
            // Whatever path was taken, an entry with neither permissions nor exception falls back
            // to the facet permissions for the same users.
            if (ret.Permissions == null && ret.Exception == null) ret.Permissions = calculationContext.PermissionCalculationToken.GetFacetPermissions(calculateForUsers);

            return ret;
        }

        /// <summary>
        /// Redirect-only pass for one proxy: the primary entity's masters are recalculated first,
        /// then the proxy's own slave redirects, sharing one visited dictionary that is created
        /// here when the caller passes none.
        /// </summary>
        private static void RecalculatePermissionRedirects(
            this Evvitor.Base.Framework.BusinessObjects.ProxyBase proxy, PermissionCalculationContext calculationContext,
            Dictionary<string, HashSet<string>> visitedOriginKeys = null) {
            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return;
            visitedOriginKeys ??= new Dictionary<string, HashSet<string>>();

            proxy.PrimaryEntity?.RecalculatePermissionRedirectsForMaster(proxy.Context, calculationContext, visitedOriginKeys);
            proxy.RecalculatePermissionRedirectsForSlave(calculationContext, visitedOriginKeys);
        }

        private static void RecalculatePermissionRedirectsForDiagramContent(
            this IDiagram diagram, IContext context, PermissionCalculationContext calculationContext,
            Dictionary<string, HashSet<string>> visitedOriginKeys) {
            if (diagram == null) return;
            // The visit is recorded under this method's name before the mode check, so a diagram
            // seen before returns at once; each shape is then handed on with the same dictionary.
            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, "RecalculatePermissionRedirectsForDiagramContent", diagram.OriginKey)) return;
            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return;

            foreach (var shape in diagram.GetShapes()) {
                shape.RecalculatePermissionRedirectsForShapes(context, calculationContext, visitedOriginKeys);
            }
        }

        /// <summary>
        /// Only items the release behaviour treats as element containers and that can have own
        /// permissions are handled. Each version container and each subjacent version entity of the
        /// item gets a redirect to every master key of the item, and each subjacent version then
        /// has its own masters recalculated with the same visited dictionary.
        /// </summary>
        private static void RecalculatePermissionRedirectsForElementContainerContent(
            this IItem item, IContext context, PermissionCalculationContext calculationContext,
            Dictionary<string, HashSet<string>> visitedOriginKeys) {
            if (item == null) return;
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.AdditionalSlaveToMasterRedirects == null) throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));
            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, "RecalculatePermissionRedirectsForElementContainerContent", item.OriginKey)) return;
            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return;

            var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            if (!releaseBehaviour.IsElementContainer(item)) return;

            if (!item.CanHaveOwnPermissions(context, out _, calculationContext.PermissionCalculationToken)) return;
            // Master keys are determined once and used by both loops below.
            var masterKeys = RecalculatePermissionRedirectsForElementContainerContent_DetermineMasterKeys(item, calculationContext);

            foreach (var redirectedItem in releaseBehaviour.GetVersionContainers(item)) {
                foreach (var masterKey in masterKeys) {
                    calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(redirectedItem.PrimaryKey, masterKey);
                }
            }

            foreach (var subjacentVersion in releaseBehaviour.GetSubjacentVersionEntities(item)) {
                foreach (var masterKey in masterKeys) {
                    calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(subjacentVersion.PrimaryKey, masterKey);
                }
                subjacentVersion.RecalculatePermissionRedirectsForMaster(context, calculationContext, visitedOriginKeys);
            }
        }

        /// <summary>
        /// An item already in the dictionary yields its cached redirect target, or its own key when
        /// that target is null. Otherwise the redirects gathered so far are taken, then the stored
        /// redirect masters, and last the item's own key. Example: an item absent from the
        /// dictionary with no gathered or stored masters returns just its own primary key.
        /// </summary>
        private static IEnumerable<IPrimaryKey> RecalculatePermissionRedirectsForElementContainerContent_DetermineMasterKeys(IItem item, PermissionCalculationContext calculationContext) {
            if (item == null) return Enumerable.Empty<IPrimaryKey>();
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.PermissionDict == null) throw new ArgumentException(nameof(calculationContext.PermissionDict));
            if (calculationContext.AdditionalSlaveToMasterRedirects == null) throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));

            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return Enumerable.Empty<IPrimaryKey>();

            IEnumerable<IPrimaryKey> ret;
            // Entity is going to be calculate, so its permissions and redirect target are currently processed
            if (calculationContext.PermissionDict.TryGetValue(item.PrimaryKey, out var innerTuple)) {
                ret = innerTuple.RedirectTarget != null ? StorageUtility.YieldThis<IPrimaryKey>(innerTuple.RedirectTarget) : StorageUtility.YieldThis<IPrimaryKey>(item.PrimaryKey);
            } else {
                // Copied with ToList so the caller's later AddRedirect calls cannot change the
                // sequence it loops over.
                ret = calculationContext.AdditionalSlaveToMasterRedirects.GetMasterKeys(item.PrimaryKey).ToList();
                if (ret.IsEmpty()) ret = item.Storage.GetPermissionRedirectMasters(item.PrimaryKey);
                if (ret.IsEmpty()) ret = StorageUtility.YieldThis<IPrimaryKey>(item.PrimaryKey);
            }

            return ret;
        }

        private static void RecalculatePermissionRedirectsForFile(this IFile file, IContext context,
                PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys) {
            if (file == null) return;
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.PermissionDict == null) throw new ArgumentException(nameof(calculationContext.PermissionDict));
            if (calculationContext.AdditionalSlaveToMasterRedirects == null) throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));
            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, "RecalculatePermissionRedirectsForFile", file.OriginKey)) return;
            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return;

            // Runs the linked-to-file query through storage; each result is then mapped to its
            // permission-editable entity, using only the out value of CanHaveOwnPermissions and
            // ignoring its boolean result, and a null out value drops the result.
            LinkedToFileArgs linkedToFileArgs = new LinkedToFileArgs(
            file);
            context.Storage.Execute(linkedToFileArgs);

            var relatedPrimaryKeys = linkedToFileArgs.SearchResult.Select(e => {
                e.CanHaveOwnPermissions(context, out var permissionEditableEntity, calculationContext.PermissionCalculationToken);
                return permissionEditableEntity?.PrimaryKey;
            }).ExcludeNullValues().SelectMany(pk => {
                // A cached non-null redirect target wins; an entity that is uncached or cached
                // with a null target falls back to its stored redirect masters, so one entity can
                // give several master keys or none.
                if (calculationContext.PermissionDict.TryGetValue(pk, out var innerTuple) && innerTuple.RedirectTarget != null) return StorageUtility.YieldThis(innerTuple.RedirectTarget);
                return file.Storage.GetPermissionRedirectMasters(pk);
            });

            // The mapping and storage lookups run as this loop enumerates them, adding one
            // file-to-master redirect per key found.
            foreach (var file2Key in relatedPrimaryKeys) {
                calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(file.PrimaryKey, file2Key);
            }
        }

        private static void RecalculatePermissionRedirectsForItemOverShapes(this IItem item, IContext context,
                PermissionCalculationContext calculationContext, Dictionary<string, HashSet<string>> visitedOriginKeys) {
            if (item == null) return;
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.PermissionDict == null) throw new ArgumentException(nameof(calculationContext.PermissionDict));
            if (calculationContext.AdditionalSlaveToMasterRedirects == null) throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));
            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, "RecalculatePermissionRedirectsForItemOverShapes", item.OriginKey)) return;
            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return;

            // Only items that cannot have own permissions are redirected over their shapes; an
            // item with own permissions returns here after its visit was recorded.
            if (item.CanHaveOwnPermissions(context, out _, calculationContext.PermissionCalculationToken)) return;

            // Each shape contributes the permission-editable entity of its diagram; a shape
            // without diagram is logged as a warning and skipped, as is a diagram whose
            // permission-editable entity is null.
            var relatedPrimaryKeys = item.GetShapes().Select(s => {
                if (s.Diagram == null) { // Because the diagram may have been deleted in the meantime
                    LoggingUtility.LogWarning(context.EventLog, 0, "RecalculatePermissionRedirectsForItemOverShapes: Shape with OriginKey '{s.OriginKey}' of Item with OriginKey '{item.OriginKey}' has no diagram - cannot calculate all permissions!", s.OriginKey, item.OriginKey);
                } else {
                    s.Diagram.CanHaveOwnPermissions(context, out var permissionEditableEntity, calculationContext.PermissionCalculationToken);
                    return permissionEditableEntity?.PrimaryKey;
                }
                return null;
            }).ExcludeNullValues().SelectMany(pk => {
                // Unlike the file helper, a diagram entity found in the dictionary with a null
                // redirect target gives its own key; only uncached entities are looked up in
                // storage.
                if (!calculationContext.PermissionDict.TryGetValue(pk, out var innerTuple)) {
                    return item.Storage.GetPermissionRedirectMasters(pk);
                }
                return StorageUtility.YieldThis(innerTuple.RedirectTarget ?? pk);
            });

            foreach (var relatedPrimaryKey in relatedPrimaryKeys) {
                calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(item.PrimaryKey, relatedPrimaryKey);
            }

            // After the item's own redirects are added, its masters are recalculated with the same
            // visited dictionary.
            item.RecalculatePermissionRedirectsForMaster(context, calculationContext, visitedOriginKeys);
        }

        private static void RecalculatePermissionRedirectsForLinkedFiles(this IEntity entity, IContext context, PermissionCalculationContext calculationContext,
                Dictionary<string, HashSet<string>> visitedOriginKeys) {
            if (entity == null) return;
            // The visit is recorded before the context and mode checks.
            if (VisitsManager_RecognizeVisit_WasVisitedBefore(visitedOriginKeys, "RecalculatePermissionRedirectsForLinkedFiles", entity.OriginKey)) return;
            if (context == null) throw new ArgumentNullException(nameof(context));
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));
            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return;
            if (calculationContext.AdditionalSlaveToMasterRedirects == null) throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));

            // Keys of every attribute type whose data type is LinksValue; only attributes of those
            // types are read from the entity.
            var linksAttributeKeys = context.Method.AttributeTypesByDataType.GetValue(AttributeDataType.LinksValue).CheckNull().Select(a => a.Key);

            foreach (var attribute in entity.GetAttributes(linksAttributeKeys)) {
                if (attribute.Value is LinksValue links) {
                    // The entity's master keys are looked up for each links attribute and applied
                    // to every stored file it links to.
                    var masterKeys = RecalculatePermissionRedirectsForLinkedFiles_DetermineMasterKeys(entity, calculationContext);
                    // Only links with the Storage protocol key are followed; their locator is
                    // loaded as a file origin key, and a locator that loads no file adds no
                    // redirect.
                    var fileLinks = links.Links.Where(l => l.FileProtocolKey == "Storage");
                    foreach (var link in fileLinks) {
                        if (entity.Storage.LoadByOriginKey<IFile>(link.Locator) is { } file) {
                            foreach (var masterKey in masterKeys) {
                                calculationContext.AdditionalSlaveToMasterRedirects.AddRedirect(file.PrimaryKey, masterKey);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The cached redirect target is used only when non-null; otherwise the gathered redirects,
        /// the stored redirect masters and last the entity's own key are tried in turn. Unlike the
        /// element-container lookup, an entity cached with a null target does not give its own key
        /// at once. Example: cached with a null target but with a gathered master M gives M.
        /// </summary>
        private static IEnumerable<IPrimaryKey> RecalculatePermissionRedirectsForLinkedFiles_DetermineMasterKeys(IEntity entity, PermissionCalculationContext calculationContext) {
            if (entity == null) return Enumerable.Empty<IPrimaryKey>();
            if (calculationContext == null) throw new ArgumentNullException(nameof(calculationContext));

            if (calculationContext.Mode == PermissionCalculationMode.NoRedirects) return Enumerable.Empty<IPrimaryKey>();

            if (calculationContext.PermissionDict == null) throw new ArgumentException(nameof(calculationContext.PermissionDict));
            if (calculationContext.AdditionalSlaveToMasterRedirects == null) throw new ArgumentException(nameof(calculationContext.AdditionalSlaveToMasterRedirects));

            IEnumerable<IPrimaryKey> ret = null;
            // Entity is going to be calculate, so its permissions and redirect target are currently processed
            if (calculationContext.PermissionDict.TryGetValue(entity.PrimaryKey, out var innerTuple) && innerTuple.RedirectTarget != null) {
                ret = StorageUtility.YieldThis<IPrimaryKey>(innerTuple.RedirectTarget);
            }
            if (ret.IsEmpty()) ret = calculationContext.AdditionalSlaveToMasterRedirects.GetMasterKeys(entity.PrimaryKey).ToList();
            if (ret.IsEmpty()) ret = entity.Storage.GetPermissionRedirectMasters(entity.PrimaryKey);
            if (ret.IsEmpty()) ret = StorageUtility.YieldThis<IPrimaryKey>(entity.PrimaryKey);

            return ret;
        }
    }
}
