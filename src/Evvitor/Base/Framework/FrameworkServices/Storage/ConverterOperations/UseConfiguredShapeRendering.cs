/*
 * Resets shapes to the rendering set by their configured shape type. Attribute displays that are
 * not among the type's default displays are deleted, and visibility, activity, brush, pen, size,
 * shadow and arrowheads are set from the type's defaults. The storage overload covers every shape
 * in the storage. The entity overload covers an item's shapes, a single shape or a diagram's
 * shapes.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Method = Evvitor.Base.Framework.Method.IMethod;
using ShapeType = Evvitor.Base.Framework.Method.IShapeType;
using Evvitor.Base.Framework.FrameworkServices.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UseConfiguredShapeRendering : FrameworkServices.Configuration.StorageConverter.CustomOperationBase
    {
        private static bool Perform(IEnumerable<IShape> shapes, IStorage storage)
        {
            var hasChanges = false;
            var method = StorageUtility.GetFromApplicationLayerStorage(storage, als => als.Context.Method);

            List<IStorable> storables = new List<IStorable>();            
            foreach (var shape in shapes)
            {
                // This flag is set for every shape passed in, so Perform returns true for any
                // non-empty input, even when nothing differed.
                hasChanges = true;

                // A null shape type is looked up as an empty string. Shapes whose type is not
                // configured keep their displays and attributes.
                if (method.ShapeTypes.TryGetValue(shape.Type ?? "", out var shapeType))
                {
                    // Only default displays whose creation mode is at least Default (an import
                    // creates every one of them) are kept. A null default list keeps none.
                    var defaultAttributeDisplays = new HashSet<string>(shapeType.DefaultAttributeDisplay?.Where(ad => (int)ad.CreationMode >= (int)AttributeDisplayCreationMode.Default).Select(ad => ad.Type) ?? Enumerable.Empty<string>());

                    // The displays are copied into a list first, so the loop walks a fixed list
                    // while entries are deleted from storage.
                    foreach (var attributeDisplay in shape.GetAttributeDisplays().ToList())
                    {
                        if (!defaultAttributeDisplays.Contains(attributeDisplay.Type))
                        {
                            storage.Delete(attributeDisplay.PrimaryKey);
                        }
                    }
                    SetShapeAttributes(shape, shapeType);
                }
            }

            storage.StoreWithDependencies(storables);
            return hasChanges;
        }

        private static void SetShapeAttributes(IShape shape, ShapeType shapeType)
        {
            // The first configured brush and pen are the defaults. When the type has none, the
            // empty brush or pen is used.
            var defaultBrush = shapeType.DefaultBrushes.IsNotEmpty() ? shapeType.DefaultBrushes[0] : BrushInfo.Empty;
            var defaultPen = shapeType.DefaultPens.IsNotEmpty() ? shapeType.DefaultPens[0] : PenInfo.Empty;
            // The shape is rewritten if any single property differs from the target state, and
            // otherwise left alone.
            var changeBrush = !(
                shape.IsVisible && 
                defaultBrush.Equals(shape.Brush) && 
                shape.HasShadow == false && 
                shape.IsActive == true && 
                defaultPen.Equals(shape.Pen) && 
                shape.Size == shapeType.DefaultSize && 
                shape.SourceArrow.Type == ArrowheadType.None && 
               shape.TargetArrow.Type == ArrowheadType.None);

            if (changeBrush)
            {
                shape.IsVisible = true;
                shape.Brush = defaultBrush;
                shape.HasShadow = false;
                shape.IsActive = true;
                shape.Pen = defaultPen;
                shape.Size = shapeType.DefaultSize;
                // Each arrow is read into a local, its type is changed, and the local is assigned
                // back so the property receives the new value.
                var sourceArrow = shape.SourceArrow;
                sourceArrow.Type = ArrowheadType.ByMethod;
                shape.SourceArrow = sourceArrow;
                var targetArrow = shape.TargetArrow;
                targetArrow.Type = ArrowheadType.ByMethod;
                shape.TargetArrow = targetArrow;
            }
        }

        public override bool Run(IStorage storage, FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            var shapes = storage.FindEntities<IShape>();
            return Perform(shapes, storage);
        }

        public override bool Run(IEntity entity, FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            var shapes = Enumerable.Empty<IShape>();
            if (entity is IItem item)
            {
                shapes = item.GetShapes();
            }
            else if (entity is IShape shape)
            {
                shapes = shape.YieldThis();
            }
            else if (entity is IDiagram diagram)
            {
                shapes = diagram.GetShapes();
            }
            // An entity of any other kind yields no shapes, and Perform then returns false.
            return Perform(shapes, entity.Storage);
        }
    }
}
