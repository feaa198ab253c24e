/*
 * The two orientations a quadrant can take: horizontal or vertical.
 */
namespace Evvitor.Base.Rendering
{
    public enum QuadrantOrientation
    {
        Horizontal,
        Vertical
    }
}
