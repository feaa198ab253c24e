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
        Both
    }
}
