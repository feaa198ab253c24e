using System.Drawing;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Enumerates all available brush types.
    /// </summary>
    public enum BrushType
    {
        /// <summary>
        /// SolidBrush.
        /// </summary>
        SolidBrush,

        /// <summary>
        /// HatchBrush.
        /// </summary>
        HatchBrush,

        /// <summary>
        /// TextureBrush.
        /// </summary>
        TextureBrush,

        /// <summary>
        /// PathGradientBrush.
        /// </summary>
        PathGradientBrush,

        /// <summary>
        /// LinearGradientBrush.
        /// </summary>
        LinearGradientBrush
    }
}
