/*
 * Adds shapes for items that connect a given item to other items, in diagrams where those other
 * items already have shapes. Run accepts only an item whose type the method defines. It walks the
 * item's connections to items of the configured types, skipping container relations and connecting
 * items that already have shapes. For each remaining connection, CollectAndCreateShapes visits
 * every diagram holding a shape of the connected item, finds or creates a shape of the given item
 * there, and adds a shape of the connecting item linked between the two. One list of storables is
 * passed through all connections and stored in one call at the end.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{/// <summary version="Base-v29.5.0">
/// This converter operation creates corona shapes on all connected items, which don't have a shape in the same diagram.
/// </summary>
    /// <summary version="3.0.0">
    /// This converter operation creates corona shapes on all connected items, which don't have a shape in the same diagram.
    /// </summary>
    public class CreateCoronaShapesOnConnectedItems : CustomEntityOperationBase
    {
        private readonly IContext _context;
        private readonly IEnumerable<string> _itemTypes;

        /// <inheritdoc/>
        public CreateCoronaShapesOnConnectedItems(IContext context, OperationSetting settings)
        {
            _context = context;
            // The ItemTypes setting is split into a set of item type keys used to filter connected
            // items; without the setting the set is empty.
            _itemTypes = settings.TryGetValue("ItemTypes", out var itemTypes) ? itemTypes.SplitValueToHashSet() : Enumerable.Empty<string>();
        }

        /// <inheritdoc/>
        public override bool Run(IEntity? entity, ConverterOptions options)
        {
            if (entity is not IItem item)
            {
                return false;
            }

            var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;

            if (!_context.Method.ItemTypes.TryGetValue(item.Type, out var itemType))
            {
                return false;
            }

            var storables = new List<IStorable>();

            // Each tuple holds the relation direction, the item that forms the connection, and the
            // item at its other end.
            foreach (var (direction, connectionItem, connectedItem) in item.GetConnectedItemTuples(_itemTypes.ToHashSet(), null))
            {
                if (connectionItem.Type == releaseBehaviour.ContainerRelationType)
                {
                    // skip item connections
                    continue;
                }

                if (connectionItem.GetShapes().IsNotEmpty())
                {
                    // skip if shape already exists
                    continue;
                }

                // Connecting items whose type the method does not define are skipped, because the
                // diagram mappings of that type are needed when the shapes are built.
                if (!_context.Method.ItemTypes.TryGetValue(connectionItem.Type, out var connectionItemType))
                {
                    continue;
                }

                // The list is passed in and returned so that shapes of the item created for an
                // earlier connection can be found and reused for later connections in the same
                // diagram.
                storables = CollectAndCreateShapes(item, direction, connectionItem, connectedItem, storables, itemType, connectionItemType);
            }

            // Everything collected is stored in one call; the call is made even when no shape was
            // created.
            entity.Storage.StoreWithDependencies(storables);

            return true;
        }

        private List<IStorable> CollectAndCreateShapes(
            IItem item,
            RelationTypes direction,
            IItem connectionItem,
            IItem connectedItem,
            List<IStorable> storables,
            Method.IItemType itemType,
            Method.IItemType connectionItemType)
        {
            foreach (var connectedShape in connectedItem.GetShapes())
            {
                var diagram = connectedShape.Diagram;

                // A diagram is used only when its type is mapped for both the item's type and the
                // connecting item's type.
                if (!itemType.DiagramMappings.TryGetValue(diagram.Type, out var itemDiagramMapping) || !connectionItemType.DiagramMappings.TryGetValue(diagram.Type, out var connectionItemDiagramMapping))
                {
                    continue;
                }

                // The item's shape type comes from the first mapped shape that is not structure
                // building; the connecting item's shape type below takes the first mapped shape
                // without that filter.
                var template = itemDiagramMapping.Shapes.Values.FirstOrDefault(st => !st.IsStructureBuilding);

                if (template == null)
                {
                    continue;
                }

                var coronaShapeType = MethodHelper.GetShapeType(_context.Method, template.Key);

                if (coronaShapeType == null)
                {
                    continue;
                }

                var templateShape = connectionItemDiagramMapping.Shapes.Values.FirstOrDefault();

                if (templateShape == null)
                {
                    continue;
                }

                var coronaItemShapeType = MethodHelper.GetShapeType(_context.Method, templateShape.Key);

                if (coronaItemShapeType == null)
                {
                    continue;
                }

                // Creating a shape may yield further storables, all kept so that they are stored
                // together.
                // A shape of the item already in this diagram, stored or collected, is reused.
                var existingShape = item.GetShapes().Concat(storables.OfType<IShape>()).FirstOrDefault(s => item.Equals(s.Item) && diagram.Equals(s.Diagram));
                // Without an existing shape, a new transient shape of the item is created in the
                // diagram. That call can return more than one storable, so the shape itself is
                // then picked by its type key and may be null if none matches.
                var newShapes = existingShape == null ? MethodHelper.CreateTransientNewShape(_context.Method, connectedItem.Storage, coronaShapeType, diagram, 0, item).ToList() : new List<IStorable>();
                var newShape = existingShape ?? newShapes.Find(s => s is IShape shape && shape.Type == coronaShapeType.Key) as IShape;

                var coronaConnectedItemShape = connectedItem.Storage.CreateTransientShape().EnsureOriginKey();
                MethodHelper.SetShapeFromShapeType(_context.Method, coronaConnectedItemShape, coronaItemShapeType);
                coronaConnectedItemShape.Diagram = diagram;
                coronaConnectedItemShape.Item = connectionItem;

                // For a predecessor relation the link runs from the connected item's shape to the
                // item's shape, and for a successor it runs the other way; any other direction
                // leaves the new shape unlinked but still stores it.
                if (direction == RelationTypes.Predecessor)
                {
                    coronaConnectedItemShape.AddSourceShape(connectedShape);
                    coronaConnectedItemShape.AddTargetShape(newShape);
                }
                else if (direction == RelationTypes.Successor)
                {
                    coronaConnectedItemShape.AddSourceShape(newShape!);
                    coronaConnectedItemShape.AddTargetShape(connectedShape);
                }

                // Union drops duplicate storables before they join the shared list.
                storables.AddRange(newShapes.Union(coronaConnectedItemShape.YieldThis<IStorable>()));
            }

            return storables;
        }
    }
}
