using System;
using System.Runtime.InteropServices;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// The fields of a Windows LOGFONT, in its layout, so that System.Drawing's
    /// Font.FromLogFont and Font.ToLogFont can read and fill it.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public class LogFont
    {
        /// <summary>
        /// Negative: the character height in pixels; positive: the cell height.
        /// </summary>
        public int Height;
        public int Width;
        public int Escapement;
        public int Orientation;
        /// <summary>
        /// 400 is normal, 700 bold.
        /// </summary>
        public int Weight;
        public byte Italic;
        public byte Underline;
        public byte StrikeOut;
        public byte CharSet;
        public byte OutPrecision;
        public byte ClipPrecision;
        public byte Quality;
        public byte PitchAndFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string FaceName;
    }
}
