/*
 * Assigns consecutive z-indexes to a diagram's structure-building shapes in the order ranked by a
 * DiagramShapesSorter comparer. The constructor reads the orientation, geometry and direction
 * flags once. Run filters the shapes, sorts them with a comparer built from those flags, reverses
 * the sequence when needed, and numbers the result from 1.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Numbers structure-building shapes 1..n in the order produced by DiagramShapesSorter, which
    /// can be reversed. Other shapes keep their indexes.
    /// </summary>
    public class SetZIndexesForDiagramShapesSorter : CustomEntityOperationBase
    {
        private readonly bool _ascOrder;
        private readonly bool _isVertical;
        private readonly bool _useGeometricalInformation;

        public SetZIndexesForDiagramShapesSorter(OperationSetting settings)
        {
            // Both IsVertical and UseGeometricalInformation default to true when not configured.
            _isVertical = settings.TryGetValue("IsVertical", out KeyValueSetting value ) ? value.ValueToBool() : true;
            _useGeometricalInformation
                            = settings.TryGetValue("UseGeometricalInformation", out value)
                                            ? value.ValueToBool()
                                            : true;

            // A missing SortOrder means ascending. Any other value, including null or anything but
            // "asc" in any case, gives descending.
            _ascOrder = !settings.TryGetValue("SortOrder", out value)
                                            || value.Value?.Equals("asc", System.StringComparison.OrdinalIgnoreCase)
                                            == true;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!(context is IDiagram diagramI))
            {
                return false;
            }

            IEnumerable<IShape> shapeI = diagramI.GetShapes()
                                                .Where(s => s.IsStructureBuilding());

            IComparer<IShape> sorter = new DiagramShapesSorter(diagramI, _isVertical, _useGeometricalInformation);

            // OrderBy is a stable sort, so shapes the sorter ranks as equal keep their diagram
            // order. The query runs only when the loop enumerates it.
            IEnumerable<IShape> orderedShapeI = shapeI.OrderBy(s => s, sorter);

            if (!_ascOrder)
            {
                // Reverse flips the whole sorted sequence, so tied shapes also come out in
                // reversed diagram order.
                orderedShapeI = orderedShapeI.Reverse();
            }

            int zIndex = 0;

            foreach (IShape shape in orderedShapeI)
            {
                // Example: shapes sorted A, B, C get 1, 2, 3 in ascending order, or C=1, B=2, A=3
                // in descending order.
                shape.ZIndex = ++zIndex;
            }

            // Returns false when the diagram has no structure-building shapes.
            return zIndex > 0;
        }
    }
}
