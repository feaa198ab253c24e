/*
 * Merges duplicate elements: one or more slave proxies are folded into a master proxy, and a check
 * decides whether an element may be removed. Consolidate filters the slaves and retargets their
 * permalinks. Inside a transaction it updates hierarchical relations and then dispatches on the
 * master's first mapping to rewrite item or user references. For items, ChangeReferencesOfItem
 * picks a target master version or container for each slave version and container. It then calls
 * CollectReferences, RemapShapeItems and ReconnectItems, which fill a shared deletion set that is
 * deleted in one call. CanRemoveInternal chains permission, role, token and release-cycle checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Grid data source that adds element consolidation and a stricter removal check on top of
    /// GridDataSource.
    /// </summary>
    public class AdminGridDataSource : GridDataSource, IAdminDataSource
    {
        #region Constructor
        /// <summary>
        /// Initialize a new instance of GridDataSource
        /// </summary>
        /// <param name="settings">The settings</param>
        public AdminGridDataSource(SettingsBase settings)
            : base(settings)
        {
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Fills the caller-owned dictionaries with one item's connection items and shapes, keyed
        /// by primary key, so an entity reached twice is stored only once. Connection items are
        /// kept only when their type is not in mappedTypes. Shapes are kept only when
        /// ShapeUtility.IsStructureBuilding returns false.
        /// </summary>
        private static void CollectReferences(ContextToken token, IItem item, Dictionary<IPrimaryKey, IItem> sourceCxnItems, Dictionary<IPrimaryKey, IItem> targetCxnItems, Dictionary<IPrimaryKey, IShape> shapes)
        {
            // Collects the entity type strings of every mapping of the facet's element types and
            // the primary mapping of each hierarchical relation type in its facet views. These are
            // used as a key set; nulls are dropped because a dictionary key cannot be null, and
            // Distinct keeps ToDictionary from throwing on a repeated key.
            var mappedTypes = (from m in token.Facet.Type.OrderedElementTypes.SelectMany(e => e.OrderedMappings).Select(m => m.EntityTypeString).Union(token.Facet.Type.OrderedFacetViews.SelectMany(v => v.FacetType.OrderedHierarchicalElementRelationTypes).Select(t => t.PrimaryMapping.EntityTypeString)).Distinct().ExcludeNullValues()
                               select m).ToDictionary(t => t);

            //make sure that RELEASE_CONTAINER refs are copied as well
            if (!mappedTypes.ContainsKey(token.Context.Behaviours.ReleaseBehaviour.ContainerRelationType))
            {
                // With the container relation type present as a key, connection items of that type
                // fail the !ContainsKey filters below and are left out of the collected sets, just
                // like mapped types.
                mappedTypes[token.Context.Behaviours.ReleaseBehaviour.ContainerRelationType] = token.Context.Behaviours.ReleaseBehaviour.ContainerRelationType;
            }

            //get source side cxn items that are not mapped
            foreach (var sourceCxnItem in item.GetSourceItems().ExcludeNullValues().Where(i => !mappedTypes.ContainsKey(i.Type)))
            {
                // Indexer assignment rather than Add, so a repeated primary key overwrites instead
                // of throwing.
                sourceCxnItems[sourceCxnItem.PrimaryKey] = sourceCxnItem;
            }

            //get target side cxn items that are not mapped
            foreach (var targetCxnItem in item.GetTargetItems().ExcludeNullValues().Where(i => !mappedTypes.ContainsKey(i.Type)))
            {
                targetCxnItems[targetCxnItem.PrimaryKey] = targetCxnItem;
            }

            //get shapes of neither structural nor architectural diagrams
            foreach (var shape in item.GetShapes().ExcludeNullValues().Where(s => !ShapeUtility.IsStructureBuilding(s)))
            {
                shapes[shape.PrimaryKey] = shape;
            }
        }

        /// <summary>
        /// Moves each collected connection item onto the master, or marks it for deletion when the
        /// master already has an equivalent link. Example: cxn item C links A to slave S. If master
        /// M already has a link from A of C's type, C is only added to entitiesToDelete. Otherwise
        /// C is detached from all its current target-side items (S included) and attached to M as a
        /// source item. Deletion itself is left to the caller.
        /// </summary>
        private static void ReconnectItems(IItem masterElementContainerItem, IEnumerable<IItem> sourceCxnItems, IEnumerable<IItem> targetCxnItems, HashSet<IEntity> entitiesToDelete)
        {
            foreach (var sourceCxnItem in sourceCxnItems)
            {
                //if source-side cxn items connected to all source side items of the connection type are already connected to the master,
                //we just delete the slave cxn item
                if (sourceCxnItem.GetSourceItems().All(i => StorageUtility.GetConnectedSourceItems(masterElementContainerItem, i.Type, sourceCxnItem.Type).Contains(i)))
                {
                    entitiesToDelete.Add(sourceCxnItem);
                    continue;
                }

                //remove the relations from the other source entities
                foreach (var sourceItem in sourceCxnItem.GetTargetItems())
                {
                    sourceItem.RemoveSourceItem(sourceCxnItem);
                }
                //add the relation to the master item
                masterElementContainerItem.AddSourceItem(sourceCxnItem);
            }

            // Mirror of the loop above for target-side connection items, with source and target
            // swapped.
            foreach (var targetCxnItem in targetCxnItems)
            {
                //if links to all target side items of the connection type are already connected to the master,
                //we just delete the slave cxn item
                if (targetCxnItem.GetTargetItems().All(i => StorageUtility.GetConnectedTargetItems(masterElementContainerItem, i.Type, targetCxnItem.Type).Contains(i)))
                {
                    entitiesToDelete.Add(targetCxnItem);
                    continue;
                }

                //remove the relations from the other target entities
                foreach (var targetItem in targetCxnItem.GetSourceItems())
                {
                    targetItem.RemoveTargetItem(targetCxnItem);
                }
                //add the relation to the master item
                masterElementContainerItem.AddTargetItem(targetCxnItem);
            }
        }

        /// <summary>
        /// For each slave shape, searches the master's shapes on the same diagram for one that
        /// already has every link the slave shape has. If one is found, the slave shape and its
        /// connection shapes are marked for deletion. Otherwise the shape is re-pointed to the
        /// master item. A diagram with no master shape always leads to re-pointing. A slave shape
        /// without connection shapes matches any master shape on its diagram, so it is deleted
        /// whenever one exists.
        /// </summary>
        private static void RemapShapeItems(IItem masterItem, IEnumerable<IShape> shapes, HashSet<IEntity> entitiesToDelete)
        {
            foreach (var sourceShape in shapes)
            {
                var diagram = sourceShape.Diagram;
                var remapShape = true;

                foreach (var masterShape in diagram.GetShapesOf(masterItem))
                {
                    var allSourceSideLinksMatch = true;
                    var allTargetSideLinksMatch = true;

                    // Every connection shape on the slave shape's source side must have all its
                    // own source shapes already connected to this master shape through the same
                    // connection type.
                    foreach (var sourceCxnShape in sourceShape.GetSourceShapes())
                    {
                        if (!sourceCxnShape.GetSourceShapes().All(s => masterShape.GetConnectedSourceShapes(s.Type, sourceCxnShape.Type).Contains(s)))
                        {
                            allSourceSideLinksMatch = false;
                        }
                    }

                    foreach (var targetCxnShape in sourceShape.GetTargetShapes())
                    {
                        if (!targetCxnShape.GetTargetShapes().All(s => masterShape.GetConnectedTargetShapes(s.Type, targetCxnShape.Type).Contains(s)))
                        {
                            allTargetSideLinksMatch = false;
                        }
                    }

                    // The first master shape that matches every link ends the search; later master
                    // shapes are not examined.
                    if (allSourceSideLinksMatch && allTargetSideLinksMatch)
                    {
                        remapShape = false;

                        entitiesToDelete.Add(sourceShape);
                        // The slave's connection shapes are dropped together with the shape,
                        // because the master shape already carries equivalent links; the HashSet
                        // ignores repeats.
                        entitiesToDelete.UnionWith(sourceShape.GetSourceShapes());
                        entitiesToDelete.UnionWith(sourceShape.GetTargetShapes());

                        break;
                    }
                }

                //if at least one link does not exist at master shape, remap this shape
                if (remapShape)
                {
                    sourceShape.Item = masterItem;
                }
            }
        }

        /// <summary>
        /// Consolidates a version of an architectural element
        /// </summary>
        /// <param name="masterToken">The token of the master item</param>
        /// <param name="masterProxy">The proxy of the master version of an architectural element</param>
        /// <param name="slaveToken">The token of the slave item</param>
        /// <param name="slaveProxies">the slave versions of the architectural element</param>
        /// <param name="removedProxies">The proxies that have been removed during the consolidation.</param>
        public override bool Consolidate(ContextToken masterToken, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies, out IEnumerable<string> removedProxies)
        {
            if (masterProxy == null)
            {
                throw new ParameterException("masterProxy", "Consolidate");
            }

            if (slaveProxies == null)
            {
                throw new ParameterException("slaveProxies", "Consolidate");
            }

            // Version management decides how the slave list is narrowed before the proxies are
            // consolidated.
            var releaseBehaviour = masterToken.Context.Behaviours.ReleaseBehaviour;

            // The master is added to the slaves, and root elements are dropped. The rest are
            // grouped by element container, and only proxies alone in their group remain; the
            // master is then removed. Example: slaves S1 in C1 and S2, S3 in C2, master M in C3
            // leaves only S1. If S1 also shared C3 with M, nothing would remain.
            if (releaseBehaviour.IsUnderVersionManagement(masterProxy.PrimaryEntity))
            {
                //cleanup other versions, remove them from the next consolidation step
                slaveProxies = slaveProxies.Union(StorageUtility.YieldThis(masterProxy)).Where(x => !x.IsRootElement).ToLookup(p => masterToken.Context.Behaviours.ReleaseBehaviour.GetElementContainer(p.PrimaryEntity)).Where(group => group.Count() == 1).SelectMany(group => group).Except(StorageUtility.YieldThis(masterProxy));
            }
            else
            {
                slaveProxies = slaveProxies.Where(x => !x.IsRootElement);
            }

            // For non-admin users, slaves whose read-only-context attribute is ReadOnlyContext.All
            // are excluded; ToList fixes the filtered result so later enumerations see the same
            // proxies.
            if (!UserUtility.IsAdmin(masterToken.User))
            {
                slaveProxies = slaveProxies.CheckNull().Where(x => !CommonUtility.In(StorageUtility.GetAttributeValue<ReadOnlyContext>(x.PrimaryEntity, "application/x-attribute.readonly-context", CultureInfo.InvariantCulture), ReadOnlyContext.All)).ToList();
            }

            // This list is taken after the read-only filter, so it names only proxies that are
            // consolidated.
            removedProxies = slaveProxies.Select(p => p.OriginKey).ToList();

            // The out parameter is already assigned at this point, so an empty slave set returns
            // false with an empty removedProxies list.
            if (LinqUtility.IsEmpty(slaveProxies.CheckNull()))
            {
                return false;
            }

            // The entity type of this first mapping selects below whether item references or user
            // references are rewritten.
            var firstMapping = masterProxy.ElementType.OrderedMappings.First();

            //return false if no mapping matches the entity type
            if (firstMapping == null)
            {
                return false;
            }

            // Permalinks are retargeted from each slave to the master before the transaction scope
            // below is opened.
            foreach (var proxy in slaveProxies)
            {
                PermaLinkUtility.TryUpdateTarget(masterToken, proxy, masterProxy, false);
            }

            //use transaction scope to discard the changes in case of an exception
            using (var ts = new TransactionScope(masterToken.Context.Storage))
            {
                // An exception from any step, including the state checks in
                // ChangeReferencesOfItem, returns false without Commit; ParameterExceptions from
                // the checks above are thrown before this point and propagate.
                try
                {
                    //update hierarchical relations of the child elements
                    if (masterToken.Facet.Type.IsHierarchical)
                    {
                        UpdateHierarchicalRelationsOfChildren(masterToken, masterProxy, slaveProxies);
                    }

                    if (firstMapping.EntityType == typeof(IItem))
                    {
                        ChangeReferencesOfItem(masterToken, masterProxy, slaveToken, slaveProxies);
                    }
                    else if (firstMapping.EntityType == typeof(IUser))
                    {
                        ChangeReferencesOfUser(masterToken, masterProxy, slaveToken, slaveProxies);
                    }
                    else
                    {
                        // Leaves the using block without Commit, so hierarchical updates made
                        // above are not committed.
                        return false;
                    }

                    // Runs only after references were moved, on the master's primary entity, right
                    // before the commit.
                    releaseBehaviour.ResetAllContainerOriginKeyAttributes(masterProxy.PrimaryEntity);

                    ts.Commit();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks run in order, and the first failing one returns false: delete permission,
        /// architectural delete rights, author attributes or the Architect role, token validation,
        /// a null proxy, release-cycle shortcuts, IsDeletable, and finally the release behaviour's
        /// deletion mode. Only true or false is ever returned.
        /// </summary>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            if (!PermissionHelper.IsPermitted(token, proxy?.PrimaryEntity, PermissionType.DeleteElement))
            {
                return false;
            }

            // Architectural elements need the DeleteArchitecturalElement permission when the
            // ArchitecturalPermissionsFeature is active, and otherwise the Architect role.
            if (proxy?.ElementType?.IsArchitectural == true)
            {
                if (token.Context.ActivatedFeatures.Contains("ArchitecturalPermissionsFeature"))
                {
                    if (!PermissionHelper.IsPermitted(token, proxy?.PrimaryEntity, PermissionType.DeleteArchitecturalElement))
                    {
                        return false;
                    }
                }
                else if (!UserUtility.IsInRole(token.User, Role.Architect))
                {
                    return false;
                }
            }

            // Fails only when the author-attribute check fails and the user also lacks the
            // Architect role.
            if (!CanEditAccordingToAuthorAttributes(token, proxy) && !UserUtility.IsInRole(token.User, Role.Architect))
            {
                return false;
            }

            if (!TryValidateToken(token, EditPermissionsRequired(token)))
            {
                return false;
            }

            if (proxy == null)
            {
                return false;
            }

            // Read from this data source's own Context, while the rest of the method uses
            // token.Context.
            var releaseBehaviour = Context.Behaviours.ReleaseBehaviour;

            if (releaseBehaviour != null)
            {
                var type = releaseBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);


                // if only V1 exists and the user is allowed to delete V1, the container is deleted with V1
                if (!type.SupportsVariants)
                {
                    if (releaseBehaviour.IsElementContainer(proxy.PrimaryEntity))
                    {
                        // Versions are listed with Role.Editor and the storage's system user
                        // rather than the token's user.
                        var versionEntities = releaseBehaviour.GetVersionEntities(proxy.PrimaryEntity, Role.Editor, token.Context.Storage.GetSystemUser());
                        var versionShapes = versionEntities.SelectMany(e => e.GetShapesOfEntity());
                        // Items connected to each version, minus those linked to it through the
                        // container relation to an element-container type. Any item left over
                        // blocks the shortcut.
                        var notVersionContainerItems = versionEntities.OfType<IItem>().SelectMany(e => e.GetConnectedItems().Except(e.GetConnectedItems(type.ElementContainerType, releaseBehaviour.ContainerRelationType)));

                        if (versionShapes.IsEmpty() && notVersionContainerItems.IsEmpty())
                        {
                            return true;
                        }
                    }


                    // if proxy is version and the user is allowed to delete container, the version is deleted with the container
                    if (releaseBehaviour.IsVersionEntity(proxy.PrimaryEntity))
                    {
                        var container = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);

                        // A version counts as removable when its container's proxy passes
                        // CanRemove for the same token.
                        if (CanRemove(token, ProxyBase.Get(token.Context, container)))
                        {
                            return true;
                        }
                    }
                }
            }

            if (!proxy.IsDeletable)
            {
                return false;
            }

            if (releaseBehaviour != null)
            {
                // Removal is allowed for any deletion mode other than None.
                return releaseBehaviour.CanDelete(token, proxy.PrimaryEntity) != ReleaseCycleBehaviourBase.DeletionMode.None;
            }

            return true;
        }

        /// <summary>
        /// Validates its inputs, chooses which master entity receives references, and rejects
        /// slaves whose release states forbid merging. Then, in one transaction, it moves
        /// related-entity references and remaps every slave version and container. Last, it removes
        /// the slave containers.
        /// </summary>
        private void ChangeReferencesOfItem(ContextToken token, ProxyBase masterProxy, ContextToken slaveToken, IEnumerable<ProxyBase> slaveProxies)
        {
            if (token == null)
            {
                throw new ParameterException("token", "ChangeReferencesOfItem");
            }

            if (masterProxy == null)
            {
                throw new ParameterException("masterProxy", "ChangeReferencesOfItem");
            }

            if (slaveToken == null)
            {
                throw new ParameterException("slaveToken", "ChangeReferencesOfItem");
            }

            if (slaveProxies == null)
            {
                throw new ParameterException("slaveProxies", "ChangeReferencesOfItem");
            }

            if (slaveProxies.Any(p => p.GetMappedItem() == null))
            {
                throw new InvalidOperationException("At least one slave item was null.");
            }

            var storage = token.Context.Storage;
            var defaultFacetView = slaveToken.Facet.DefaultFacetView;
            var dataSource = defaultFacetView.DataSource;
            var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            var masterContainer = releaseBehaviour.GetElementContainer(masterProxy.PrimaryEntity);
            // Target for remapping released slave versions: the master container's last version
            // visible to the Viewer role, as chosen by DetectFromRole.
            var latestReleasedMasterVersion = (IItem)releaseBehaviour.GetLastVersionEntity(masterContainer, Role.Viewer, token.User, LastVersionStrategy.DetectFromRole);

            if (latestReleasedMasterVersion != null)
            {
                // If that version is itself a slave, the last other master version is used
                // instead, or the master's primary entity when no other exists. Example: master
                // versions V1, V2 with V2 among the slaves gives V1.
                if (CommonUtility.In(latestReleasedMasterVersion.OriginKey, slaveProxies.Select(p => p.OriginKey)))
                {
                    var other = releaseBehaviour.GetVersionEntities(masterContainer, Role.Viewer, token.User, null).Except(new IEntity[] { latestReleasedMasterVersion });

                    if (other.IsNotEmpty())
                    {
                        latestReleasedMasterVersion = (IItem)other.LastOrDefault();
                    }
                    else
                    {
                        latestReleasedMasterVersion = (IItem)masterProxy.PrimaryEntity;
                    }
                }
            }

            // Lazy projection, so it is evaluated again each time it is enumerated below.
            var slaveContainerItems = slaveProxies.Select(p => releaseBehaviour.GetElementContainer(p.PrimaryEntity));

            // throws if one of the slaveProxies is a version of an architectural element that is IN_PROCESS or EXPIRED
            if (slaveContainerItems.SelectMany(c => releaseBehaviour.GetVersionEntities(c, token.Role, token.User, null)).Any(e => !releaseBehaviour.IsInStates(e, releaseBehaviour.StateInProcess, releaseBehaviour.StateExpired) && !releaseBehaviour.IsInStateCategoryReleased(e)))
            {
                throw new InvalidOperationException("At least one slave item is in a state that prevents the consolidation.");
            }

            // throws if one of the slaveProxies is a released or expired version of the architectural element and the master does not contain at least one released or expired version
            if (slaveContainerItems.SelectMany(c => releaseBehaviour.GetVersionEntities(c, token.Role, token.User, null)).Any(e => releaseBehaviour.IsInStates(e, releaseBehaviour.StateReleased, releaseBehaviour.StateExpired)) && releaseBehaviour.GetVersionEntities(masterContainer, token.Role, token.User, null).All(e => !releaseBehaviour.IsInStates(e, releaseBehaviour.StateExpired) && !releaseBehaviour.IsInStateCategoryReleased(e)))
            {
                throw new InvalidOperationException("The master container does not contain any released or expired version.");
            }

            // Remaps one slave item. In-process items and element containers go to the master
            // container; all others go to the chosen master version. Shapes and connection items
            // add to one deletion set, which is deleted in a single call.
            Action<IItem> remapFn = delegate (IItem item)
            {
                var sourceCxnItems = new Dictionary<IPrimaryKey, IItem>();
                var targetCxnItems = new Dictionary<IPrimaryKey, IItem>();
                var shapes = new Dictionary<IPrimaryKey, IShape>();

                CollectReferences(token, item, sourceCxnItems, targetCxnItems, shapes);

                var mappingTargetItem = releaseBehaviour.IsInStateInProcess(item) || releaseBehaviour.IsElementContainer(item) ? masterContainer : latestReleasedMasterVersion;

                var entitiesToDelete = new HashSet<IEntity>();
                RemapShapeItems(mappingTargetItem, shapes.Values, entitiesToDelete);
                ReconnectItems(mappingTargetItem, sourceCxnItems.Values, targetCxnItems.Values, entitiesToDelete);
                storage.Delete(entitiesToDelete);
            };

            var masterProxyContainer = ProxyBase.Get(token.Context, masterContainer);
            var slaveProxyContainers = slaveContainerItems.Select(p => ProxyBase.Get(token.Context, p));


            using (var ts = new TransactionScope(storage))
            {

                // References of related entities are moved first from the slave proxies to the
                // master, then from the slave containers to the master container.
                FacetViewDataSourceBase.ChangeReferencesOfRelatedEntities(token, masterProxy, slaveProxies);
                FacetViewDataSourceBase.ChangeReferencesOfRelatedEntities(token, masterProxyContainer, slaveProxyContainers);




                foreach (var slaveContainer in slaveContainerItems)
                {
                    // Versions of this slave container, minus any whose origin key equals the
                    // master's, so the master is never remapped onto itself.
                    var slaveContainerVersionItems = releaseBehaviour.GetVersionEntities(slaveContainer, token.Role, token.User, null).OfType<IItem>().Where(e => e.OriginKey != masterProxy.PrimaryEntity.OriginKey);

                    foreach (var slaveContainerVersionItem in slaveContainerVersionItems)
                    {
                        remapFn(slaveContainerVersionItem);
                    }

                    // A slave that shares the master's container does not remap that container.
                    if (slaveContainer.OriginKey != masterContainer.OriginKey)
                    {
                        remapFn(slaveContainer);
                    }
                }

                foreach (var slaveContainerProxy in slaveContainerItems.Select(e => ProxyBase.Get(token.Context, e)))
                {
                    if (slaveContainerProxy.PrimaryKey != masterContainer.PrimaryKey)
                    {
                        // Removal first goes through the default facet view's data source. If that
                        // refuses or fails, removal is retried through the slave token's own facet
                        // view data source when it allows it.
                        if (!dataSource.CanRemove(slaveToken, slaveContainerProxy) || !dataSource.Remove(slaveToken, slaveContainerProxy))
                        {
                            if (slaveToken.FacetView.DataSource.CanRemove(slaveToken, slaveContainerProxy))
                            {
                                slaveToken.FacetView.DataSource.Remove(slaveToken, slaveContainerProxy);
                            }
                        }
                    }
                }

                ts.Commit();
            }
        }

        /// <summary>
        /// Lazy depth-first walk that yields each entity after all its descendants. Example: A with
        /// child B, which has child C, yields C, B, A.
        /// </summary>
        private IEnumerable<IEntity> GetChildEntitiesRecursive(ContextToken token, IEntity entity)
        {
            var children = base.GetChildEntities(token, ProxyBase.Get(token.Context, entity));

            foreach (var child in children)
            {
                foreach (var e in GetChildEntitiesRecursive(token, child))
                {
                    yield return e;
                }
            }

            yield return entity;
        }

        #endregion
    }
}
