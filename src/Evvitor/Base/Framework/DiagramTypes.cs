/*
 * Maps arrowhead kinds to the pen and brush used to draw them, and converts integers or strings
 * into DiagramDisplayFlags. ArrowheadInfo is a value type holding a kind plus its pen and brush;
 * its constructor takes the pen from ToArrowheadPen but clears the pen colour and leaves the brush
 * empty. Both lookup methods return a non-empty fallback unchanged and consult their tables only
 * when the fallback is empty. The converter tries an int, then an integer string, then an enum
 * name, and hands anything else to the base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;

namespace Evvitor.Base.Framework
{
	/// <summary>
	/// A default-constructed instance has IsEmpty false, so the static Empty instance is the only
	/// one this code marks as empty.
	/// </summary>
	[Serializable()]
	public struct ArrowheadInfo
	{
        /// <summary>
        /// Set once in the static constructor, with every field except IsEmpty left at its default.
        /// </summary>
        public static readonly ArrowheadInfo Empty;
        private BrushInfo _brush;
        private PenInfo _pen;

        static ArrowheadInfo()
        {
            Empty = new ArrowheadInfo
            {
                IsEmpty = true
            };
        }

        /// <summary>
        /// Marks the instance non-empty and takes the table pen for the kind, then sets its colour
        /// to Color.Empty. The dash style and width of that kind survive, but its colour does not.
        /// The brush stays empty and is not looked up here.
        /// </summary>
        public ArrowheadInfo(ArrowheadType type)
        {
            IsEmpty = false;
            Type = type;
            _pen = ToArrowheadPen(type, PenInfo.Empty);
            _pen.Color = Color.Empty;
            _brush = BrushInfo.Empty;
        }

        public BrushInfo Brush
        {
            get
            {
                return _brush;
            }
            set
            {
                _brush = value;
            }
        }

        /// <summary>
        /// Only the static constructor and the type constructor assign this, because the setter is
        /// private.
        /// </summary>
        public bool IsEmpty { get; private set; }

        public PenInfo Pen
        {
            get
            {
                return _pen;
            }
            set
            {
                _pen = value;
            }
        }

        /// <summary>
        /// Assigning a new kind later does not recompute Pen or Brush; they keep the values derived
        /// from the kind given at construction.
        /// </summary>
        public ArrowheadType Type { get; set; }

        /// <summary>
        /// When the fallback is empty, this picks a solid brush by kind: uncoloured, black, white
        /// or light grey. Any kind that is not listed gets the empty fallback back.
        /// </summary>
        public static BrushInfo ToArrowheadBrush(ArrowheadType arrowheadType, BrushInfo fallback)
        {
            if (!fallback.IsEmpty)
            {
                return fallback;
            }
            BrushInfo brush;
            switch (arrowheadType)
            {
                // Open, stroked, IEF and bold open kinds get a solid brush whose colour is
                // Color.Empty.
                case ArrowheadType.ByMethod:
                case ArrowheadType.None:
                case ArrowheadType.OpenSmallArrow:
                case ArrowheadType.OpenSmallDoubleArrow:
                case ArrowheadType.IEF_1:
                case ArrowheadType.IEF_C:
                case ArrowheadType.IEF_1N:
                case ArrowheadType.IEF_CN:
                case ArrowheadType.IEF_N:
                case ArrowheadType.OpenBigArrow:
                case ArrowheadType.StrokedClosedMediumArrow:
                case ArrowheadType.StrokedClosedDoubleArrow:
                case ArrowheadType.StrokedBigCircle:
                case ArrowheadType.StrokedBigRhomb:
                case ArrowheadType.StrokedBigClosedDovetail:
                case ArrowheadType.BoldBlueOpenArrow:
                case ArrowheadType.BoldGreenOpenArrow:
                case ArrowheadType.BoldLightBlueOpenArrow:
                case ArrowheadType.BoldOrangeOpenArrow:
                    brush = new BrushInfo(BrushType.SolidBrush, null, Color.Empty, null);
                    break;

                // These two kinds are the only ones filled with black.
                case ArrowheadType.BlackFilledSmallCircle:
                case ArrowheadType.BlackFilledDiamond:
                    brush = new BrushInfo(BrushType.SolidBrush, null, Color.Black, null);
                    break;

                // Filled kinds with no colour in their name take the same uncoloured solid brush
                // as the first group.
                case ArrowheadType.FilledClosedSmallArrow:
                case ArrowheadType.FilledClosedDoubleArrow:
                case ArrowheadType.FilledClosedMediumArrow:
                case ArrowheadType.FilledClosedDovetail:
                case ArrowheadType.FilledClosedOverlappingDoubleArrow:
                case ArrowheadType.FilledClosedPennant:
                case ArrowheadType.FilledBigCircle:
                case ArrowheadType.FilledBigRhomb:
                    brush = new BrushInfo(BrushType.SolidBrush, null, Color.Empty, null);
                    break;

                // White-filled kinds, including BpmnMessageFlow and EmptyClosedPennant, get a
                // solid white brush.
                case ArrowheadType.WhiteFilledBlackDiamond:
                case ArrowheadType.WhiteFilledMediumCircle:
                case ArrowheadType.WhiteFilledClosedBigArrow:
                case ArrowheadType.BpmnMessageFlow:
                case ArrowheadType.WhiteFilledClosedOverlappingDoubleArrow:
                case ArrowheadType.EmptyClosedPennant:
                case ArrowheadType.WhiteFilledBigRhomb:
                case ArrowheadType.WhiteFilledBigClosedDovetail:
                case ArrowheadType.WhiteFilledClosedDoubleArrow:
                case ArrowheadType.WhiteFilledClosedSmallArrow:
                    brush = new BrushInfo(BrushType.SolidBrush, null, Color.White, null);
                    break;

                // Grey-filled kinds use 0xcc for each of red, green and blue.
                case ArrowheadType.GreyFilledClosedMediumArrow:
                case ArrowheadType.GreyFilledClosedDovetail:
                case ArrowheadType.GreyFilledClosedDoubleArrow:
                case ArrowheadType.GreyFilledClosedPennant:
                case ArrowheadType.GreyFilledBigRhomb:
                case ArrowheadType.GreyFilledBigCircle:
                    brush = new BrushInfo(BrushType.SolidBrush, null, Color.FromArgb(0xcc, 0xcc, 0xcc), null);
                    break;

                // An unlisted kind returns the fallback, which is known to be empty at this point.
                default:
                    brush = fallback;
                    break;
            }
            return brush;
        }

        /// <summary>
        /// A non-empty fallback always wins; otherwise the table picks the pen, and the line ends
        /// after the stored values (the canvases' own names) take the thin pen.
        /// </summary>
        public static PenInfo ToArrowheadPen(ArrowheadType arrowheadType, PenInfo fallback)
        {
            if (!fallback.IsEmpty)
            {
                return fallback;
            }
            PenInfo pen;
            switch (arrowheadType)
            {
                // This is the only kind given a width of 0 instead of 1; its colour is still
                // black.
                case ArrowheadType.FilledClosedSmallArrow:
                    pen = new PenInfo(DashStyle.Solid, 0f, Color.Black);
                    break;

                // Most kinds share a solid black pen of width 1.
                case ArrowheadType.ByMethod:
                case ArrowheadType.None:
                case ArrowheadType.OpenSmallArrow:
                case ArrowheadType.OpenSmallDoubleArrow:
                case ArrowheadType.WhiteFilledBlackDiamond:
                case ArrowheadType.BlackFilledSmallCircle:
                case ArrowheadType.WhiteFilledMediumCircle:
                case ArrowheadType.IEF_1:
                case ArrowheadType.IEF_C:
                case ArrowheadType.IEF_1N:
                case ArrowheadType.IEF_CN:
                case ArrowheadType.IEF_N:
                case ArrowheadType.WhiteFilledClosedBigArrow:
                case ArrowheadType.BlackFilledDiamond:
                case ArrowheadType.BpmnMessageFlow:
                case ArrowheadType.GreyFilledClosedMediumArrow:
                case ArrowheadType.OpenBigArrow:
                case ArrowheadType.GreyFilledClosedDovetail:
                case ArrowheadType.GreyFilledClosedDoubleArrow:
                case ArrowheadType.FilledClosedDoubleArrow:
                case ArrowheadType.FilledClosedMediumArrow:
                case ArrowheadType.FilledClosedDovetail:
                case ArrowheadType.StrokedClosedMediumArrow:
                case ArrowheadType.StrokedClosedDoubleArrow:
                case ArrowheadType.FilledClosedOverlappingDoubleArrow:
                case ArrowheadType.WhiteFilledClosedOverlappingDoubleArrow:
                case ArrowheadType.GreyFilledClosedPennant:
                case ArrowheadType.FilledClosedPennant:
                case ArrowheadType.EmptyClosedPennant:
                case ArrowheadType.StrokedBigCircle:
                case ArrowheadType.FilledBigCircle:
                case ArrowheadType.GreyFilledBigRhomb:
                case ArrowheadType.FilledBigRhomb:
                case ArrowheadType.WhiteFilledBigRhomb:
                case ArrowheadType.StrokedBigRhomb:
                case ArrowheadType.WhiteFilledBigClosedDovetail:
                case ArrowheadType.StrokedBigClosedDovetail:
                case ArrowheadType.GreyFilledBigCircle:
                case ArrowheadType.WhiteFilledClosedDoubleArrow:
                    pen = new PenInfo(DashStyle.Solid, 1f, Color.Black);
                    break;

                // The bold open arrows differ from the black group only in colour; their width is
                // still 1. This one is pure blue, with 0xff in the blue channel only.
                case ArrowheadType.BoldBlueOpenArrow:
                    pen = new PenInfo(DashStyle.Solid, 1f, Color.FromArgb(0, 0, 0xff));
                    break;

                case ArrowheadType.BoldGreenOpenArrow:
                    pen = new PenInfo(DashStyle.Solid, 1f, Color.FromArgb(0, 0xff, 0));
                    break;

                case ArrowheadType.BoldLightBlueOpenArrow:
                    pen = new PenInfo(DashStyle.Solid, 1f, Color.FromArgb(0x88, 0x88, 0xff));
                    break;

                case ArrowheadType.BoldOrangeOpenArrow:
                    pen = new PenInfo(DashStyle.Solid, 1f, Color.FromArgb(0xff, 0x88, 0x44));
                    break;

                // WhiteFilledClosedSmallArrow and any unlisted kind get the same black width-1
                // pen. Unlike ToArrowheadBrush, this method never hands back the empty fallback.
                case ArrowheadType.WhiteFilledClosedSmallArrow:
                default:
                    pen = new PenInfo(DashStyle.Solid, 1f, Color.Black);
                    break;
            }
            return pen;
        }
    }

    public class DiagramDisplayFlagsTypeConverter : TypeConverter
    {
        /// <summary>
        /// Accepts int and string sources in addition to whatever the base converter can handle.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return ((sourceType == typeof(int)) || (sourceType == typeof(string))) || base.CanConvertFrom(context, sourceType);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            int num;
            DiagramDisplayFlags flags;
            // An int is cast straight to the enum without checking it against defined members; for
            // example 3 comes back as (DiagramDisplayFlags)3 even if no member has that value.
            if (value is int)
            {
                num = (int)value;
                return (DiagramDisplayFlags)num;
            }
            // Values that are neither int nor string go to the base converter, which throws
            // NotSupportedException for sources it cannot convert.
            string strA = value as string;
            if (!(strA != null))
            {
                return base.ConvertFrom(context, culture, value);
            }
            // A numeric string such as "5" is parsed as an integer first, so it never reaches the
            // name parse.
            if (int.TryParse(strA, out num))
            {
                return (DiagramDisplayFlags)num;
            }
            // This overload of Enum.TryParse is case-sensitive and accepts a comma-separated list
            // of member names.
            if (Enum.TryParse<DiagramDisplayFlags>(strA, out flags))
            {
                return flags;
            }
            // A string that is neither a number nor a member name also falls to the base converter
            // and throws there.
            return base.ConvertFrom(context, culture, value);
        }
    }
}
