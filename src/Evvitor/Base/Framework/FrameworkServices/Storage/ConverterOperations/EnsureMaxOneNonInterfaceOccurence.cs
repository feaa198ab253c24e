/*
 * Finds items shown by more than one relevant structure-building, non-interface shape and replaces
 * such a shape. It uses the first structure-building interface shape type in the item type's
 * diagram mapping, or, if there is none, a new shape of the same type. Both Run overloads only
 * collect shapes and pass them to Perform. Perform reads the method from the first shape's storage
 * and returns true once any shape was replaced.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Method = Evvitor.Base.Framework.Method.IMethod;
using Evvitor.Base.Framework.FrameworkServices.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    class EnsureMaxOneNonInterfaceOccurence : FrameworkServices.Configuration.StorageConverter.CustomStorageOperationBase
    {
        public override bool Run(IStorage context, FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            var shapes = context.FindEntities<IShape>();
            return Perform(shapes);
        }

        public override bool Run(IEnumerable<IEntity> entities, FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            var shapes = entities.OfType<IShape>();
            return Perform(shapes);
        }

        /// <summary>
        /// A shape is relevant only when it builds structure, lacks the Interface flag and does not
        /// sit on an association diagram.
        /// </summary>
        private bool IsRelevantShape(IShape shape)
        {
            if (!shape.IsStructureBuilding(out var shapeType))
                return false;
            if (shapeType.HasFlag(ShapeRefType.Interface))
                return false;
            if (shape.Diagram.IsAssociationDiagram())
                return false;
            return true;
        }

        private bool Perform(IEnumerable<IShape> shapes)
        {
            // An empty input returns false before First() is reached. After that, the method is
            // taken from the first shape's storage and used for every shape.
            if (shapes.IsEmpty())
                return false;
            var hasChanged = false;
            var storage = shapes.First().Storage;
            var method = StorageUtility.GetFromApplicationLayerStorage(storage, als => als.Context.Method);
            foreach (var shape in shapes)
            {
                if (IsRelevantShape(shape) && shape.Item != null)
                {
                    // When the shape has a child diagram, only occurrences with that same child
                    // diagram are counted further down.
                    var diagram = shape.GetChildDiagram();
                    int count = 0;
                    foreach (var itemShape in shape.Item.GetShapes())
                    {
                        // For an item of kind CXN every shape of the item counts. Other items
                        // count only relevant occurrences that are not linked items of their own
                        // diagram and that match the child diagram.
                        if (shape.Item.Kind != ItemKind.CXN)
                        {
                            if (!IsRelevantShape(itemShape))
                                continue;

                            // itemShape may be on the associationDiagram of this diagram
                            if (itemShape.Item.In(itemShape.Diagram.GetLinkedItems()))
                                continue;

                            // An occurrence with a different child diagram, or with none, is
                            // skipped. Without a child diagram on the outer shape, this check
                            // passes every occurrence.
                            if (diagram != null && !diagram.PrimaryKey.Equals(itemShape.GetChildDiagram()?.PrimaryKey))
                                continue;
                        }
                        // The shape itself is among its item's shapes, so a count above 1 means at
                        // least one further occurrence.
                        count++;
                    }
                    if (count > 1)
                    {
                        var setToInterface = false;
                        var itemType = MethodHelper.GetItemType(method, shape.Item);
                        if (itemType != null && itemType.DiagramMappings.TryGetValue(shape.Diagram.Type, out var diagramMapping))
                        {
                            // Mapping shapes are taken in their configured order, and the first
                            // interface shape that builds structure becomes the replacement type.
                            var interfaceShapes = diagramMapping.OrderedShapes.Where(x => x.Type.HasFlag(ShapeRefType.Interface) && x.IsStructureBuilding);
                            if (interfaceShapes.Any())
                            {
                                var newShape = shape.ReplaceShape(shape.Storage, interfaceShapes.First().Key);
                                // The replacement is made visible and active. The fallback
                                // replacement below gets the same treatment.
                                newShape.IsVisible = newShape.IsActive = true;
                                setToInterface = true;
                            }
                        }
                       
                        if (!setToInterface)
                        {
                            var newshape = shape.ReplaceShape(shape.Storage, shape.Type, false);
                            newshape.IsVisible = newshape.IsActive = true;
                        }
                        hasChanged = true;
                    }
                }
            }
            return hasChanged;
        }
    }
}
