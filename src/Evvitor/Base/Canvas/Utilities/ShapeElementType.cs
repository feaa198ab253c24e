/*
 * Lists shape element kinds as short codes. The numbering skips 2 and 7, so the values are not
 * contiguous.
 */
using Evvitor.Base.Canvas.Utilities;

namespace Evvitor.Base.Canvas.Utilities
{
    internal enum ShapeElementType : short
    {
        UNDEFINED = 0,
        LINE = 1,
        RECT = 3,
        ROUNDED_RECT = 4,
        ARC = 5,
        ELLIPSE = 6,
        BITMAP = 8,
        TEXTBOX = 9,
        SELECTION_RECTANGLE = 10,
        POLYLINE = 11,
        POLYGON = 12,
        SHAPELIST = 13,
        IMAGE = 14,
        PATH = 15
    }
}
