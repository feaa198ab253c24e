/*
 * Lists fill methods as short codes, beginning with NONE at zero.
 */
using Evvitor.Base.Canvas.Utilities;

namespace Evvitor.Base.Canvas.Utilities
{
    internal enum FillMethod : short
    {
        NONE = 0,
        LINEAR,
        SIGMA,
        ANY
    }
}
