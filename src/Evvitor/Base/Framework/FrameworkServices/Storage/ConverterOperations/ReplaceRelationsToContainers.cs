/*
 * Converter operation that moves connections of configured types from individual items onto the
 * element containers of those items. Run over a storage finds the matching connection items and
 * passes each to the per-entity Run. That Run resolves the container through the release
 * behaviour, re-points shapes in the configured diagrams and association diagrams to the
 * container, and can also handle connections that have no shapes. Shapeless connections are either
 * deleted or rebuilt between containers and items according to the hierarchical relation mappings
 * of the container's facet type.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.Framework.Storage;
    using Evvitor.Base.Framework.Utilities;

    using static FrameworkServices.Utilities.CommonUtility;

    public class ReplaceRelationsToContainers : CustomOperationBase
    {
        /// <summary>
        /// When true, the release state of diagrams and association targets is not checked before a
        /// shape is replaced.
        /// </summary>
        private readonly bool _ignoreState;

        /// <summary>
        /// Diagram types treated as association diagrams; the entity they belong to is looked up
        /// through the diagram's origin key attribute.
        /// </summary>
        private readonly IEnumerable<string> _inAssociationDiagramTypes;

        /// <summary>
        /// Enables HandleShapelessConnections and lets the storage-wide Run continue even when none
        /// of the matched connections has a shape.
        /// </summary>
        private readonly bool _includeNonDisplayedConnections;

        private readonly IEnumerable<string> _inDiagramTypes;

        /// <summary>
        /// Connection types to process; when empty, the storage-wide Run does nothing while the
        /// per-entity Run accepts any type.
        /// </summary>
        private readonly IEnumerable<string> _itemTypes;

        public ReplaceRelationsToContainers(SettingsBase settings)
        {
            // A missing key yields an empty sequence instead of null, so later In and IsEmpty
            // checks need no null guard.
            var value = settings.TryGetValue("ItemTypes", out var keyValueSetting)
                ? keyValueSetting.SplitValueToHashSet()
                : Enumerable.Empty<string>();
            this._itemTypes = value;
            IEnumerable<string> value2 = settings.TryGetValue("InDiagramTypes", out keyValueSetting)
                ? keyValueSetting.SplitValueToHashSet()
                : Enumerable.Empty<string>();
            this._inDiagramTypes = value2;
            IEnumerable<string> value3 = settings.TryGetValue("InAssociationDiagramTypes", out keyValueSetting)
                ? keyValueSetting.SplitValueToHashSet()
                : Enumerable.Empty<string>();
            this._inAssociationDiagramTypes = value3;
            // Boolean settings default to false when the key is absent, because && skips
            // ValueToBool in that case.
            this._includeNonDisplayedConnections =
                settings.TryGetValue("IncludeNonDisplayedConnections", out keyValueSetting)
                && keyValueSetting.ValueToBool();
            this._ignoreState = settings.TryGetValue("IgnoreState", out keyValueSetting) && keyValueSetting.ValueToBool();
        }

        /// <summary>
        /// Rebuilds one shapeless connection at container level. It picks the first hierarchical
        /// relation type whose child side (predecessor, isSourceConnection true) or parent side
        /// (successor) is the container's element container or version type. For each mapping of
        /// that type it connects the matching pair and deletes the old connection once Connect
        /// succeeds. Example: predecessor P in container CP, container C and a
        /// ContainerToContainerConnection mapping give CP.Connect(C), and the old connection is
        /// then deleted.
        /// </summary>
        private static void AdjustAndConnectItems(
            ReleaseCycleBehaviourBase releaseBehaviour,
            SyncableLinkedList<HierarchicalElementRelationType> hierarchicalRelationTypes,
            IItem containerItem,
            IItem connection,
            IItem connectedItem,
            IItem currentItem,
            bool isSourceConnection)
        {
            // Only connections whose type equals the container relation type are rebuilt; all
            // others stay untouched.
            if (releaseBehaviour == null || connection.Type != releaseBehaviour.ContainerRelationType)
            {
                return;
            }

            var elementType = releaseBehaviour.GetReleaseCycleElementType(containerItem);
            if (elementType == null)
            {
                return;
            }

            var hierarchicalType = isSourceConnection
                ? hierarchicalRelationTypes.FirstOrDefault(
                    hrt => hrt.ChildPrimaryType.In(
                        new[] { elementType.ElementContainerType, elementType.VersionType }))
                : hierarchicalRelationTypes.FirstOrDefault(
                    hrt => hrt.ParentPrimaryType.In(
                        new[] { elementType.ElementContainerType, elementType.VersionType }));
            if (hierarchicalType == null)
            {
                return;
            }

            var typeMappings = hierarchicalType.Mappings;

            foreach (var typeMapping in typeMappings)
            {
                // A connected item that has no container, or whose container has the same origin
                // key, is skipped; for ContainerToContainerConnection it would otherwise connect
                // the container to itself.
                var connectedElementContainer = releaseBehaviour.GetElementContainer(connectedItem);
                if (connectedElementContainer == null || connectedElementContainer.OriginKey == containerItem.OriginKey)
                {
                    continue;
                }

                switch (typeMapping.Type)
                {
                    case RelationMappingType.ContainerToContainerConnection:
                        if (isSourceConnection)
                        {
                            // The filter limits Connect to the container relation type; if the
                            // link cannot be made, the old connection is kept and the next mapping
                            // is tried.
                            if (!connectedElementContainer.Connect(containerItem, out _, out _, out _, out _, new Func<IItemType, bool>(x => x.Key == releaseBehaviour.ContainerRelationType)))
                            {
                                continue;
                            }

                            containerItem.Storage.Delete(connection.PrimaryKey);
                        }
                        else
                        {
                            if (!containerItem.Connect(
                                connectedElementContainer,
                                out _,
                                out _,
                                out _,
                                out _,
                                new Func<IItemType, bool>(
                                    x => x.Key == releaseBehaviour.ContainerRelationType)))
                            {
                                continue;
                            }

                            containerItem.Storage.Delete(connection.PrimaryKey);
                        }

                        break;
                    // In the source case the connected item's container is linked to the current
                    // item; in the target case this container is linked to the connected item
                    // itself.
                    case RelationMappingType.ContainerToItemConnection:
                        if (isSourceConnection)
                        {
                            if (!connectedElementContainer.Connect(
                                currentItem,
                                out _,
                                out _,
                                out _,
                                out _,
                                new Func<IItemType, bool>(x => x.Key == releaseBehaviour.ContainerRelationType)))
                            {
                                continue;
                            }

                            containerItem.Storage.Delete(connection.PrimaryKey);
                        }
                        else
                        {
                            if (!containerItem.Connect(
                                connectedItem,
                                out _,
                                out _,
                                out _,
                                out _,
                                new Func<IItemType, bool>(
                                    x => x.Key == releaseBehaviour.ContainerRelationType)))
                            {
                                continue;
                            }

                            currentItem.Storage.Delete(connection.PrimaryKey);
                        }

                        break;
                    // Mirror of ContainerToItemConnection: the item end stays an item and the
                    // other end becomes a container. Other mapping types pass through the switch
                    // unchanged.
                    case RelationMappingType.ItemToContainerConnection:
                        if (isSourceConnection)
                        {
                            if (connectedItem.Connect(
                                containerItem,
                                out _,
                                out _,
                                out _,
                                out _,
                                new Func<IItemType, bool>(x => x.Key == releaseBehaviour.ContainerRelationType)))
                            {
                                containerItem.Storage.Delete(connection.PrimaryKey);
                            }
                        }
                        else
                        {
                            if (currentItem.Connect(
                                connectedElementContainer,
                                out _,
                                out _,
                                out _,
                                out _,
                                new Func<IItemType, bool>(
                                    x => x.Key == releaseBehaviour.ContainerRelationType)))
                            {
                                currentItem.Storage.Delete(connection.PrimaryKey);
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// Processes connections of the connection item that are drawn in no diagram.
        /// hierarchicalParentTypes holds the parent types of Item-mapped hierarchical relations
        /// whose child is the container's type. If the connection item touches an item of such a
        /// type, shapeless links between the container and those parents are deleted. Each
        /// shapeless successor and predecessor is then passed to AdjustAndConnectItems with its
        /// first far-end item.
        /// </summary>
        private static void HandleShapelessConnections(IItem item, IStorage storage, IItem containerItem)
        {
            var context = storage.GetFromApplicationLayerStorage(als => als.Context);
            var releaseBehaviour = context.Behaviours?.ReleaseBehaviour;
            var hierarchicalRelationTypes =
                context.RuleSet?.GetElementType(containerItem)?.FacetType?.OrderedHierarchicalElementRelationTypes;
            var hierarchicalParentTypes =
                context.RuleSet?.GetElementType(containerItem)?.FacetType?.OrderedHierarchicalElementRelationTypes
                    .Where(x => x.ChildPrimaryType.Equals(containerItem.Type) && x.PrimaryMapping.Type == RelationMappingType.Item)
                    .Select(x => x.ParentPrimaryType);

            // First we deal with the shapeless parent connections.
            if (item.GetConnectedItems(new HashSet<string>(hierarchicalParentTypes), null).IsNotEmpty())
            {
                // Both directions of the container are scanned; a link is removed only when it
                // reaches a parent-type item and has no shape.
                foreach (var shapelessConnection in containerItem.GetTargetItems().Concat(containerItem.GetSourceItems()))
                {
                    if (!(shapelessConnection.GetTargetItems().Any(t => t.Type.In(hierarchicalParentTypes)) ||
                        shapelessConnection.GetSourceItems().Any(s => s.Type.In(hierarchicalParentTypes))))
                    {
                        continue;
                    }

                    if (shapelessConnection.GetShapes().IsEmpty())
                    {
                        storage.Delete(shapelessConnection.PrimaryKey);
                    }
                }
            }

            // Successors.
            foreach (var targetConnection in item.GetTargetItems())
            {
                if (targetConnection.GetShapes().IsEmpty())
                {
                    // Only the first target is used; a connection without targets is skipped.
                    var connectedItem = targetConnection.GetTargetItems().FirstOrDefault();
                    if (connectedItem != null)
                    {
                        AdjustAndConnectItems(
                            releaseBehaviour,
                            hierarchicalRelationTypes,
                            containerItem,
                            targetConnection,
                            connectedItem,
                            item,
                            false);
                    }
                }
            }

            // Predecessors.
            foreach (var sourceConnection in item.GetSourceItems())
            {
                if (sourceConnection.GetShapes().IsEmpty())
                {
                    var connectedItem = sourceConnection.GetSourceItems().FirstOrDefault();
                    if (connectedItem != null)
                    {
                        // Passing true makes AdjustAndConnectItems match the hierarchy on the
                        // child side.
                        AdjustAndConnectItems(
                            releaseBehaviour,
                            hierarchicalRelationTypes,
                            containerItem,
                            sourceConnection,
                            connectedItem,
                            item,
                            true);
                    }
                }
            }
        }

        /// <summary>
        /// Moves a shape from its current item to newItem. Items behind neighbouring source shapes
        /// drop the old item from their targets and gain the new one, and target shapes are updated
        /// the same way on the source side, so item-level links match the diagram. oldItem is
        /// captured first because shape.Item is overwritten at the end.
        /// </summary>
        private static void ReplaceItemOfShape(IShape shape, IItem newItem)
        {
            var oldItem = shape.Item;
            foreach (var sourceShape in shape.GetSourceShapes())
            {
                sourceShape.Item.RemoveTargetItem(oldItem);
                sourceShape.Item.AddTargetItem(newItem);
            }

            foreach (var targetShape in shape.GetTargetShapes())
            {
                targetShape.Item.RemoveSourceItem(oldItem);
                targetShape.Item.AddSourceItem(newItem);
            }

            shape.Item = newItem;
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // Without configured types there is nothing to look up, so the operation reports no
            // change.
            if (this._itemTypes.IsEmpty())
            {
                return false;
            }

            var result = context.FindEntities<IItem>(new[] { ItemKind.CXN }, this._itemTypes.ToList()).ToList();
            // Unless shapeless connections are included, a set in which no connection is drawn has
            // nothing to replace.
            if (result.IsEmpty() || !this._includeNonDisplayedConnections && result.All(x => x.GetShapes().IsEmpty()))
            {
                return false;
            }

            var success = false;
            foreach (var item in result)
            {
                // The non-short-circuit | keeps processing every item after one succeeds; success
                // is true if any item returns true.
                success = this.Run(item, options) | success;
            }

            return success;
        }

        /// <summary>
        /// Replaces one connection item by its element container. Returns false for non-items,
        /// unlisted types or a missing container, and true otherwise, even when no shape was moved.
        /// </summary>
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            // With an empty type list every item passes this check.
            if (!(entity is IItem connectionItem) || this._itemTypes.IsNotEmpty()
                                                && !connectionItem.Type.In(this._itemTypes))
            {
                return false;
            }

            var storage = entity.Storage;

            var releaseBehaviour = storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)?.ReleaseBehaviour;
            // containerItem is null whenever releaseBehaviour is null, so past the check below
            // releaseBehaviour can be dereferenced.
            var containerItem = releaseBehaviour?.GetElementContainer(connectionItem);

            if (containerItem == null)
            {
                LoggingUtility.LogWarning(
                    storage.GetEventLog(),
                    0,
                    "The container of {Item} can not be found or is no item",
                    connectionItem.GetDebuggingName());
                return false;
            }

            var connectionItemShapesInDiagram = connectionItem.GetShapes().Where(x => x.Diagram.Type.In(this._inDiagramTypes)).ToList();
            foreach (var hasShape in connectionItemShapesInDiagram)
            {
                // A shape is moved when state is ignored or when its diagram is in the in-process,
                // show or hide state.
                if (this._ignoreState || releaseBehaviour.IsInStateInProcess(hasShape.Diagram) || releaseBehaviour.IsInStateShow(hasShape.Diagram)
                    || releaseBehaviour.IsInStateHide(hasShape.Diagram))
                {
                    ReplaceItemOfShape(hasShape, containerItem);
                }
            }
    
            var associationDiagramShapes = connectionItem.GetShapes().Where(x => x.Diagram.Type.In(this._inAssociationDiagramTypes)).ToList();
            foreach (var associationDiagramShape in associationDiagramShapes)
            {
                // The association diagram stores the origin key of the entity it belongs to, and
                // that entity's state decides whether the shape is moved.
                var originKeyValue = associationDiagramShape.Diagram.GetAttributeValue<string>(
                    "application/x-attribute.originkey",
                    CultureInfo.InvariantCulture);
                var targetEntity = storage.LoadByOriginKey<IEntity>(originKeyValue);

                if (targetEntity == null)
                {
                    LoggingUtility.LogWarning(
                        storage.GetEventLog(),
                        0,
                        "Missing entity for association diagram {Shape}",
                        associationDiagramShape.Diagram.GetDebuggingName());
                    continue;
                }

                // An association diagram that belongs to the connection itself is left alone.
                if (targetEntity.Equals(connectionItem))
                {
                    continue;
                }

                if (!this._ignoreState && !releaseBehaviour.IsInStateInProcess(targetEntity))
                {
                    continue;
                }

                ReplaceItemOfShape(associationDiagramShape, containerItem);
            }

            if (this._includeNonDisplayedConnections)
            {
                HandleShapelessConnections(connectionItem, storage, containerItem);
            }

            return true;
        }
    }
}
