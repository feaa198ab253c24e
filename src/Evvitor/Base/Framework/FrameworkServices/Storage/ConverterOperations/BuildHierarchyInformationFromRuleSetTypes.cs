/*
 * Builds parent/child hierarchy relations and root nodes from the rule set's facet types and
 * writes them into a storage. Run always first collects two deduplicated sets. One holds
 * HierarchyRelation records with parent and child types mapped according to each relation's
 * primary mapping kind. The other holds RootNode records taken from root element nodes in facet
 * view structures. A storage that reports support for the dedicated command receives both sets in
 * one call; otherwise UpdateHierarchyManually resolves each child's parent through
 * FindParentEntity and its mapping-specific helpers and updates the storage entry by entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using JetBrains.Annotations;
using static Evvitor.LinqUtility;
using static Evvitor.StorageFindEntitiesUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class BuildHierarchyInformationFromRuleSetTypes : CustomStorageOperationBase
    {
        /// <summary>
        /// Supplies the rule set, rules, method, behaviours and the storage used for loading root
        /// entities; every helper reads from it.
        /// </summary>
        private readonly IContext _context;

        public BuildHierarchyInformationFromRuleSetTypes([NotNull] IContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Type mapping happens before the storage branch, so a type that cannot be mapped throws
        /// InvalidOperationException from FillHierarchyRelationsAndRootElements even when the
        /// storage would handle the command itself.
        /// </summary>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var ruleSet = _context.RuleSet;
            var orderedFacetTypes = ruleSet.OrderedFacetTypes;
            // Only facets with at least one hierarchical relation type contribute relations; root
            // nodes are gathered only from these facets too.
            var facetTypesWithHierarchies = orderedFacetTypes.Where(f => f.OrderedHierarchicalElementRelationTypes.IsNotEmpty());

            // HashSets rely on the value equality of HierarchyRelation and RootNode, so identical
            // records from different relation types or views collapse into one.
            var hierarchyRelations = new HashSet<HierarchyRelation>();
            var rootElements = new HashSet<RootNode>();
            FillHierarchyRelationsAndRootElements(facetTypesWithHierarchies, hierarchyRelations, rootElements);

            var query = new EntityQuerySupport();
            bool res = false;
            // The support query must succeed and list the command interface; if either part fails,
            // the slower per-entity path is used instead.
            if (storage.Execute(query) && query.SupportedCommandTypes.Contains(typeof(IBuildHierarchyInformationFromRuleSetTypesCommand)))
            {
                IBuildHierarchyInformationFromRuleSetTypesCommand command =
                    new BuildHierarchyInformationFromRuleSetTypesCommand(hierarchyRelations, rootElements);
                res = storage.Execute(command);

            }
            else
            {
                // The manual path returns true if at least one UpdateHierarchy call returned true,
                // and false when both sets are empty.
                res = UpdateHierarchyManually(storage, hierarchyRelations, rootElements);
            }

            return res;
        }

        /// <summary>
        /// Looks both type strings up in the facet chosen for the first one and compares the
        /// resolved element types. It returns false when either string is unknown in that facet, so
        /// a type that only belongs to another facet never matches.
        /// </summary>
        private bool CompareElementTypesByTypeString(
            string typeString,
            string otherTypeString)
        {
            if (_context.Rules.DetermineFacetByEntityType(typeString).Type.ElementTypesByTypeString.TryGetValue(typeString, out var elementType) &&
                _context.Rules.DetermineFacetByEntityType(typeString).Type.ElementTypesByTypeString.TryGetValue(otherTypeString, out var otherElementType))
            {
                return elementType.Equals(otherElementType);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Fills both sets in place; the caller owns them and reads them afterwards.
        /// </summary>
        private void FillHierarchyRelationsAndRootElements(
            IEnumerable<FacetType> facets,
            HashSet<HierarchyRelation> hierarchyRelations,
            HashSet<RootNode> rootElements)
        {
            foreach (var facet in facets)
            {
                // The facet name doubles as the hierarchy name used by the storage for every
                // relation and root node of this facet.
                var hierarchyName = facet.Name;
                foreach (var relationType in facet.OrderedHierarchicalElementRelationTypes)
                {
                    // GetMappedTypes returns the direction flag and yields the mapped types
                    // through out parameters; it throws if the parent or child type has no
                    // mapping.
                    var isFromParentToChild = GetMappedTypes(
                        relationType,
                        out var mappedParentType,
                        out var mappedChildType,
                        out var mappingType,
                        out var mappingTypeString);

                    // RelationType is stored for the manual path but is not part of equality, so
                    // when two relation types produce equal records, the first one added is the
                    // one kept.
                    hierarchyRelations.Add(new HierarchyRelation
                    {
                        HierarchyName = hierarchyName,
                        ParentType = relationType.ParentPrimaryType,
                        MappedParentType = mappedParentType,
                        ChildType = relationType.ChildPrimaryType,
                        MappedChildType = mappedChildType,
                        MappingType = mappingType,
                        MappingTypeString = mappingTypeString,
                        IsFromParentToChild = isFromParentToChild,
                        RelationType = relationType
                    });
                }

                // handle root shapes in diagrams
                foreach (var elementKey in facet.OrderedFacetViews
                    .Where(v => v.Structure?.Nodes?.OfType<RootElementNode>().IsNotEmpty() == true)
                    .SelectMany(v => v.Structure.Nodes.OfType<RootElementNode>())
                    .Select(x => x.EntityKey))
                {
                    // Loads through the context's storage, not through the storage passed to Run.
                    var entity = StorageUtility.LoadByOriginKey<IEntity>(_context.Storage, elementKey);

                    var key = elementKey;
                    // For a version entity, the hierarchy is keyed by its element container,
                    // falling back to the entity itself when it has no container; entities that
                    // are not found or are not versions keep the key from the view.
                    if (entity != null && _context.Behaviours.ReleaseBehaviour.IsVersionEntity(entity))
                    {
                        var container = _context.Behaviours.ReleaseBehaviour.GetElementContainer(entity);
                        key = (container ?? entity).OriginKey;
                    }
                    rootElements.Add(new RootNode
                    {
                        HierarchyName = hierarchyName,
                        RootNodeOriginKey = key
                    });
                }
            }
        }

        /// <summary>
        /// Dispatches on the relation's primary mapping type and returns the parent entity for the
        /// child, or null when the child does not match the relation or no parent is found. A null
        /// result is passed straight to UpdateHierarchy by the caller.
        /// </summary>
        private IEntity FindParentEntity(
            IEntity child,
            HierarchicalElementRelationType relationType)
        {
            // The proxy gives uniform access to the child's primary entity, mapped item,
            // hierarchical shape and attributes whatever entity kind the child is.
            var proxy = ProxyBase.Get(_context, child);
            var currentMapping = relationType.PrimaryMapping.Type;
            switch (currentMapping)
            {
                case RelationMappingType.ContainerToItemConnection:
                    return GetParentFromContainerToItemConnection(relationType, proxy);

                case RelationMappingType.ItemToContainerConnection:
                    return GetParentFromItemToContainerConnection(relationType, proxy);

                case RelationMappingType.ContainerToContainerConnection:

                    var releaseCycleBehaviour = _context.Behaviours.ReleaseBehaviour;

                    // Here the child is expected to be a release-cycle element whose container
                    // takes part in the container-to-container connection.
                    var container = releaseCycleBehaviour.GetElementContainer(proxy.PrimaryEntity);
                    if (container == null)
                    {
                        return null;
                    }

                    var containerType = releaseCycleBehaviour.GetReleaseCycleElementType(relationType.ChildPrimaryType)?.ElementContainerType;
                    // Rejects children whose container is not of the container type configured for
                    // the relation's child type, so another relation's entities are not linked by
                    // mistake.
                    if (containerType == null || containerType != container.Type)
                    {
                        return null;
                    }

                    return GetParentEntityForContainerToContainerConnectionMappedRelation(container, relationType);

                case RelationMappingType.Item:
                    // Item mapping applies only to children whose primary type is exactly the
                    // relation's child type.
                    if (relationType.ChildPrimaryType != proxy.PrimaryEntity.Type)
                    {
                        return null;
                    }

                    // The parent is found by walking connections from the child's mapped item.
                    var item = proxy.GetMappedItem();
                    if (item == null)
                    {
                        return null;
                    }

                    return GetParentEntityForItemMappedRelation(item, relationType);

                case RelationMappingType.Shape:
                    if (relationType.ChildPrimaryType != proxy.PrimaryEntity.Type)
                    {
                        return null;
                    }

                    // A child with a hierarchical shape placed on a diagram has that diagram as
                    // its parent.
                    var hostDiagram = proxy.HierarchicalShape?.Diagram;
                    if (hostDiagram == null)
                    {
                        // Handle standalone hierarchical elements
                        var childItem = proxy.GetMappedItem();
                        if (childItem == null)
                        {
                            return null;
                        }

                        // Without a host diagram, the first shape of the mapped item with the
                        // mapping's entity type that lies on a diagram of the parent type supplies
                        // the parent diagram.
                        var parentShape = childItem.GetShapes(relationType.RelationMapping.EntityTypeString)
                            .FirstOrDefault(s => relationType.ParentPrimaryType == s.Diagram.Type);
                        if (parentShape == null)
                        {
                            return null;
                        }

                        hostDiagram = parentShape.Diagram;
                    }
                    return hostDiagram;

                case RelationMappingType.ContainerShape:
                    return GetParentEntityForContainerShapeMappedRelation(proxy, relationType);

                case RelationMappingType.Link:
                    return GetParentEntityForLink(relationType, proxy);

                case RelationMappingType.Attribute:
                    return GetParentEntityForAttribute(relationType, proxy);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolves the entity type to search for in storage: the element container type when the
        /// child type is a release-cycle element type, otherwise the child primary type itself.
        /// </summary>
        private string GetChildType(HierarchicalElementRelationType relationType)
        {
            var releaseCycleBehaviour = _context.Behaviours.ReleaseBehaviour;
            var childContainer = releaseCycleBehaviour.GetReleaseCycleElementType(relationType.ChildPrimaryType)?.ElementContainerType;
            return childContainer ?? relationType.ChildPrimaryType;
        }

        /// <summary>
        /// Maps the child type by mapping kind: container-based kinds map to the release-cycle
        /// container type, while item, shape and container-to-item connection kinds map to an item
        /// type. Any other kind keeps the type unchanged.
        /// </summary>
        private string GetMappedChildType(
                                        string type,
                                        RelationMapping mapping)
    {
        switch (mapping.Type)
        {
            case RelationMappingType.ContainerToContainerConnection:
            case RelationMappingType.ContainerShape:
            case RelationMappingType.ItemToContainerConnection:
                return GetMappedContainerType(type);
            case RelationMappingType.Item:
            case RelationMappingType.Shape:
            case RelationMappingType.ContainerToItemConnection:
                return GetMappedItemType(type);
            default:
                return type;
        }
    }

        /// <summary>
        /// Throws when the type is not a release-cycle element type or has no element container
        /// type.
        /// </summary>
        private string GetMappedContainerType(string type)
    {
        if (!_context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(type, out var cycleElementType) ||
            !cycleElementType.HasElementContainerType)
        {
            throw new InvalidOperationException("No release cycle element type or missing element container type for the parent type: " + type);
        }
        return cycleElementType.ElementContainerType;
    }

        /// <summary>
        /// Throws when the method defines no diagram type for the given type; otherwise the diagram
        /// type's key is returned.
        /// </summary>
        private string GetMappedDiagramType(string type)
    {
        if (!MethodHelper.TryFindDiagramType(_context.Method, type, out var diagramType))
        {
            throw new InvalidOperationException("No diagram type for the parent type: " + type);
        }
        return diagramType.Key;
    }

        /// <summary>
        /// Tries three ways in order. If the type is itself an item type, its key is returned.
        /// Otherwise the key of the element type's first mapping whose entity type is IItem is
        /// returned. Otherwise the item type of its release-cycle container is returned. Each
        /// failing step that leaves nothing to try throws.
        /// </summary>
        private string GetMappedItemType(string type)
    {
        if (MethodHelper.TryFindEntityType(_context.Method, type, out var entityType))
        {
            if (entityType is IItemType)
            {
                return entityType.Key;
            }

            if (_context.RuleSet.TryGetElementType(type, out var hierarchicalTypeInformation))
            {
                // Mappings are checked for any IItem entry first so that First below cannot throw.
                if (hierarchicalTypeInformation.Mappings.Any(m => m.Value.EntityType == typeof(IItem)))
                {
                    return hierarchicalTypeInformation.Mappings.First(m => m.Value.EntityType == typeof(IItem)).Key;
                }
            }

            // Handle root container elements
            if (!_context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(type, out var cycleElementType))
            {
                throw new InvalidOperationException("No release cycle element type for the parent type: " + type);
            }

            if (!MethodHelper.TryFindItemType(_context.Method, cycleElementType.ElementContainerType, out var itemType))
            {
                throw new InvalidOperationException("No mapped container item type for the parent type: " + type);
            }

            return itemType.Key;
        }
        else
        {
            throw new InvalidOperationException("No entity type for the parent type: " + type);
        }
    }

        /// <summary>
        /// Maps the parent type by mapping kind. Container-to-container and container-to-item
        /// connections map it to the container type, item and item-to-container to an item type,
        /// and shape and container shape to a diagram type. Any other kind keeps the type
        /// unchanged.
        /// </summary>
        private string GetMappedParentType(
                                            string type,
                                            RelationMapping mapping)
    {
        switch (mapping.Type)
        {
            case RelationMappingType.ContainerToContainerConnection:
            case RelationMappingType.ContainerToItemConnection:
                return GetMappedContainerType(type);

            case RelationMappingType.Item:
            case RelationMappingType.ItemToContainerConnection:
                return GetMappedItemType(type);
            case RelationMappingType.Shape:
            case RelationMappingType.ContainerShape:
                return GetMappedDiagramType(type);

            default:
                return type;
        }
    }

        /// <summary>
        /// Returns true for every direction except FromChildToParent, so any other direction value
        /// is treated as parent-to-child.
        /// </summary>
        private bool GetMappedTypes(
            HierarchicalElementRelationType relationType,
            out string parentType,
            out string childType,
            out RelationMappingType relationMappingType,
            out string relationMappingTypeString)
        {
            parentType = GetMappedParentType(relationType.ParentPrimaryType, relationType.PrimaryMapping);
            childType = GetMappedChildType(relationType.ChildPrimaryType, relationType.PrimaryMapping);
            relationMappingType = relationType.PrimaryMapping.Type;
            relationMappingTypeString = relationType.PrimaryMapping.EntityTypeString;
            return relationType.CxnDirection != CxnDirection.FromChildToParent;
        }

        /// <summary>
        /// The attribute named by the mapping's entity type string holds the parent's origin key; a
        /// value that is not a string becomes null before loading.
        /// </summary>
        private IEntity GetParentEntityForAttribute(
            [NotNull] HierarchicalElementRelationType relationType,
            [NotNull] ProxyBase proxy)
        {
            if (relationType.ChildPrimaryType != proxy.PrimaryEntity.Type)
            {
                return null;
            }

            var parentEntityOriginKey = proxy.GetAttributeValue(
                relationType.PrimaryMapping.EntityTypeString,
                System.Globalization.CultureInfo.InvariantCulture) as string;
            var parentEntity = StorageUtility.LoadByOriginKey<IEntity>(_context.Storage, parentEntityOriginKey);
            // The loaded entity counts only if its element type equals the relation's parent
            // element type.
            if (parentEntity != null && CompareElementTypesByTypeString(parentEntity.Type, relationType.ParentPrimaryType))
            {
                return parentEntity;
            }

            return null;
        }

        /// <summary>
        /// Finds the parent diagram through shapes of the child's container rather than of the
        /// child itself.
        /// </summary>
        private IEntity GetParentEntityForContainerShapeMappedRelation(
            ProxyBase child,
            HierarchicalElementRelationType relationType)
        {
            var releaseCycleBehaviour = _context.Behaviours.ReleaseBehaviour;

            // Null-conditional accesses let a null child or relation simply lead to no container
            // or no element type and a null result.
            var container = releaseCycleBehaviour.GetElementContainer(child?.PrimaryEntity);
            if (container == null ||
                !releaseCycleBehaviour.TryGetReleaseCycleElementType(relationType?.ChildPrimaryType, out var elementType) ||
                elementType.ElementContainerType != container.Type)
            {
                return null;
            }

            // Here it is assumed that only one shape on a diagram corresponds to this item if there is a hierarchy relation to the item's container.
            // But in these cases the same hierarchy already should exist anyway (containers have no releases), so it's fine.
            return container.GetShapes()
                .Where(shape =>
                    shape.Diagram != null &&
                    !ShapeUtility.IsInterfaceShape(shape) &&
                    _context.Rules.DetermineFacetByEntityType(relationType.ParentPrimaryType).Type.ElementTypesByPrimaryType[relationType.ParentPrimaryType].Mappings.ContainsKey(shape.Diagram.Type))
                .Select(shape => shape.Diagram)
                .DistinctBy(diagram => diagram.PrimaryKey)
                .FirstOrDefault();
        }

        /// <summary>
        /// Walks two connection hops from the given item. The first hop goes to neighbours of the
        /// mapping's entity type, and the second goes from those to items matching the parent's
        /// container type, since the parent here is a container too.
        /// </summary>
        private IEntity GetParentEntityForContainerToContainerConnectionMappedRelation(
            IItem item,
            HierarchicalElementRelationType relationType)
        {
            var releaseCycleBehaviour = _context.Behaviours.ReleaseBehaviour;
            var parentPrimaryType = releaseCycleBehaviour.GetReleaseCycleElementType(relationType.ParentPrimaryType).ElementContainerType;

            Func<IItem, IEnumerable<IItem>> itemsGetter = null;
            switch (relationType.CxnDirection)
            {
                // For parent-to-child connections the child is the target, so the walk goes back
                // through source items; the reverse direction uses target items. Any other
                // direction yields no parent.
                case CxnDirection.FromParentToChild:
                    itemsGetter = child => child.GetSourceItems();
                    break;

                case CxnDirection.FromChildToParent:
                    itemsGetter = child => child.GetTargetItems();
                    break;
                default:
                    return null;
            }
            // Lazily evaluated: FirstOrDefault stops at the first matching parent, so with several
            // candidates the result depends on the storage's enumeration order.
            var parentItems = itemsGetter(item)
                .Where(c => c.Type == relationType.PrimaryMapping.EntityTypeString)
                .SelectMany(c => itemsGetter(c)
                    .Where(p => CompareElementTypesByTypeString(p.Type, parentPrimaryType)));

            return parentItems.FirstOrDefault();
        }

        /// <summary>
        /// Same two-hop walk as the container variant, but the second hop compares against the
        /// relation's parent primary type directly.
        /// </summary>
        private IEntity GetParentEntityForItemMappedRelation(IItem item, HierarchicalElementRelationType relationType)
        {
            Func<IItem, IEnumerable<IItem>> itemsGetter = null;
            switch (relationType.CxnDirection)
            {
                case CxnDirection.FromParentToChild:
                    itemsGetter = child => child.GetSourceItems();
                    break;

                case CxnDirection.FromChildToParent:
                    itemsGetter = child => child.GetTargetItems();
                    break;
                default:
                    return null;
            }
            var parentItems = itemsGetter(item)
                .Where(c => c.Type == relationType.PrimaryMapping.EntityTypeString)
                .SelectMany(c => itemsGetter(c)
                    .Where(p => CompareElementTypesByTypeString(p.Type, relationType.ParentPrimaryType)));

            return parentItems.FirstOrDefault();
        }

        /// <summary>
        /// Linked entities are searched in the opposite kind: items look at linked diagrams and
        /// diagrams at linked items. The first one whose element type matches the parent type is
        /// returned.
        /// </summary>
        private IEntity GetParentEntityForLink(HierarchicalElementRelationType relationType, ProxyBase proxy)
        {
            if (relationType.ChildPrimaryType != proxy.PrimaryEntity.Type)
            {
                return null;
            }

            Func<IEnumerable<IEntity>> linksGetter = null;
            switch (proxy.PrimaryEntity)
            {
                case IItem item:
                    linksGetter = () => item.GetLinkedDiagrams();
                    break;

                case IDiagram diagram:
                    linksGetter = () => diagram.GetLinkedItems();
                    break;

                default:
                    return null;
            }
            return linksGetter().FirstOrDefault(e => CompareElementTypesByTypeString(e.Type, relationType.ParentPrimaryType));
        }

        /// <summary>
        /// The child's mapped item starts the walk, and the parent is resolved as a container using
        /// the container-to-container helper.
        /// </summary>
        private IEntity GetParentFromContainerToItemConnection(
            HierarchicalElementRelationType relationType,
            ProxyBase proxy)
        {
            if (relationType.ChildPrimaryType != proxy.PrimaryEntity.Type)
            {
                return null;
            }

            var item = proxy.GetMappedItem();
            if (item == null)
            {
                return null;
            }

            return GetParentEntityForContainerToContainerConnectionMappedRelation(item, relationType);
        }

        /// <summary>
        /// Unlike the other helpers, no child type check is made on the proxy. The child's
        /// container must instead match the configured container type, and the walk then starts
        /// from that container with the item-mapped helper.
        /// </summary>
        private IEntity GetParentFromItemToContainerConnection(HierarchicalElementRelationType relationType,
            ProxyBase proxy)
        {
            var releaseCycleBehaviour = _context.Behaviours.ReleaseBehaviour;
            var container = releaseCycleBehaviour.GetElementContainer(proxy.PrimaryEntity);
            if (container == null)
            {
                return null;
            }

            var containerType = releaseCycleBehaviour.GetReleaseCycleElementType(relationType.ChildPrimaryType)?.ElementContainerType;
            if (containerType == null || containerType != container.Type)
            {
                return null;
            }

            return GetParentEntityForItemMappedRelation(container, relationType);
        }

        /// <summary>
        /// Children that already have a parent in the hierarchy are left alone, so repeated runs
        /// only fill gaps; root elements, however, are re-sent every time.
        /// </summary>
        private bool UpdateHierarchyManually(
            IStorage storage,
            IEnumerable<HierarchyRelation> hierarchyRelations,
            IEnumerable<RootNode> rootElements)
        {
            bool res = false;
            foreach (var relation in hierarchyRelations)
            {
                var hierarchyName = relation.HierarchyName;
                // Version entities are represented by their containers, so the search targets the
                // container type when one is configured.
                var childType = GetChildType(relation.RelationType);
                // DetectFromRole lets the storage decide from its role which version of each
                // entity to return.
                var children = storage.FindEntities(
                    childType.YieldThis(),
                    lastVersionStrategy: LastVersionStrategy.DetectFromRole);

                foreach (var child in children)
                {
                    var existingParent = storage.GetParentEntity(child, hierarchyName);
                    if (existingParent == null)
                    {
                        var containerParent = FindParentEntity(child, relation.RelationType);
                        // The parent may be null when none was found; the result is passed through
                        // unchanged, and |= keeps res true once any update succeeded.
                        res |= storage.UpdateHierarchy(containerParent, child, hierarchyName);
                    }
                }
            }

            foreach (var rootElement in rootElements)
            {
                // A null parent marks the loaded entity as a root of the named hierarchy.
                res |= storage.UpdateHierarchy(
                    null,
                    StorageUtility.LoadByOriginKey<IEntity>(storage, rootElement.RootNodeOriginKey),
                    rootElement.HierarchyName);
            }
            return res;
        }

        /// <summary>
        /// Serializable value record describing one relation of a hierarchy; everything except
        /// RelationType is written as XML attributes and takes part in equality.
        /// </summary>
        public sealed class HierarchyRelation : IEquatable<HierarchyRelation>
        {
            [XmlAttribute]
            public string ChildType { get; set; }

            [XmlAttribute]
            public string HierarchyName { get; set; }

            [XmlAttribute]
            public bool IsFromParentToChild { get; set; }

            [XmlAttribute]
            public string MappedChildType { get; set; }

            [XmlAttribute]
            public string MappedParentType { get; set; }

            [XmlAttribute]
            public RelationMappingType MappingType { get; set; }

            [XmlAttribute]
            public string MappingTypeString { get; set; }

            [XmlAttribute]
            public string ParentType { get; set; }

            /// <summary>
            /// Excluded from XML and from equality and hashing, so it only carries the rule object
            /// to the manual path.
            /// </summary>
            [XmlIgnore]
            public HierarchicalElementRelationType RelationType { get; set; }

            /// <summary>
            /// Strings are compared with ==, which is ordinal and treats two nulls as equal,
            /// matching the null handling in GetHashCode.
            /// </summary>
            public bool Equals(HierarchyRelation other)
            {
                return other != null &&
                       other.ChildType == ChildType &&
                       other.HierarchyName == HierarchyName &&
                       other.IsFromParentToChild == IsFromParentToChild &&
                       other.MappedChildType == MappedChildType &&
                       other.MappedParentType == MappedParentType &&
                       other.MappingType == MappingType &&
                       other.MappingTypeString == MappingTypeString &&
                       other.ParentType == ParentType;
            }

            public override bool Equals(object obj)
            {
                return obj is HierarchyRelation other && Equals(other);
            }

            /// <summary>
            /// Seed 13 and multiplier 397 combine the same fields as Equals, with null strings
            /// contributing 0, and unchecked lets the products wrap instead of throwing on
            /// overflow.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = 13;
                    hashCode = (hashCode * 397) ^ (ChildType?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (HierarchyName?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ IsFromParentToChild.GetHashCode();
                    hashCode = (hashCode * 397) ^ (MappedChildType?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (MappedParentType?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ MappingType.GetHashCode();
                    hashCode = (hashCode * 397) ^ (MappingTypeString?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (ParentType?.GetHashCode() ?? 0);
                    return hashCode;
                }
            }
        }

        /// <summary>
        /// Identifies one root entity of a hierarchy by origin key and hierarchy name; equality
        /// uses both.
        /// </summary>
        public sealed class RootNode : IEquatable<RootNode>
        {
            [XmlAttribute]
            public string HierarchyName { get; set; }

            [XmlAttribute]
            public string RootNodeOriginKey { get; set; }

            public bool Equals(RootNode other)
            {
                return other != null &&
                       other.HierarchyName == HierarchyName &&
                       other.RootNodeOriginKey == RootNodeOriginKey;
            }

            public override bool Equals(object obj)
            {
                return obj is RootNode other && Equals(other);
            }

            /// <summary>
            /// For example, with both properties null: (13 * 397) ^ 0 = 5161, then 5161 * 397 ^ 0 =
            /// 2048917.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = 13;
                    hashCode = (hashCode * 397) ^ (HierarchyName?.GetHashCode() ?? 0);
                    hashCode = (hashCode * 397) ^ (RootNodeOriginKey?.GetHashCode() ?? 0);
                    return hashCode;
                }
            }
        }
    }
}
