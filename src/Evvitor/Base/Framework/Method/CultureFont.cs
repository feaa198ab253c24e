using Evvitor.Base.Framework.Utilities;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a font with additional culture settings drawn from a <see cref="System.Drawing.Font.LogFont"/>.
	/// </summary>
	public class CultureFont
	{
		/// <summary>
		/// Specifies the different character sets etc (<see cref="System.Drawing.Font.LogFont.CharSet" />)
		/// </summary>
		public enum FontCharSet : byte
		{
			/// <summary>
			/// Default character set.
			/// </summary>
			ANSI = 0,

			/// <summary>
			/// Default character set.
			/// </summary>
			DEFAULT = 1,

			/// <summary>
			/// Specifies that the font to be created does not inherit character set specified in the <see cref="System.Drawing.Font.GdiCharSet" /> property.
			/// </summary>
			SYMBOL = 2,

			/// <summary>
			/// Japanese (Shift Jis) character set.
			/// </summary>
			SHIFTJIS = 128,

			/// <summary>
			/// Hangeul (Wansung) Korean character set.
			/// </summary>
			HANGEUL = 129,

			/// <summary>
			/// Hangul (Johab) Korean character set.
			/// </summary>
			HANGUL = 129,

			/// <summary>
			/// Chinese (PRC) Gb2312 character set.
			/// </summary>
			GB2312 = 134,

			/// <summary>
			/// Chinese (Taiwan) Big5 character set.
			/// </summary>
			CHINESEBIG5 = 136,

			/// <summary>
			/// OEM character set determined by the operating system.
			/// </summary>
			OEM = 255,

			/// <summary>
			/// Johab character set.
			/// </summary>
			JOHAB = 130,

			/// <summary>
			/// Hebrew character set.
			/// </summary>
			HEBREW = 177,

			/// <summary>
			/// Arabic character set.
			/// </summary>
			ARABIC = 178,

			/// <summary>
			/// Greek character set.
			/// </summary>
			GREEK = 161,

			/// <summary>
			/// Turkish character set.
			/// </summary>
			TURKISH = 162,

			/// <summary>
			/// Vietnamese character set.
			/// </summary>
			VIETNAMESE = 163,

			/// <summary>
			/// Thai character set.
			/// </summary>
			THAI = 222,

			/// <summary>
			/// Eastern European character set.
			/// </summary>
			EASTEUROPE = 238,

			/// <summary>
			/// Specifies a Russian character set.
			/// </summary>
			RUSSIAN = 204,

			/// <summary>
			/// Apple Roman character set.
			/// </summary>
			MAC = 77,

			/// <summary>
			/// Specifies a Baltic (Estonian, Latvian, and Lithuanian) character set.
			/// </summary>
			BALTIC = 186
		}

		/// <summary>
		/// Specifies how to clip characters (<see cref="LogFont.ClipPrecision"/>)
		/// </summary>
		public enum FontClipPrecision : byte
		{
			/// <summary>
			/// Specifies default clipping behavior.
			/// </summary>
			DEFAULT_PRECIS = 0,

			/// <summary>
			/// Specifies that each character should be clipped if any clipping is
			/// required. Included for backward compatibility.
			/// </summary>
			CHARACTER_PRECIS = 1,

			/// <summary>
			/// Specifies that when any part of a character is outside the clip
			/// region, the entire character is clipped.
			/// </summary>
			STROKE_PRECIS = 2,

			/// <summary>
			/// Specifies an EUDC font embedding type.
			/// </summary>
			MASK = 15,

			/// <summary>
			/// Specifies the left-hand coordinates of the font's character cell box
			/// are always horizontal in the display device.
			/// </summary>
			LH_ANGLES = 16,

			/// <summary>
			/// Specifies the ability to select TrueType fonts.
			/// </summary>
			TT_ALWAYS = 32,

			/// <summary>
			/// Controls whether or not device fonts can be selected.
			/// </summary>
			DFA_DISABLE = 64,

			/// <summary>
			/// Specifies different font embedding levels.
			/// </summary>
			EMBEDDED = 128
		}

		/// <summary>
		/// Specifies the pitch and family of the font (<see cref="System.Drawing.Font.LogFont.PitchAndFamily"/>)
		/// </summary>
		[Flags]
		public enum FontPitchAndFamily : byte
		{
			/// <summary>
			/// Specifies the default pitch.
			/// </summary>
			DEFAULT_PITCH = 0,

			/// <summary>
			/// Specifies a fixed pitch.
			/// </summary>
			FIXED_PITCH = 1,

			/// <summary>
			/// Specifies a variable pitch.
			/// </summary>
			VARIABLE_PITCH = 2,

			/// <summary>
			/// Specifies no matter family.
			/// </summary>
			FF_DONTCARE = 0,

			/// <summary>
			/// Specifies a Roman family, with variable width. Example fonts used are: Times New Roman and Book Antiqua fonts.
			/// </summary>
			FF_ROMAN = 16,

			/// <summary>
			/// Specifies a Sans Serif family, with variable width. Example fonts used are: Arial and Verdana fonts.
			/// </summary>
			FF_SWISS = 32,

			/// <summary>
			/// Specifies a Modern family, with fixed width. Example fonts used are: Pica and Courier New fonts.
			/// </summary>
			FF_MODERN = 48,

			/// <summary>
			/// Specifies a Script family, with variable width. Example fonts used are: Script MT Bold and Cursive fonts.
			/// </summary>
			FF_SCRIPT = 64,

			/// <summary>
			/// Specifies a decorative family, with variable width. Example fonts used are: Old English Text MT, Freestyle Script, MonoType Corsiva, and MoolBoran fonts.
			/// </summary>
			FF_DECORATIVE = 80
		}
		/// <summary>
		/// Specifies how to clip characters (<see cref="System.Drawing.Font.LogFont.OutPrecision"/>)
		/// </summary>
		public enum FontPrecision : byte
		{
			/// <summary>
			/// Zero lets the font mapper choose its default output precision.
			/// </summary>
			DEFAULT = 0,

			/// <summary>
			/// Specifies a string precision.
			/// </summary>
			STRING = 1,

			/// <summary>
			/// Specifies a character precision.
			/// </summary>
			CHARACTER = 2,

			/// <summary>
			/// Specifies a stroke precision.
			/// </summary>
			STROKE = 3,

			/// <summary>
			/// Specifies a true type precision.
			/// </summary>
			TT = 4,

			/// <summary>
			/// Specifies a device precision.
			/// </summary>
			DEVICE = 5,

			/// <summary>
			/// Specifies a raster precision.
			/// </summary>
			RASTER = 6,

			/// <summary>
			/// Specifies a True Type-only precision.
			/// </summary>
			TT_ONLY = 7,

			/// <summary>
			/// Specifies an outline precision.
			/// </summary>
			OUTLINE = 8,

			/// <summary>
			/// Specifies a screen outline precision.
			/// </summary>
			SCREEN_OUTLINE = 9,

			/// <summary>
			/// Specifies a PostScript only precision.
			/// </summary>
			PS_ONLY = 10
		}

		/// <summary>
		/// Specifies the quality of the font (<see cref="System.Drawing.Font.LogFont.Quality"/>)
		/// </summary>
		public enum FontQuality : byte
		{
			/// <summary>
			/// Appearance of the font does not matter.
			/// </summary>
			DEFAULT = 0,

			/// <summary>
			/// Appearance of the font is less important than when the PROOF_QUALITY value is used. For GDI raster fonts, scaling is enabled.
			/// </summary>
			DRAFT = 1,

			/// <summary>
			/// Character quality of the font is more important than exact matching of the logical-font attributes.
			/// </summary>
			PROOF = 2,

			/// <summary>
			/// Font is never antialiased.
			/// </summary>
			NONANTIALIASED = 3,

			/// <summary>
			/// Font is always antialiased.
			/// </summary>
			ANTIALIASED = 4,

			/// <summary>
			/// Windows XP or later: If set, text is rendered (when possible) using
			/// ClearType antialiasing method.
			/// </summary>
			CLEARTYPE = 5,

			/// <summary>
			/// Windows XP or later: If set, text is rendered (when possible) using
			/// ClearType antialiasing method. Text is rendered using alternate rules
			/// of spacing (a.k.a. "natural metrics").
			/// </summary>
			CLEARTYPE_NATURAL = 6
		}

		/// <summary>
		/// Weights for GDI fonts.
		/// </summary>
		public enum FontWeight : int
		{
			/// <summary>
			/// Do not care about the weight.
			/// </summary>
			DontCare = 0,

			/// <summary>
			/// Thin-weighted font.
			/// </summary>
			Thin = 100,

			/// <summary>
			/// Extralight-weighted font.
			/// </summary>
			ExtraLight = 200,

			/// <summary>
			/// Light-weighted font.
			/// </summary>
			Light = 300,

			/// <summary>
			/// Normal-weighted font.
			/// </summary>
			Normal = 400,

			/// <summary>
			/// Medium-weighted font.
			/// </summary>
			Medium = 500,

			/// <summary>
			/// Semibold-weighted font.
			/// </summary>
			SemiBold = 600,

			/// <summary>
			/// Bold-weighted font.
			/// </summary>
			Bold = 700,

			/// <summary>
			/// Extra-weighted font.
			/// </summary>
			ExtraBold = 800,

			/// <summary>
			/// Heavy-weighted font.
			/// </summary>
			Heavy = 900
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CultureFont"/> class.
		/// </summary>
		public CultureFont()
		{
			// These values mirror the DefaultValue attributes, so a font at its defaults writes
			// almost no XML attributes. HtmlColor is set, which sets Color to white.
			Culture = CultureInfo.InvariantCulture;
			CharSet = FontCharSet.DEFAULT;
			ClipPrecision = FontClipPrecision.DEFAULT_PRECIS;
			Escapement = 0;
			FontName = "Arial";
			HtmlColor = "#FFFFFF";
			Italic = false;
			Orientation = 0;
			PitchesAndFamilies = new[] { FontPitchAndFamily.DEFAULT_PITCH };
			Precision = FontPrecision.DEFAULT;
			Quality = FontQuality.DEFAULT;
			Size = 10f;
			StrikeOut = false;
			Underline = false;
			Weight = FontWeight.Normal;
		}

		/// <summary>
		/// Gets or sets the character set of the font.
		/// </summary>
		/// <value>The character set.</value>
		[XmlAttribute("CharSet")]
		[DefaultValue(FontCharSet.DEFAULT)]
		public FontCharSet CharSet
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the clip precision.
		/// </summary>
		/// <value>The clip precision.</value>
		[XmlAttribute("ClipPrecision")]
		[DefaultValue(FontClipPrecision.DEFAULT_PRECIS)]
		public FontClipPrecision ClipPrecision
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the color.
		/// </summary>
		/// <value>The color.</value>
		[XmlIgnore]
		public Color Color { get; private set; }

		/// <summary>
		/// Gets or sets the culture that explains the import numbering.
		/// </summary>
		/// <value>The culture.</value>
		[XmlIgnore]
		public CultureInfo Culture { get; private set; }

		/// <summary>
		/// Serialized version of <see cref="Culture"/>.
		/// </summary>
		/// <value>The name of the culture.</value>
		[XmlAttribute("Culture"), DefaultValue("")]
		public string CultureName
		{
			// The invariant culture has an empty Name, which matches DefaultValue(""), so it is
			// omitted when writing.
			get => Culture != null ? Culture.Name : null;
			// Blank input maps to the invariant culture. An unknown culture name makes
			// GetCultureInfo throw, which fails the whole deserialization.
			set => Culture = string.IsNullOrWhiteSpace(value) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(value);
		}

		/// <summary>
		/// Gets or sets the escapement.
		/// </summary>
		/// <value>The escapement.</value>
		[XmlAttribute("Escapement")]
		[DefaultValue(0)]
		public int Escapement
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the name of the font.
		/// </summary>
		/// <value>The name of the font.</value>
		[XmlAttribute("FontName")]
		[DefaultValue("Arial")]
		public string FontName
		{
			get;
			set;
		}

		/// <summary>
		/// Serialized version of <see cref="Color"/>
		/// </summary>
		/// <value>The color of the text.</value>
		[XmlAttribute("Color"), DefaultValue("#FFFFFF")]
		public string HtmlColor
		{
			// Color round-trips through HTML notation, so named colours can come back under their
			// name instead of the "#RRGGBB" form, and such values are then written even though
			// they are still white.
			get => ColorTranslator.ToHtml(Color);
			// Null or malformed input in the Color attribute throws from ColorTranslator during
			// load.
			set => Color = ColorTranslator.FromHtml(value);
		}

		/// <summary>
		/// Gets or sets a value indicating whether [italic].
		/// </summary>
		/// <value><c>true</c> if [italic]; otherwise, <c>false</c>.</value>
		[XmlAttribute("Italic")]
		[DefaultValue(false)]
		public bool Italic
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the orientation.
		/// </summary>
		/// <value>The orientation.</value>
		[XmlAttribute("Orientation")]
		[DefaultValue(0)]
		public int Orientation
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the pitch and family.
		/// </summary>
		/// <value>The pitch and family.</value>
		[XmlArray("PitchAndFamiliy"), XmlArrayItem("Value")]
		[DefaultValue(FontPitchAndFamily.DEFAULT_PITCH)]
		public FontPitchAndFamily[] PitchesAndFamilies
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the font precision.
		/// </summary>
		/// <value>The precision.</value>
		[XmlAttribute("Precision")]
		[DefaultValue(FontPrecision.DEFAULT)]
		public FontPrecision Precision
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the quality.
		/// </summary>
		/// <value>The quality.</value>
		[XmlAttribute("Quality")]
		[DefaultValue(FontQuality.DEFAULT)]
		public FontQuality Quality
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the size.
		/// </summary>
		/// <value>The size.</value>
		[XmlAttribute("Size")]
		[DefaultValue(10.0f)]
		public float Size
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="CultureFont "/> is strike out.
		/// </summary>
		/// <value><c>true</c> if strike out; otherwise, <c>false</c>.</value>
		[XmlAttribute("StrikeOut")]
		[DefaultValue(false)]
		public bool StrikeOut
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="CultureFont "/> is underline.
		/// </summary>
		/// <value><c>true</c> if underline; otherwise, <c>false</c>.</value>
		[XmlAttribute("Underline")]
		[DefaultValue(false)]
		public bool Underline
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the weight.
		/// </summary>
		/// <value>The weight.</value>
		[XmlAttribute("Weight")]
		[DefaultValue(FontWeight.Normal)]
		public FontWeight Weight
		{
			get;
			set;
		}

		/// <summary>
		/// Creates a font information object (<see cref="FontInfo"/>).
		/// </summary>
		/// <returns>The <see cref="FontInfo"/> object.</returns>
		public FontInfo CreateFontInfo()
		{
			// Mutates this instance: a blank name is replaced by "Arial" permanently, not just for
			// this call.
			if(string.IsNullOrWhiteSpace(FontName))
			{
				FontName = "Arial";
			}

			FontInfo result;
			// The GDI font exists only to seed FontInfo with metrics and is disposed right away;
			// every LogFont field set afterwards overrides what it produced.
			using(var font = new Font(FontName, Size, GraphicsUnit.Point))
			{
				result = FontInfo.FromFont(font);
			}

			result.Color = Color;
			result.LogFont.CharSet = (byte)CharSet;
			result.LogFont.ClipPrecision = (byte)ClipPrecision;
			result.LogFont.FaceName = FontName;
			// LOGFONT stores flags as bytes, so true becomes 1 and false becomes 0.
			result.LogFont.Italic = Convert.ToByte(Italic);
			result.LogFont.OutPrecision = (byte)Precision;
			if(PitchesAndFamilies != null)
			{
				// The entries are ORed into one byte, the first one replacing any value taken from
				// the GDI font; for example FIXED_PITCH (1) with FF_MODERN (48) gives 49. A null
				// or empty array keeps the GDI-derived value.
				for(int t = 0; t < PitchesAndFamilies.Length; t++)
				{
					result.LogFont.PitchAndFamily = (byte)(t == 0 ? (byte)PitchesAndFamilies[t] : (result.LogFont.PitchAndFamily | (byte)PitchesAndFamilies[t]));
				}
			}

			result.LogFont.Quality = (byte)Quality;
			result.LogFont.StrikeOut = Convert.ToByte(StrikeOut);
			result.LogFont.Underline = Convert.ToByte(Underline);
			result.LogFont.Weight = (int)Weight;
			result.LogFont.Orientation = Orientation;
			result.LogFont.Escapement = Escapement;
			return result;
		}
	}
}
