/*
 * Callback type returning a shape's primary and secondary lanes plus an offset.
 */
using Evvitor.Base.Framework;

namespace Evvitor.Base.Rendering
{
    public delegate void ContainingLanesGetter(IShape objectShape, out ILane primaryLane, out ILane secondaryLane, out int virtualSecondaryLaneOffset);
}
