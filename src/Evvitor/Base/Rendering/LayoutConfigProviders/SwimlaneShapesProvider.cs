using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    /// <summary>
    /// Shapes Provider for SwimLane diagram.
    /// </summary>
    public class SwimlaneShapesProvider : ShapesProvider
    {
        /// <summary>
        /// Gets the allowed shapes, deletes the corona shapes that are not allowed and hides the virtual connection shapes.
        /// </summary>
        public override IEnumerable<IShape> Apply(IDiagram diagram, ContextToken token)
        {
            // Only render diagrams are handled; any other diagram yields no shapes.
            if (!(diagram is RenderDiagram renderDiagram))
            {
                return Enumerable.Empty<IShape>();
            }

            // This query is deferred, so Filter runs again each time it is enumerated, including
            // after the deletions below.
            var allowedShapes = renderDiagram.GetShapes().Where(Filter);

            // delete the corona shapes not allowed so that they can be recreated properly and avoid containing the wrong configured corona items.
            var missingCoronaShapes = renderDiagram.GetShapes().Except(allowedShapes);
            // The result is copied to a list first because deleting from storage while enumerating
            // the query would change its source.
            foreach (var shape in missingCoronaShapes.ToList())
            {
                renderDiagram.Storage.Delete(shape.PrimaryKey);
            }

            var allowedVirtualConnectionIn = allowedShapes.Where(
                s => s.HasShapeRefType(ShapeRefType.VirtualConnectionIn) ||
                    s.HasShapeRefType(ShapeRefType.VirtualConnectionOut));

            foreach (var shape in allowedVirtualConnectionIn)
            {
                // Virtual connectors are kept for connections but hidden from view.
                shape.IsVisible = false;
            }

            return allowedShapes;
        }

        // eliminate CoronaShapes that are not to be displayed in the Block In Block Out Diagram
        /// <inheritdoc />
        public override bool Filter(IShape shape)
        {
            // set the coronashapes to be displayed in the diagram
            if (!shape.IsCoronaShape())
            {
                return true;
            }

            if (shape.HasShapeRefType(ShapeRefType.VirtualConnectionOut))
            {
                // An outgoing virtual connector is kept only when it is linked to an incoming one,
                // and the reverse holds below.
                return shape.GetSourceShapes().Union(shape.GetTargetShapes()).Any(cxn => cxn.HasShapeRefType(ShapeRefType.VirtualConnectionIn));
            }

            if (shape.HasShapeRefType(ShapeRefType.VirtualConnectionIn))
            {
                return shape.GetSourceShapes().Union(shape.GetTargetShapes()).Any(objShape => objShape.HasShapeRefType(ShapeRefType.VirtualConnectionOut));
            }

            // Corona shapes other than paired virtual connectors are always filtered out.
            return false;
        }
    }
}
