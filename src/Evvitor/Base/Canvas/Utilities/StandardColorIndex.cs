/*
 * Codes 0 to 2 name three standard colour slots, and EXPLICIT is -1.
 */
using Evvitor.Base.Canvas.Utilities;

namespace Evvitor.Base.Canvas.Utilities
{
    enum StandardColorIndex : short
    {
        EXPLICIT = -1,
        COLOR_1 = 0,
        COLOR_2 = 1,
        COLOR_3 = 2
    }
}
