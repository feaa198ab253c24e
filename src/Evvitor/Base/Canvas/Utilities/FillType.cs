/*
 * Lists fill types as short codes, numbered explicitly from SOLID at 0 to FRAME at 5.
 */
using Evvitor.Base.Canvas.Utilities;

namespace Evvitor.Base.Canvas.Utilities
{
    internal enum FillType : short
    {
        SOLID = 0,
        GRADIENT = 1,
        GRADIENTRADIAL = 2,
        TILE = 3,
        PATTERN = 4,
        FRAME = 5
    }
}
