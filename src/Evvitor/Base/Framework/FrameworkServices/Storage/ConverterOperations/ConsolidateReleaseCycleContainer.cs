/*
 * Merges duplicate release-cycle containers. When an element belongs to two or more containers of
 * the same kind and one of them is the current container, that container's members, links, shapes
 * and relations move onto another of those containers, and the current container is deleted. The
 * storage-wide Run collects every diagram and item whose type is a configured container type. It
 * consolidates version containers across all of them before element containers, then resets the
 * container origin keys on each collected entity. The single-entity Run does both consolidations
 * without the reset. Both kinds share Consolidate, which takes the two lookups built on
 * GetVersionContainers and GetElementContainers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

public class ConsolidateReleaseCycleContainer : CustomOperationBase
{
    public override bool Run(IStorage storage, ConverterOptions options)
    {
        // A storage without a release behaviour in its application layer context has nothing to
        // consolidate, so false is returned.
        var releaseBehaviour = storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)?.ReleaseBehaviour;
        if (releaseBehaviour == null)
        {
            return false;
        }

        // Get all release cycle container types
        var containerTypes = GetContainerTypes(storage, releaseBehaviour);
        var result = false;
        // Entities with a null Type are compared as an empty string, which GetContainerTypes never
        // adds, so such entities are never collected.
        var diagramsAndItems = storage.FindEntities(new[] { typeof(IDiagram), typeof(IItem) })
            .Where(e => containerTypes.Contains(e.Type ?? string.Empty)).ToList();

        // first, consolidate version containers, so they are correctly connected for element container consolidation
        foreach (var diagramOrItem in diagramsAndItems)
        {
            // Entities carrying the connection-master-entity attribute are skipped in every pass.
            if (diagramOrItem.GetAttribute("application/x-attribute.connection-master-entity",
                    CultureInfo.InvariantCulture) ==
                null &&
                ConsolidateVersionContainer(diagramOrItem, releaseBehaviour))
            {
                result = true;
            }
        }

        foreach (var diagramOrItem in diagramsAndItems)
        {
            if (diagramOrItem.GetAttribute("application/x-attribute.connection-master-entity",
                    CultureInfo.InvariantCulture) ==
                null &&
                ConsolidateElementContainer(diagramOrItem, releaseBehaviour))
            {
                result = true;
            }
        }

        // After consolidation, reset the ContainerOrigin attribute and OriginKey
        // This ensures that remaining containers don't appear as working copies
        foreach (var diagramOrItem in diagramsAndItems)
        {
            // The reset runs on every collected entity, whether or not it was consolidated.
            releaseBehaviour.ResetAllContainerOriginKeyAttributes(diagramOrItem);
        }

        // True when either pass merged at least one container.
        return result;
    }

    public override bool Run(IEntity entity, ConverterOptions options)
    {
        // A null entity yields a null release behaviour through the conditional access, so the
        // method returns false instead of throwing.
        var releaseBehaviour = entity?.Storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)
            ?.ReleaseBehaviour;
        if (releaseBehaviour == null)
        {
            return false;
        }

        var result = false;
        // Same exclusion as the storage-wide pass, checked before any work is done.
        if (entity.GetAttribute("application/x-attribute.connection-master-entity", CultureInfo.InvariantCulture) !=
            null)
        {
            return false;
        }

        // Version containers are handled before element containers, matching the storage-wide
        // order, but no origin keys are reset here.
        if (ConsolidateVersionContainer(entity, releaseBehaviour))
        {
            result = true;
        }

        if (ConsolidateElementContainer(entity, releaseBehaviour))
        {
            result = true;
        }

        return result;
    }

    /// <summary>
    /// For each member of the container, looks up every container of the same kind that holds it.
    /// Merging happens only when there are at least two such containers and the current one is
    /// among them. The members are listed once at the start, so deletions during the loop do not
    /// change what is visited.
    /// </summary>
    private bool Consolidate(
        IEntity container,
        Func<IEntity, IEnumerable<IEntity>> getElements,
        Func<IEntity, IEnumerable<IEntity>> getContainers,
        ReleaseCycleBehaviourBase releaseBehaviour)
    {
        var result = false;
        foreach (var element in getElements(container).ToList())
        {
            var containers = getContainers(element).ToList();
            if (!containers.IsEmpty() && !containers.One() && containers.Contains(container))
            {
                result = true;

                // The survivor is the first container in the list unless that is the current one,
                // in which case it is the second. Example: [C, A] with current C gives A, and [A,
                // C] also gives A.
                var master = containers[0]; 
                if (master.PrimaryKey.Equals(container.PrimaryKey))
                {
	                master = containers[1];
                }

                    // When the survivor is a diagram, newItem is null, so item connections, linked
                    // diagrams and the relation and shape moves below are skipped.
                    var newItem = master as IItem;
                foreach (var element2 in getElements(container).ToList())
                {
                    // Only members that the survivor does not already hold are transferred.
                    if (!getContainers(element2).Any(c => c.PrimaryKey.Equals(master.PrimaryKey)))
                    {
                        if (element2 is IItem moveItem)
                        {
                            if (newItem != null)
                            {
                                // connect the item to the item set
                                newItem.Connect(moveItem, out _, out _, out _, out _,
                                    cxnType => releaseBehaviour.ContainerRelationType.Equals(cxnType.Name),
                                    Direction.Both, false);
                            }

                            // Diagram-to-diagram merges carry over both the linked-item entry and
                            // every shape of the moved item.
                            if (master is IDiagram diagram && container is IDiagram diagram2)
                            {
                                if (diagram2.GetLinkedItems().Contains(moveItem))
                                {
                                    // copy the connection to the diagram set
                                    diagram.AddLinkedItem(moveItem);
                                }

                                foreach (var shape in diagram2.GetShapes().Where(s => moveItem.PrimaryKey.Equals(s.Item.PrimaryKey)))
                                {
                                    // copy shape to the new diagram
                                    var copy = shape.Storage.CopyTo(shape.Storage, shape, moveItem);
                                    copy.Diagram = diagram; // also set its diagram
                                }
                            }
                        }

                        // A member that is a diagram is linked to the surviving item instead of
                        // being connected.
                        if (element2 is IDiagram diagram3 && newItem != null)
                        {
                            newItem.AddLinkedDiagram(diagram3);
                        }
                    }
                }

                // The container's association diagram and release-cycle diagram are deleted
                // together with it.
                container.TryGetOrCreateAssociationDiagram(out var associatedDiagram);
                if (associatedDiagram != null)
                {
                    container.Storage.Delete(associatedDiagram.PrimaryKey);
                }

                container.TryGetOrCreateReleaseCycleDiagram(out var releaseCycleDiagram);
                if (releaseCycleDiagram != null)
                {
                    container.Storage.Delete(releaseCycleDiagram.PrimaryKey);
                }

                // move target items
                if (container is IItem item && newItem != null)
                {
                    foreach (var targetItem in item.GetTargetItems())
                    {
                        // Target items whose type equals the container relation type are deleted.
                        // All other targets have their source re-pointed from the old container to
                        // the survivor.
                        if (releaseBehaviour.ContainerRelationType.Equals(targetItem.Type))
                        {
                            container.Storage.Delete(targetItem.PrimaryKey);
                        }
                        else
                        {
                            targetItem.RemoveSourceItem(item);
                            targetItem.AddSourceItem(newItem);
                        }
                    }

                    // move source items
                    foreach (var sourceItem in item.GetSourceItems())
                    {
                        // Source relations are re-pointed the same way, with no type filter.
                        sourceItem.RemoveTargetItem(item);
                        sourceItem.AddTargetItem(newItem);
                    }

                    // move shapes
                    foreach (var shape in item.GetShapes().ToList())
                    {
                        // A shape moves only when the survivor has no shape on the same diagram,
                        // so one diagram never gets two shapes of the survivor.
                        if (!newItem.GetShapes().Where(s => s.DiagramKey.Equals(shape.DiagramKey)).IsNotEmpty())
                        {
                            shape.Item = newItem;
                        }
                    }
                }

                // The merged container is deleted last, after everything it held has been
                // re-pointed.
                container.Storage.Delete(container.PrimaryKey);
            }
        }

        return result;
    }

    /// <summary>
    /// Returns false for anything the release behaviour does not classify as an element container.
    /// </summary>
    private bool ConsolidateElementContainer(IEntity container, ReleaseCycleBehaviourBase releaseBehaviour)
    {
        if (!releaseBehaviour.IsElementContainer(container))
        {
            return false;
        }

        // when there are version containers, use those to search for the element containers
        Func<IEntity, IEnumerable<IEntity>> getElements = c => releaseBehaviour.GetVersionContainers(c);

        // when we don't have a version container, it can only mean that we don't use variants at all.
        // in that case there is only one version of each element container
        // so we need to find all elements of this container
        if (getElements(container).IsEmpty())
        {
            // Fallback used when the container has no version containers, as the comment above
            // explains.
            getElements = c => releaseBehaviour.GetSubjacentVersionEntities(c);
        }

        // GetElementContainers can return null; it is replaced by an empty sequence because
        // Consolidate calls ToList on the result.
        return Consolidate(container,
            getElements,
            e => GetElementContainers(e, releaseBehaviour) ?? Enumerable.Empty<IEntity>(),
            releaseBehaviour);
    }

    private bool ConsolidateVersionContainer(IEntity container, ReleaseCycleBehaviourBase releaseBehaviour)
    {
        // for version containers, we just need to look at all version entities this container privides
        // to find all version containers
        if (!releaseBehaviour.IsVersionContainer(container))
        {
            return false;
        }

        // GetVersionContainers returns empty for types without variants, so in that case no member
        // ever has two containers and nothing is merged.
        return Consolidate(container,
            c => releaseBehaviour.GetSubjacentVersionEntities(c),
            e => GetVersionContainers(e, releaseBehaviour),
            releaseBehaviour);
    }

    /// <summary>
    /// Collects the distinct non-empty element-container and version-container type names over all
    /// configured release-cycle types.
    /// </summary>
    private HashSet<string> GetContainerTypes(IStorage storage, ReleaseCycleBehaviourBase rcb)
    {
        var types = new HashSet<string>();
        foreach (var type in rcb.Types.Values)
        {
            if (!string.IsNullOrEmpty(type.ElementContainerType))
            {
                types.Add(type.ElementContainerType);
            }

            if (!string.IsNullOrEmpty(type.VersionContainerType))
            {
                types.Add(type.VersionContainerType);
            }
        }

        return types;
    }

    /// <summary>
    /// Maps an entity to the element containers it belongs to. It returns null, not empty, for a
    /// null entity, an unknown type, or a type without versions. An element container maps to
    /// itself. Other entities are resolved through connections, linked diagrams or shapes,
    /// depending on whether they are version containers or version entities and on whether variants
    /// are used.
    /// </summary>
    private IEnumerable<IEntity> GetElementContainers(IEntity entity, ReleaseCycleBehaviourBase rcb)
    {
        // returns all element containers belonging to the element version
        if (entity == null)
        {
            return null;
        }

        var type = rcb.GetReleaseCycleElementType(entity);

        if (type == null)
        {
            return null;
        }

        if (!type.SupportsVersions)
        {
            return null;
        }

        if (type.IsElementContainer(entity))
        {
            return entity.YieldThis();
        }

        // An item version container reaches its element containers through items connected via the
        // container relation type. Only one item is kept per OriginKey.
        if (type.IsVersionContainer(entity) && !(entity is IDiagram) && entity is IItem container)
        {
            // item container is the connected counterpart of the element container
            return container
                .GetConnectedItems(type.ElementContainerType, rcb.ContainerRelationType).DistinctBy(i => i.OriginKey);
        }

        if (type.IsVersionEntity(entity))
        {
            if (type.SupportsVariants)
            {
                // With variants, the lookup goes through the version containers first. Each one is
                // then resolved by the branches above, so an item version container ends in the
                // connected-items case.
                return GetVersionContainers(entity, rcb).SelectMany(vc => GetElementContainers(vc, rcb));
            }

            if (entity is IDiagram diagram)
            {
                return diagram.GetLinkedItems().Where(i => type.IsElementContainer(i));
            }

            if (entity is IItem item)
            {
                // the following two are basically the same in the end, as everything is stored as items
                // so it would probably be better to check the ItemType
                // item container could be version container if variants are disabled
                IEnumerable<IEntity> diagrams = item.GetShapes().Select(s => s.Diagram)
                    .Where(d => type.IsElementContainer(d));
                var itemDiagrams = item.GetLinkedDiagrams().Where(d => type.IsElementContainer(d));
                var items = item
                    .GetConnectedItems(type.ElementContainerType, rcb.ContainerRelationType).DistinctBy(i => i.OriginKey);
                // Without variants, an item may reach element containers three ways: diagrams that
                // show it, diagrams linked to it, and connected items. Union drops duplicates
                // across the three.
                return diagrams.Union(itemDiagrams).Union(items);
            }
        }

        // Entities matching no branch, such as non-version entities, yield an empty sequence.
        return Enumerable.Empty<IEntity>();
    }

    /// <summary>
    /// Maps an entity to its version containers. The result is always empty, never null, for a null
    /// entity, an unknown type, or a type without variants. An element container defers to the
    /// release behaviour, and a version container yields itself.
    /// </summary>
    private IEnumerable<IEntity> GetVersionContainers(IEntity entity, ReleaseCycleBehaviourBase rcb)
    {
        // returns all version containers belonging to the element version
        if (entity == null)
        {
            return Enumerable.Empty<IEntity>();
        }

        var type = rcb.GetReleaseCycleElementType(entity);

        if (type == null)
        {
            return Enumerable.Empty<IEntity>();
        }

        if (!type.SupportsVariants)
        {
            return Enumerable.Empty<IEntity>();
        }

        if (type.IsElementContainer(entity))
        {
            return rcb.GetVersionContainers(entity);
        }

        if (type.IsVersionContainer(entity))
        {
            return entity.YieldThis();
        }

        if (type.IsVersionEntity(entity))
        {
            if (entity is IDiagram diagram)
            {
                // For version entities the lookup crosses kinds: a diagram finds version-container
                // items among its linked items, while an item finds version-container diagrams
                // among its linked diagrams.
                return diagram.GetLinkedItems().Where(i => type.IsVersionContainer(i));
            }

            if (entity is IItem item)
            {
                return item.GetLinkedDiagrams().Where(d => type.IsVersionContainer(d));
            }
        }

        return Enumerable.Empty<IEntity>();
    }
}
