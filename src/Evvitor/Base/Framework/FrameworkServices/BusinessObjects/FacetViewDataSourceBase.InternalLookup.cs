namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.Exceptions;

    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Storage;

    #endregion

    /// <summary>
    /// A base data implementation.
    /// </summary>
    public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
    {
        #region Helper Methods
        /// <summary>
        /// Gets the deletable proxies.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxies">The proxies.</param>
        /// <returns></returns>
        protected IEnumerable<ProxyBase> GetDeletableProxies(ContextToken token, IEnumerable<ProxyBase> proxies)
        {
            ReleaseCycleBehaviourBase releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                // Without a release behaviour there are no elements, versions or variants to
                // group, so each proxy is judged alone and the filter stays lazy.
                return proxies.Where(p => this.CanRemove(token, p));
            }

            // A HashSet keeps the result free of duplicates when several children add the same
            // parent proxy.
            HashSet<ProxyBase> deletableProxies = new HashSet<ProxyBase>();
            foreach (ProxyBase proxy in proxies)
            {
                ReleaseCycleElementType type = releaseCycleBehaviour.GetReleaseCycleElementType(proxy.PrimaryEntity);
                // Items outside any release cycle and element containers themselves depend on
                // nothing above them, so only their own CanRemove decides.
                if (type == null || type.IsElementContainer(proxy.PrimaryEntity))
                {
                    if (this.CanRemove(token, proxy))
                    {
                        deletableProxies.Add(proxy);
                    }
                }
                else if (type.IsVersionContainer(proxy.PrimaryEntity) && type.SupportsVariants)
                {
                    // Element version proxies are deleted if
                    // - version is deletable
                    // - element is deletable
                    IItem variantElement = releaseCycleBehaviour.GetElementContainer(proxy.PrimaryEntity);
                    ProxyBase elementProxy = this.GetProxy(token, variantElement.OriginKey);
                    // A version container is kept if either it or its element is removable; the
                    // element proxy is looked up through the origin key and passed to CanRemove as
                    // it comes back from GetProxy.
                    if (this.CanRemove(token, proxy) || this.CanRemove(token, elementProxy))
                    {
                        deletableProxies.Add(proxy);
                    }
                }
                else if (type.IsVersionEntity(proxy.PrimaryEntity) && type.SupportsVariants)
                {
                    // Variant proxies are deleted if
                    // - variant itself is deletable
                    // - element is deletable
                    // - version is deletable
                    IItem element = releaseCycleBehaviour.GetElementContainer(proxy.PrimaryEntity);
                    ProxyBase elementProxy = ProxyBase.Get(token.Context, element);
                    IItem version = releaseCycleBehaviour.GetVersionContainer(proxy.PrimaryEntity);
                    ProxyBase versionProxy = ProxyBase.Get(token.Context, version);
                    bool elementDeletable = this.CanRemove(token, elementProxy);
                    bool versionDeletable = this.CanRemove(token, versionProxy);
                    // A variant counts as deletable if it, its element or its version is
                    // deletable, so a removable parent lets its children go even when the child
                    // alone could not be removed.
                    if (this.CanRemove(token, proxy) || elementDeletable || versionDeletable)
                    {
                        deletableProxies.Add(proxy);
                        if (elementDeletable)
                        {
                            // Deleting a variant only takes its element along when every linked
                            // item of the element diagram is a version entity whose origin key is
                            // this proxy's id, so the element goes only when this is the last
                            // variant it still links to.
                            if (element is IDiagram elementDiagram && elementDiagram
                                    .GetLinkedItems()
                                    .AllExisting(i => type.IsVersionEntity(i) && i.OriginKey == proxy.Id))
                            {
                                deletableProxies.Add(elementProxy);
                            }

                            // The same last-one rule checked through connections of the version
                            // type; adding the element proxy twice is harmless because the result
                            // is a HashSet.
                            if (element != null && element
                                    .GetConnectedItems(type.VersionType)
                                    .AllExisting(i => i.OriginKey == proxy.Id))
                            {
                                deletableProxies.Add(elementProxy);
                            }
                        }

                        if (versionDeletable)
                        {
                            // The version container is taken along only when all its linked
                            // version entities have this proxy's origin key, so a version still
                            // holding other variants survives.
                            if (version is IDiagram versionDiagram && versionDiagram
                                    .GetLinkedItems()
                                    .AllExisting(i => type.IsVersionEntity(i) && i.OriginKey == proxy.Id))
                            {
                                deletableProxies.Add(versionProxy);
                            }

                            if (version != null && version
                                    .GetConnectedItems(type.VersionType)
                                    .AllExisting(i => i.OriginKey == proxy.Id))
                            {
                                deletableProxies.Add(versionProxy);
                            }
                        }
                    }
                }
                else if (type.IsVersionEntity(proxy.PrimaryEntity) && type.SupportsVersions)
                {
                    // Version proxies are deleted if
                    // - version is deletable
                    // - element is deletable
                    IItem element = releaseCycleBehaviour.GetElementContainer(proxy.PrimaryEntity);
                    ProxyBase elementProxy = Evvitor.Base.Framework.BusinessObjects.ProxyBase.Get(token.Context, element);
                    bool elementDeletable = this.CanRemove(token, elementProxy);
                    if (this.CanRemove(token, proxy) || elementDeletable)
                    {
                        deletableProxies.Add(proxy);
                        if (elementDeletable)
                        {
                            if (element is IDiagram elementDiagram && elementDiagram
                                    .GetLinkedItems()
                                    .AllExisting(i => type.IsVersionEntity(i) && i.OriginKey == proxy.Id))
                            {
                                deletableProxies.Add(elementProxy);
                            }

                            if (element != null && element
                                    .GetConnectedItems(type.VersionType)
                                    .AllExisting(i => i.OriginKey == proxy.Id))
                            {
                                deletableProxies.Add(elementProxy);
                            }
                        }
                    }
                }
                else
                {
                    // Types whose proxy is neither a container nor a version entity fall back to
                    // their own CanRemove.
                    if (CanRemove(token, proxy))
                    {
                        deletableProxies.Add(proxy);
                    }
                }
            }

            return deletableProxies;
        }

        /// <summary>
        /// Get parent proxy for given proxy.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>The proxy or null if proxy is root.</returns>
        protected virtual ProxyBase GetElementContainerProxy(ContextToken token, ProxyBase proxy)
        {
            if (token == null)
            {
                throw new ParameterException("token", "GetElementContainerProxy");
            }

            if (proxy == null)
            {
                throw new ParameterException("proxy", "GetElementContainerProxy");
            }

            ReleaseCycleBehaviourBase releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                return null;
            }

            IItem element = releaseCycleBehaviour.GetElementContainer(proxy.PrimaryEntity);
            if (element == null)
            {
                return null;
            }

            // The parent is resolved from the element container's origin key, so a proxy without a
            // release behaviour or container is treated as a root.
            return this.GetProxy(token, element.OriginKey);
        }

        protected IEnumerable<IEntity> GetEntitiesToDelete(ContextToken token, ProxyBase proxy, IEnumerable<IEntity> entitiesToKeep = null)
        {
            if (token == null)
            {
                throw new ParameterException("token", "GetEntitiesToDelete");
            }

            if (proxy == null)
            {
                throw new ParameterException("proxy", "GetEntitiesToDelete");
            }

            // A null keep-list is treated as empty so Except can run on it below.
            entitiesToKeep = entitiesToKeep ?? Enumerable.Empty<IEntity>();

            var entities = new HashSet<IEntity> { proxy.PrimaryEntity };
            entities.UnionWith(proxy.SecondaryEntities);

            // SYS items may not be deleted or released
            if (entities.Any(e => e is IItem item && item.Kind == ItemKind.SYS))
                return entities.Distinct();

            // This reads the release behaviour from this data source's Context, not from the
            // token's context as the other methods do.
            ReleaseCycleBehaviourBase releaseCycleBehaviour = Context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                LoggingUtility.LogError(EventLog, 0, "No ReleaseBehaviour available in ProxyBase.GetEntitiesToDelete");
                return entities;
            }

            IItem item1 = proxy.GetMappedItem();

            // As a consequence of the refactorings for code duplication AssociationBehaviour.EnsureAssociationDiagram started
            // to actually create association diagrams (before it created temp diagrams unless we dragged/dropped an element to the
            // diagram. Deletion of an association may thus result in deletion of association diagrams. If there are still association 
            // diagrams around explicitly created by user this may confuse the system. So we may only delete association diagram (as 
            // we are removing the association) if the association diagram contains no explicitly created association diagram.
            if (item1 != null)
            {
                entities.Add(item1);
                // Diagrams the caller asks to keep are removed before their content is collected,
                // so their content is not gathered here either.
                var diagramsToDelete = GetLinkedDiagramsToDelete(releaseCycleBehaviour, item1).Except(entitiesToKeep).OfType<IDiagram>();
                entities.UnionWith(diagramsToDelete);

                foreach (var item in diagramsToDelete)
                {
                    entities.UnionWith(DiagramHelper.GetDiagramContentToDelete(item));
                }

                //support is contained inside an item's collection, that's why we need an item proxy and not a shape proxy
                //attention: we must not execute this logic on shapes since a shape may have multiple connections and healing would reconnect them
                //this is exactly what we do not want. So avoid this menu command (clean-function only works on shapes) and delete these connections
                //manually.
                entities.UnionWith(item1.GetSourceItems().Where(
                                       i => i != null && i.Kind == ItemKind.CXN && i.GetTargetItems().One()));
                entities.UnionWith(item1.GetTargetItems().Where(
                                       i => i != null && i.Kind == ItemKind.CXN && i.GetSourceItems().One()));
                // Every shape of the item is deleted along with its corona entities instead of
                // relying on a clean of the shape collection.
                foreach (var shape in item1.GetShapes())
                {
                    //corona shapes are contained in shape collection, therefore we must not do a targeted "clean",
                    //we have to delete all shapes by ourselves
                    entities.Add(shape);
                    entities.UnionWith(ShapeUtility.GetCoronaEntitiesToDelete(shape));
                }

                // Association and release cycle diagrams of the item go with it, together with
                // their diagram content.
                if (item1.TryGetAssociationDiagram(out var associationDiagram))
                {
                    entities.Add(associationDiagram);
                    entities.UnionWith(DiagramHelper.GetDiagramContentToDelete(associationDiagram));
                }

                if (item1.TryGetReleaseCycleDiagram(out var releaseCycleDiagram))
                {
                    entities.Add(releaseCycleDiagram);
                    entities.UnionWith(DiagramHelper.GetDiagramContentToDelete(releaseCycleDiagram));
                }
            }

            // A proxy may map to a diagram as well as an item, and both sets of dependants are
            // collected into the same set.
            var diagram = proxy.GetMappedDiagram();
            if (diagram != null)
            {
                entities.Add(diagram);
                entities.UnionWith(DiagramHelper.GetDiagramContentToDelete(diagram));

                if (diagram.TryGetAssociationDiagram(out var associationDiagram))
                {
                    entities.Add(associationDiagram);
                    entities.UnionWith(DiagramHelper.GetDiagramContentToDelete(associationDiagram));
                }

                if (diagram.TryGetReleaseCycleDiagram(out var releaseCycleDiagram))
                {
                    entities.Add(releaseCycleDiagram);
                    entities.UnionWith(DiagramHelper.GetDiagramContentToDelete(releaseCycleDiagram));
                }
            }

            if (proxy.DefiningShape != null)
            {
                entities.UnionWith(ShapeUtility.GetCoronaShapes(proxy.DefiningShape));
                // This changes structure-building connections right away while the entities are
                // being collected, not when the returned set is deleted.
                ShapeUtility.DeleteAndHealStructureBuildingConnections(proxy.DefiningShape);
            }

            return entities;
        }

        /// <summary>
        /// Gets the hierarchical element relation type for parent and child account (if defined).
        /// </summary>
        /// <param name="parent">The parent proxy.</param>
        /// <param name="child">The child proxy.</param>
        /// <param name="token">The context token or null.</param>
        /// <returns>HierarchicalElementRelationType.</returns>
        protected HierarchicalElementRelationType GetHierarchicalRelationType(
            ProxyBase parent, ProxyBase child, ContextToken token = null)
        {
            // Without a token the data source's own relation types are used; with a token the
            // facet type's ordered list is used, empty when that list is null.
            var relationTypes = token == null ?
                this.GetHierarchicalElementRelationTypes() :
                token.FacetView.FacetType.OrderedHierarchicalElementRelationTypes
                ?? Enumerable.Empty<HierarchicalElementRelationType>();

            HierarchicalElementRelationType relationType = relationTypes
                .FirstOrDefault(t => t.ParentPrimaryType == parent.PrimaryEntity.Type &&
                    t.ChildPrimaryType == child.PrimaryEntity.Type);

            // try should we use the containers for determining the relation type
            if (relationType == null)
            {
                if (Context?.Behaviours?.ReleaseBehaviour != null)
                {
                    ReleaseCycleBehaviourBase rcb = this.Context.Behaviours.ReleaseBehaviour;
                    // A second pass also lets each side match through its element container's
                    // type, so versions and variants inherit the relation type defined for their
                    // element; an exact type match from the first pass wins.
                    relationType = relationTypes
                        .FirstOrDefault(t =>
                                        (t.ParentPrimaryType == parent.PrimaryEntity.Type ||
                                         t.ParentPrimaryType == rcb.GetElementContainer(parent.PrimaryEntity)?.Type) &&
                                        (t.ChildPrimaryType == child.PrimaryEntity.Type ||
                                         t.ChildPrimaryType == rcb.GetElementContainer(child.PrimaryEntity)?.Type));
                }
            }

            // Null when neither the exact types nor the container types match any relation type.
            return relationType;
        }

        /// <summary>
        /// Get a specific hierarchy by a context token.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>The storage name of the hierarchy to use.</returns>
        protected string GetHierarchyName(ContextToken token)
        {
            // When a facet view is hierarchical, the entry in the Structure properties determines
            // which hierarchy is used for that facet view. If it is not hierarchical, there is
            // no need to set the Structure properties, thus do not query them at all
            if (!token.FacetView.IsHierarchical)
            {
                // Only a warning: the facet type name is still returned for a non hierarchical
                // view.
                LoggingUtility.LogWarning(
                    EventLog,
                    0,
                    $"Requesting hierarchy name for non hierarchical facet view " +
                    $"{token.Facet.Type.Name}.{token.FacetView.Key}");
            }

            // An empty string stands in when the facet type has no name.
            return token.Facet.Type.Name ?? "";
        }

        /// <summary>
        /// Gets the inserable dynamic types.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns></returns>
        protected virtual IDictionary<CandidateDirection, IEnumerable<IType>> GetInsertableDynamicTypesInternal(ContextToken token, ProxyBase proxy)
        {
            // Empty default; subclasses that support inserting dynamic types override this.
            return new Dictionary<CandidateDirection, IEnumerable<IType>>();
        }

        /// <summary>
        /// Gets inertiable static types.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="editPermissionsRequired">true if edit permissions required.</param>
        /// <param name="creationPermissionsRequired">true if creation permissions required.</param>
        /// <returns>Disctionary with path as key and candiates as values.</returns>
        protected virtual IDictionary<string, IEnumerable<IType>> GetInsertableStaticTypesInternal(
            ContextToken token, bool editPermissionsRequired, bool creationPermissionsRequired)
        {
            // Empty default, keyed by path, for subclasses offering static insertable types.
            return new Dictionary<string, IEnumerable<IType>>();
        }

        /// <summary>
        /// Gets the navigation proxies.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns></returns>
        protected virtual IEnumerable<ProxyBase> GetNavigationProxiesInternal(ContextToken token, ProxyBase proxy)
        {
            // By default navigating a proxy yields only the proxy itself.
            return proxy.YieldThis();
        }

        /// <summary>
        /// Get parent proxy for given proxy.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns>The proxy or null if proxy is root.</returns>
        protected virtual ProxyBase GetParentProxyInternal(ContextToken token, ProxyBase proxy)
        {
            // By default every proxy is a root.
            return null;
        }

        /// <summary>
        /// Gets the top path node including all requested inbetween path nodes
        /// to display the given proxie's path.
        /// </summary>
        /// <param name="token">The token</param>
        /// <param name="proxy">The proxy to display</param>
        /// <returns>The top path node</returns>
        protected ProxyBase GetPathRootProxy(ContextToken token, ProxyBase proxy)
        {
            // Non hierarchical views have no path, so the proxy is its own root even when it is
            // null.
            if (!token.FacetView.DataSource.IsHierarchical)
            {
                return proxy;
            }

            if (proxy == null)
            {
                return null;
            }

            IReadonlyStorageHierarchy hierarchy = token.Context.Storage.GetHierarchy();

            IEntity item = proxy.PrimaryEntity;
            // Release cycle members with an element container are placed in the hierarchy by that
            // container, so the root is searched from the container; a missing container is
            // treated as an error.
            if (token.Context.Behaviours.ReleaseBehaviour != null &&
                    token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(
                    proxy.PrimaryEntityType.Key, out var releaseType) &&
                    releaseType.HasElementContainerType)
            {
                item = token.Context.Behaviours.ReleaseBehaviour.GetElementContainer(proxy.PrimaryEntity) ??
                    throw new InvalidOperationException("Element container expected, but was null.");
            }

            // Only the first key of the root path is used as the top node.
            IPrimaryKey c = hierarchy.GetRootPathEntityPrimaryKeys(item.PrimaryKey, GetHierarchyName(token)).FirstOrDefault();
            IEntity entity;
            if (c == null || (entity = c.Load() as IEntity) == null)
            {
                // Could not find root node for proxy. Should not happen, but treat this case as if there is no displayable root node.
                // Return the proxy itself if it is a structire node. This happens e.g. for new items, which are determined as structure nodes.
                return (proxy.IsStructureNode || (token.FacetView.Structure?.Nodes).IsEmpty()) ? proxy : null;
            }

            ProxyBase proxy2 = this.GetProxy(token, entity.OriginKey);
            // The root found must itself be a structure node unless the view has no structure
            // nodes, else null is returned.
            return proxy2 != null && (proxy2.IsStructureNode || (token.FacetView.Structure?.Nodes).IsEmpty()) ? proxy2 : null;
        }

        /// <summary>
        /// Gets the proxies internal.
        /// </summary>
        /// <param name="token">The token to define context of retrieval.</param>
        /// <param name="proxy">The parent proxy the retrieval is performed on.</param>
        /// <param name="paging">The paging options (0-based page index) or null.</param>
        /// <param name="sorting">The sorting attributes to apply or null if DefaultSort() should be used.</param>
        /// <param name="filter">The filter to apply to proxies or null.</param>
        /// <param name="lastVersionStrategy">
        /// The method how we tell which version of the history entity we retrieve. The strategy
        /// can be DetectFromRole in which case current/last version will be retrieved for current and consolidated roles
        /// and the exact timestamp version for when navigated - refer to the role in the timepoint dialog.
        /// The can be ForceCurrentOrLast in which case we will only show the data for current/last version
        /// regardless of the role.
        /// </param>
        /// <returns>Sequence of proxies.</returns>
        protected virtual IEnumerable<ProxyBase> GetProxiesInternal(
            ContextToken token,
            ProxyBase proxy,
            Paging paging,
            IEnumerable<OrderByAttribute> sorting,
            ViewFilter filter,
            LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            // Empty default so data sources without own retrieval return no proxies.
            return Enumerable.Empty<ProxyBase>();
        }

        /// <summary>
        /// Gets the proxy internal.
        /// </summary>
        /// <param name="token">The token to define context of retrieval.</param>
        /// <param name="id">The id to find proxy for.</param>
        /// <returns>Proxy for given id or null if proxy could not be found.</returns>
        protected virtual ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            // Null by default, meaning the id is not found.
            return null;
        }
        #endregion
    }
}
