/*
 * Converts between strings and the drawing and enum types of the XML form: colors as eight hex
 * digits, points and sizes as two invariant-culture numbers joined by '|', and point arrays as
 * such pairs joined by spaces. Each Encode method writes the format its Decode counterpart reads.
 * Color, point, size and number parsing fails softly with an empty value, zero or NaN, while every
 * enum converter except ToDiagramDisplayFlags lets Enum.Parse throw on unknown names.
 */
namespace Evvitor.Plugin.MemoryStorage.XmlSerialization {
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Globalization;


	using Evvitor.Base.Framework;
	using Evvitor.Base.Framework.FrameworkServices;

	internal static class ExtensionMethods {
		public static Color DecodeColor(this string s) {
			Color result;
		    // Only an exact match of this literal gives Color.Transparent; a null string throws
		    // when Equals is called on it.
		    if (s.Equals("00FFFFFF")) result = Color.Transparent;
		    else if (Int32.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int i)) result = Color.FromArgb(i);
		    else result = Color.Empty;
		    return result;
		}
		public static PointF DecodePointF(this string s) {
			PointF result;
		    string[] xySplit = s.Split('|');

		    // Exactly two parts are required: "1.5|2" gives (1.5, 2), while "1,5|2" or "1|2|3"
		    // give PointF.Empty, which cannot be told apart from a real point at the origin.
		    if ((xySplit.Length == 2) &&
		        Single.TryParse(xySplit[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
		        Single.TryParse(xySplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) result = new PointF(x, y);
		    else result = PointF.Empty;
		    return result;
		}
		public static PointF[] DecodePointFArray(this string s) {
		    List<PointF> pointList = new List<PointF>();

		    // Splits on single spaces, so doubled spaces or an empty string produce an empty entry
		    // that fails the pair check.
		    foreach (string pointString in s.Split(' ')) {
		        string[] xySplit = pointString.Split('|');

		        if ((xySplit.Length == 2) &&
		            Single.TryParse(xySplit[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
		            Single.TryParse(xySplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
		            pointList.Add(new PointF(x, y));
		        else {
		            // One bad point discards every point parsed so far, so the result is either
		            // complete or empty.
		            pointList.Clear();
		            break;
		        }
		    }

		    return pointList.ToArray();
		}
		public static SizeF DecodeSizeF(this string s) {
			SizeF result;
		    string[] widthHeightSplit = s.Split('|');

		    if ((widthHeightSplit.Length == 2) &&
		        Single.TryParse(widthHeightSplit[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float width) &&
		        Single.TryParse(widthHeightSplit[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float height)) result = new SizeF(width, height);
		    else result = SizeF.Empty;
		    return result;
		}

		/// <summary>
		/// Writes alpha, red, green and blue as two hex digits each, e.g. A=255, R=16, G=32, B=48
		/// gives "FF102030", which DecodeColor reads back to the same ARGB value.
		/// </summary>
		public static string Encode(this Color c) {return String.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.A, c.R, c.G, c.B);}
		public static string Encode(this PointF p) {return String.Format(CultureInfo.InvariantCulture, "{0}|{1}", p.X, p.Y);}
		public static string Encode(this SizeF s) {return String.Format(CultureInfo.InvariantCulture, "{0}|{1}", s.Width, s.Height);}
		public static string Encode(this PointF[] points) {
			StringBuilder retval = new StringBuilder();

			foreach (PointF p in points) {
				retval.Append(ExtensionMethods.Encode(p));
				retval.Append(" ");
			}

			// Trim drops the trailing space; an empty array encodes to an empty string, which
			// DecodePointFArray turns back into an empty array.
			return retval.ToString().Trim();
		}

		public static ArrowheadType ToArrowheadType(this string s) {return (ArrowheadType) Enum.Parse(typeof(ArrowheadType), s);}
		public static AttributeDisplayAlignment ToAttributeDisplayAlignment(this string s) {return (AttributeDisplayAlignment) Enum.Parse(typeof(AttributeDisplayAlignment), s);}
		public static AttributeDisplayFlags ToAttributeDisplayFlags(this string s) {return (AttributeDisplayFlags) Enum.Parse(typeof(AttributeDisplayFlags), s);}
		public static AttributeDisplayPort ToAttributeDisplayPort(this string s) {return (AttributeDisplayPort) Enum.Parse(typeof(AttributeDisplayPort), s);}
		public static BrushType ToBrushType(this string s) {return (BrushType) Enum.Parse(typeof(BrushType), s);}
		/// <summary>
		/// Non-numeric or out-of-range text such as "300" yields 0.
		/// </summary>
		public static byte ToByte(this string s) {return byte.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out byte b) ? b : (byte) 0;}
		public static DashStyle ToDashStyle(this string s) {return (DashStyle) Enum.Parse(typeof(DashStyle), s);}
		public static DiagramDisplayFlags ToDiagramDisplayFlags(this string s) {
			DiagramDisplayFlags result = default(DiagramDisplayFlags);
		    // Splits on commas and spaces and drops empty entries, so each flag name is parsed and
		    // ORed in on its own.
		    string[] flags = s.Split(new char[]{',', ' '}, StringSplitOptions.RemoveEmptyEntries);

		    foreach (string flag in flags) {
		        try {
		            result |= (DiagramDisplayFlags) Enum.Parse(typeof(DiagramDisplayFlags), flag);
		        } catch (Exception ex) {
		            // A bad name is logged as a warning and skipped, so the other flags still
		            // apply; an empty string yields the default value.
		            ExternalServices.SystemEventLog.LogEvent(typeof(ExtensionMethods), System.Diagnostics.TraceEventType.Warning, 0, "DiagramDisplayFlags parsing error: {0}", ex.Message);
		        }
		    }

		    return result;
		}
		public static HatchStyle ToHatchStyle(this string s) {return (HatchStyle) Enum.Parse(typeof(HatchStyle), s);}
		public static int ToInt32(this string s) {return Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;}
		public static ItemKind ToItemKind(this string s) {return (ItemKind) Enum.Parse(typeof(ItemKind), s);}
		public static LaneOrientation ToLaneOrientation(this string s) {return (LaneOrientation) Enum.Parse(typeof(LaneOrientation), s);}
		public static LinearGradientMode ToLinearGradientMode(this string s) {return (LinearGradientMode) Enum.Parse(typeof(LinearGradientMode), s);}
		/// <summary>
		/// Returns NaN rather than 0 on failure, unlike ToInt32 and ToByte.
		/// </summary>
		public static float ToSingle(this string s) {return Single.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : Single.NaN;}
	}
}
