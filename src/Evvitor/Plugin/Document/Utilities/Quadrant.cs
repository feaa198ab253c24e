/*
 * Names four quadrants with fixed values 0 to 3.
 */
namespace Evvitor.Plugin.Document.Utilities
{
    public enum Quadrant
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3
    }
}
