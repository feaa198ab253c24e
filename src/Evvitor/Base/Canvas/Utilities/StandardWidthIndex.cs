/*
 * Codes 0 to 2 name three standard width slots, and SETTELED is -1.
 */
using Evvitor.Base.Canvas.Utilities;

namespace Evvitor.Base.Canvas.Utilities
{
    enum StandardWidthIndex : short
    {
        SETTELED = -1,
        WIDTH_1 = 0,
        WIDTH_2 = 1,
        WIDTH_3 = 2
    }
}
