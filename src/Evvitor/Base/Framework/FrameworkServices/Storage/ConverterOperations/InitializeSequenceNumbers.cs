/*
 * Writes increasing sequence numbers into an item attribute for the object items of relevant
 * shapes, in the order DiagramShapesSorter gives the diagram's shapes. The entity overload of Run
 * picks the diagrams linked to an item, the diagram of a shape, a diagram itself or a folder's
 * child diagrams. The storage overload takes every diagram. Each diagram goes through
 * InitSequenceNumbers, and Run returns true if any diagram was numbered.
 */
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Method = Evvitor.Base.Framework.Method.IMethod;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class InitializeSequenceNumbers : FrameworkServices.Configuration.StorageConverter.CustomOperationBase
    {
        private const string SequenceNumberAttribute = "application/x-sequencenumber";

        public override bool Run(IEntity context, FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            // Entities of any other kind yield no diagrams, so Run returns false.
            var diagrams = Enumerable.Empty<IDiagram>();
            if (context is IItem item)
            {
                diagrams = item.GetLinkedDiagrams();
            }
            else if (context is IShape shape)
            {
                diagrams = shape.Diagram.YieldThis();
            }
            else if (context is IDiagram diagram)
            {
                diagrams = diagram.YieldThis();
            }
            else if (context is IFolder folder)
            {
                diagrams = folder.GetChildDiagrams();
            }
            var hasChanged = false;
            foreach (var d in diagrams)
            {
                if (InitSequenceNumbers(d))
                {
                    hasChanged = true;
                }
            }
            return hasChanged;
        }

        public override bool Run(IStorage context, FrameworkServices.Configuration.StorageConverter.ConverterOptions options)
        {
            var allDiagrams = context.FindEntities<IDiagram>();
            var hasChanged = false;
            foreach (var diagram in allDiagrams)
            {
                if (InitSequenceNumbers(diagram))
                {
                    hasChanged = true;
                }
            }
            return hasChanged;
        }

        private bool InitSequenceNumbers(IDiagram diagram)
        {
            var result = false;
            var shapes = diagram.GetShapes().ToList();
            // only if more than one relevant shape has no sequenceNumber
            var numberOfShapesToInit = shapes.Count(shape => IsRelevant(shape) && shape.Item.GetAttributeValue<int>(SequenceNumberAttribute) == 0);
            // A stored value of 0 counts as unnumbered. A diagram with zero or one such relevant
            // shape is left as it is.
            if (numberOfShapesToInit <= 1)
                return result;

            var method = diagram.Storage != null ? diagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method) : null;
            // This is true only when a method is found and reports a persistent layout for the
            // diagram. It is passed to the sorter together with the shape list.
            var automaticLayout = method != null && method.HasPersistentLayout(diagram);
            var comparer = new DiagramShapesSorter(shapes, true, automaticLayout);
            shapes.Sort(comparer);
            var number = 0;
            // Existing numbers above the running counter are kept and the counter continues from
            // them, while lower or equal numbers are overwritten. Sorted values [0, 0, 5, 3]
            // become 0, then 1, then 5 kept, then 6.
            foreach (var shape in shapes)
            {
                if (IsRelevant(shape))
                {
                    var num = shape.Item.GetAttributeValue<int>(SequenceNumberAttribute);
                    if (num <= number)
                    {
                        shape.Item.SetAttributeValue(SequenceNumberAttribute, number);
                    }
                    else
                    {
                        number = num;
                    }
                    number++;
                    // Once the diagram passes the threshold above, any relevant shape makes the
                    // result true, even if no value was rewritten.
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// A shape is relevant only with an object item and a structure-building shape type that
        /// lacks the Interface flag.
        /// </summary>
        private bool IsRelevant(IShape shape)
        {
            if (shape.Item == null)
                return false;
            if (!shape.Item.IsObjectItem())
                return false;
            if (!shape.IsStructureBuilding(out var shapeType))
                return false;
            if (shapeType.HasFlag(ShapeRefType.Interface))
                return false;
            return true;
        }
    }
}
