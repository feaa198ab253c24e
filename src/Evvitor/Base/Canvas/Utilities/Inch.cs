/*
 * Holds the factor ToPointFArray multiplies coordinates by when pixelScaling is negative.
 */
namespace Evvitor.Base.Canvas.Utilities
{
    internal class Inch
    {
        internal const float MM_TO_INCH_ZOOM_DIVISOR = 265f;
    }
}
