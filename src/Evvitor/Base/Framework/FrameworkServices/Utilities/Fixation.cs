using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    /// <summary>
    /// Axes along which a position is fixed; Both stands for both axes.
    /// </summary>
    public enum Fixation
    {
        None,
        Vertical,
        Horizontal,
        Both,
        // Fixed shapes drawn above all others.
        Foreground,
        // Fixed shapes drawn below the others; Default sorts with them.
        Background,
        Default
    }
}
