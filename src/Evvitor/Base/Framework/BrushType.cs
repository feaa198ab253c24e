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
        LinearGradientBrush,

        /// <summary>
        /// No brush (nothing is painted).
        /// </summary>
        None = -1,

        /// <summary>
        /// The short names that BrushInfo, the storages and the AML serialization use.
        /// </summary>
        Solid = SolidBrush,
        Hatch = HatchBrush,
        Texture = TextureBrush,
        LinearGradient = LinearGradientBrush
    }
}
