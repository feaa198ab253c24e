/*
 * Collects the entities linked to a proxy through one hierarchical relation type, looking only one
 * level below the parent in the named hierarchy. The relation's primary mapping type picks how the
 * children are found: through the storage hierarchy of the entity, its mapped item or its element
 * container, through the shapes of its mapped diagram, or through an attribute query.
 * Container-based results are resolved to their last version with
 * `LastVersionStrategy.DetectFromRole`, and any that resolve to null are dropped. Each result is
 * wrapped in an `EntityWithRelation` that carries the relation type, so callers know which
 * relation produced it.
 */
using Evvitor;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    /// <summary>
    /// Default implementation of a facet view datasource that covers the default cases.
    /// </summary>
    public abstract partial class FacetViewDataSourceBase : IFacetViewDataSource
    {
        /// <summary>
        /// Returns an empty sequence when the user may not use the child element type, or when the
        /// chosen case's type checks fail. It throws for mapping types that no case handles.
        /// </summary>
        private IEnumerable<EntityWithRelation> GetRelatedEntities( ContextToken token, ProxyBase proxy, ReleaseCycleBehaviourBase releaseBehaviour, ApplicationLayerStorage storage, string hierarchyName, HierarchicalElementRelationType relationType)
        {
            ElementType childElementType;
            // If the facet has no element type for the child primary type, the permission check is
            // skipped and the lookup goes ahead.
            if (token.Facet.Type.ElementTypesByPrimaryType.TryGetValue(relationType.ChildPrimaryType, out childElementType))
            {
                // If we cannot use the child element type
                if (!UserUtility.IsValid(childElementType, token))
                {
                    return Enumerable.Empty<EntityWithRelation>();
                }
            }

            // Check if we need to adjust the proxies returned.
            switch (relationType.PrimaryMapping.Type)
            {
                // The parent's element container holds the child items directly. Children are read
                // only when that container's type equals the container type configured for the
                // parent type in the release cycle.
                case RelationMappingType.ContainerToItemConnection:
                    IItem primaryContainer = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
                    if (primaryContainer != null)
                    {
                        string primaryElementContainerType = releaseBehaviour.GetReleaseCycleElementType(relationType.ParentPrimaryType).ElementContainerType;
                        // For example, a container of one type checked against a configured type
                        // of another does not match, so control breaks out and the method returns
                        // an empty sequence.
                        if (primaryElementContainerType == primaryContainer.Type)
                        {
                            // This directly retrieves the items.
                            return storage.GetChildEntities(primaryContainer, hierarchyName, 1).Where( entity => entity.Type == relationType.ChildPrimaryType).Select( entity => ProxyBase.Get(token.Context, entity, null).GetMappedItem()).Select( item => new EntityWithRelation( item, relationType));
                        }
                    }
                    break;

                // The parent's mapped item holds the child containers. Each container is replaced
                // by its last version, and containers with no last version are removed.
                case RelationMappingType.ItemToContainerConnection:
                    IItem primaryItem = proxy.GetMappedItem();
                    // The mapped item must exist and have the parent primary type; otherwise the
                    // result is empty.
                    if (primaryItem != null && relationType.ParentPrimaryType == primaryItem.Type)
                    {
                        // Children are matched on the child type's container type, not on the
                        // child primary type itself.
                        string secondaryElementContainerType = releaseBehaviour.GetReleaseCycleElementType(relationType.ChildPrimaryType).ElementContainerType;
                        return storage.GetChildEntities(primaryItem, hierarchyName, 1)
                            .Where(entity => entity.Type == secondaryElementContainerType)
                            .Select(entity => releaseBehaviour.GetLastVersionEntity(entity, token, LastVersionStrategy.DetectFromRole))
                            .ExcludeNullValues()
                            .Select(element => new EntityWithRelation(element, relationType));
                    }
                    break;

                // Both sides are containers. The parent's container must match its configured
                // container type, and the children must match the child's configured container
                // type.
                case RelationMappingType.ContainerToContainerConnection:
                    IItem primaryConnection = releaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
                    if (primaryConnection != null)
                    {
                        string primaryElementConnectionContainerType = releaseBehaviour.GetReleaseCycleElementType(relationType.ParentPrimaryType).ElementContainerType;
                        if (primaryElementConnectionContainerType == primaryConnection.Type)
                        {
                            string childElementContainerType = releaseBehaviour.GetReleaseCycleElementType(relationType.ChildPrimaryType).ElementContainerType;
                            return storage.GetChildEntities(primaryConnection, hierarchyName, 1)
                                .Where(entity => entity.Type == childElementContainerType)
                                .Select(entity => releaseBehaviour.GetLastVersionEntity(entity, token, LastVersionStrategy.DetectFromRole))
                                .ExcludeNullValues()
                                .Select(element => new EntityWithRelation(element, relationType));
                        }
                    }
                    break;

                // Direct children of the mapped item are kept when their type equals the child
                // primary type. Each one is then turned into its own mapped item through a proxy.
                case RelationMappingType.Item:
                    if (relationType.ParentPrimaryType == proxy.PrimaryEntity.Type)
                    {
                        IItem item = proxy.GetMappedItem();
                        if (item != null)
                        {
                            return storage.GetChildEntities(item, hierarchyName, 1)
                                .Where(entity => entity.Type == relationType.ChildPrimaryType)
                                .Select(entity => ProxyBase.Get(token.Context, entity, null).GetMappedItem())
                                .Select(element => new EntityWithRelation(element, relationType));
                        }
                    }
                    break;

                // Reads the parent's mapped diagram. A shape counts only if it is active, has an
                // item, has the shape type from the mapping, and its item type matches the child
                // primary type. The shape itself, not its item, is wrapped.
                case RelationMappingType.Shape:
                    if (relationType.ParentPrimaryType == proxy.PrimaryEntity.Type)
                    {
                        IDiagram diagram = proxy.GetMappedDiagram();
                        if (diagram != null)
                        {
                            return diagram.GetShapes()
                                .Where(shape => shape.Item != null && shape.Type == relationType.PrimaryMapping.EntityTypeString && shape.IsActive &&CompareElementTypesByTypeString(shape.Item.Type,relationType.ChildPrimaryType))
                                .Select(entity => new EntityWithRelation(entity, relationType));
                        }
                    }
                    break;

                // Like the shape case, but the shape's item must match the child's container type.
                // The returned value is the item's last version, not the shape.
                case RelationMappingType.ContainerShape:
                    if (relationType.ParentPrimaryType == proxy.PrimaryEntity.Type)
                    {
                        IDiagram diagram = proxy.GetMappedDiagram();
                        // This is looked up before the diagram null check, so it runs even when
                        // the proxy has no diagram.
                        string childItemType = releaseBehaviour.GetReleaseCycleElementType(relationType.ChildPrimaryType).ElementContainerType;
                        if (diagram != null)
                        {
                            // Shapes without an item pass a null type into the comparison.
                            return diagram.GetShapes()
                                .Where(shape => shape.Type == relationType.PrimaryMapping.EntityTypeString && shape.IsActive && CompareElementTypesByTypeString(shape.Item?.Type,childItemType))
                                .Select(shape => shape.Item)
                                .Select(item => releaseBehaviour.GetLastVersionEntity(item, token, LastVersionStrategy.DetectFromRole))
                                .ExcludeNullValues()
                                .Select(entity => new EntityWithRelation(entity, relationType));
                        }
                    }
                    break;

                // Every direct child of the primary entity in the hierarchy is returned, with no
                // filter on type.
                case RelationMappingType.Link:
                    // We just do not want container-based links.
                    if (relationType.ParentPrimaryType == proxy.PrimaryEntity.Type)
                    {
                        return storage.GetChildEntities(proxy.PrimaryEntity, hierarchyName, 1)
                            .Select(entity => new EntityWithRelation(entity, relationType));
                    }
                    break;

                // Finds child-type entities whose attribute, named by the mapping's entity type
                // string, equals the proxy id. The search is limited to this hierarchy under the
                // primary entity and to elements the token's user may show.
                case RelationMappingType.Attribute:
                    if (relationType.ParentPrimaryType == proxy.PrimaryEntity.Type)
                    {
                        // To be able to use RetrieveCheckedOutReleaseableObjectsPolicy later on we have to use EntityViewQuery with EntityTypeStrings set prior execution
                        // the user must be specifically provided as the ViewAttributeFilter is fixed to be executed in the context of the application user
                        EntityViewQuery query = new EntityViewQuery(
                            orderByTypes: null,
                            typeStringFilter: StorageUtility.YieldThis(relationType.ChildPrimaryType),
                            attributeFilter: new ViewAttributeFilter(relationType.PrimaryMapping.EntityTypeString, proxy.Id, ViewAttributeFilter.ViewAttributeFilterOperator.Equals), culture: CultureInfo.InvariantCulture,
                            paging: null, contextToken: token, lastVersionStrategy: LastVersionStrategy.DetectFromRole,
                            permissionType: PermissionType.ShowElement, hierarchy: new Hierarchy { Parent = proxy.PrimaryEntity, Name = hierarchyName });
                        // When the query executes, its results are narrowed to types that match
                        // the child primary type. When it does not, the fallback returns all
                        // direct children without any type filter.
                        if (token.Context.Storage.Execute(query))
                        {
                            // Apply static scope and the Version Stage filter
                            return query.SearchResult
                                .Where(e => CompareElementTypesByTypeString(e.Type, relationType.ChildPrimaryType))
                                .CheckNull()
                                .Select(e => new EntityWithRelation(e, relationType));
                        }
                        else
                        {
                            //backward compatibility fallback
                            return storage.GetChildEntities(proxy.PrimaryEntity, hierarchyName, 1)
                                              .Select(e => new EntityWithRelation(e, relationType));
                        }
                    }
                    break;

                // Any mapping type that no case above handles ends the call with an exception
                // instead of giving an empty result.
                default:
                    throw new InvalidOperationException("Unknown relation type");
            }

            // Reached by the break of every case whose parent type, container or diagram check
            // fails.
            return Enumerable.Empty<EntityWithRelation>();
        }
    }
}
