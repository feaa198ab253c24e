/*
 * A lane on a diagram, with brush, pen, orientation, position and size, plus its owning diagram
 * and that diagram's key.
 */
using System.Drawing;

namespace Evvitor.Base.Framework
{
    public interface ILane : IEntity, IStorable
    {
        BrushInfo Brush { get; set; }

        [StorageDependency]
        IDiagram Diagram { get; set; }

        IPrimaryKey DiagramKey { get; set; }

        LaneOrientation Orientation { get; set; }

        PenInfo Pen { get; set; }

        PointF Position { get; set; }

        SizeF Size { get; set; }
    }
}
