using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

using PluginResources = Evvitor.Plugin.AmlSerialization.Properties.Resources;

namespace DorlaNia.Common.AmlSerialization {
    /// <summary>
    /// Provides various utility methods converting aml to framework types and vice versa.
    /// </summary>
    public static class AmlUtility {
        #region Utility enumerations

        /// <summary>
        /// Enumerates the possible aml versions.<br />
        /// The values equal their corresponding version numbers.
        /// E.g. <see cref="AML062"/> is aml version 6.2.
        /// </summary>
        internal enum AmlVersion {
            /// <summary>
            /// Leading zeros have no effect in C# integer literals, so AML062 has the value 62.
            /// </summary>
            AML062 = 062,
            AML070 = 070,
            AML071 = 071,
            AML072 = 072,
            AML096 = 096,
            AML097 = 097,
            AML098 = 098,
            AML100 = 100
        }

        /// <summary>
        /// Augments <see cref="Evvitor.Base.Framework.DiagramDisplayFlags">DiagramDisplayFlags</see> with a component parameter, so
        /// it is possible to e.g. specify whether the framework flags should be represented with aml handling, aml connection mode
        /// or aml connection display flags.
        /// </summary>
        public enum DiagramDisplayFlagsComponent {
            /// <summary>
            /// Used to convert to/from DiagramDisplayFlags as aml attribute handling type string.
            /// </summary>
            AmlAttrHandling,

            /// <summary>
            /// Used to convert to/from DiagramDisplayFlags as aml connection mode type string.
            /// </summary>
            AmlCxnMode,

            /// <summary>
            /// Used to convert to/from DiagramDisplayFlags as aml flag type hex string.
            /// </summary>
            AmlFlag
        }

        #endregion

        #region Utility constants

        internal const string AT_NAME = "AT_NAME";

        internal const string MIME_ATTR_AML_CREATION = "application/x-attribute.aml.last-creation";
        internal const string MIME_ATTR_AML_CREATOR = "application/x-attribute.aml.last-creator";
        internal const string MIME_ATTR_AML_DATA_BLOB = "application/x-attribute.aml.data-blob";
        internal const string MIME_ATTR_AML_FILTER_GUID = "application/x-attribute.aml.filter-guid";
        internal const string MIME_ATTR_AML_ID = "application/x-attribute.aml.id";
        internal const string MIME_ATTR_AML_LAST_MODIFICATION = "application/x-attribute.aml.last-modification";
        internal const string MIME_ATTR_AML_LAST_MODIFIER = "application/x-attribute.aml.last-modifier";
        internal const string MIME_ATTR_AML_MASTER_GUID = "application/x-attribute.aml.master-guid";
        internal const string MIME_ATTR_AML_META_FILE_BLOB = "application/x-attribute.aml.metafile-blob";
        internal const string MIME_ATTR_AML_MODEL_FLAG = "application/x-attribute.aml.model-flag";
        internal const string MIME_ATTR_AML_OLE_LINK = "application/x-attribute.aml.ole-link";
        internal const string MIME_ATTR_AML_PREFIX = "application/x-attribute.aml.prefix";
        internal const string MIME_ATTR_AML_SEQUENCE_NUMBER = "application/x-attribute.aml.sequence-number";
        internal const string MIME_ATTR_AML_SUBTYPE_NUM = "application/x-attribute.aml.subtype-num";
        internal const string MIME_ATTR_AML_SYMBOL_GUID = "application/x-attribute.aml.symbol-guid";
        internal const string MIME_ATTR_AML_SYMBOL_NUM = "application/x-attribute.aml.symbol-num";
        internal const string MIME_ATTR_AML_TEMPLATE_GUID = "application/x-attribute.aml.template-guid";
        internal const string MIME_ATTR_AML_TYPE_GUID = "application/x-attribute.aml.type-guid";

        internal const string OriginApp = "ARIS";

        #endregion

        #region Instance fields

        private static CultureInfo _fallbackCulture;
        private static FontInfo? _fallbackFont;

        #endregion

        #region Utility methods

        /// <summary>
        /// Returns an object representing the corresponding datatype for a given aml attribute value.<br />
        /// E.g. returns a <see cref="DateTime"/> object for AttributeDataType.Timestamp or a <see cref="string"/> object for AttributeDataType.MultiLineText.
        /// </summary>
        /// <param name="attributeType">The attribute type specifying the datatype of the <paramref name="attributeValue"/>.</param>
        /// <param name="attributeValue">The aml mime string representation of the value.</param>
        /// <returns>An object of the corresponding datatype or a string if the datatype was not found.</returns>
        /// <exception cref="ParameterException">The <paramref name="attributeType"/> is <c>null</c>.</exception>
        public static object ConvertFromAmlValue(IAttributeType attributeType, string attributeValue) {
            if (attributeType == null) {
                throw new ParameterException("attributeType", "ConvertFromAmlValue");
            }

            object retValue = null;
            switch (attributeType.DataType) {
                case AttributeDataType.Date:
                    DateTime dateOnly;
                    // A failed parse is ignored and leaves DateTime.MinValue in the out value,
                    // which is returned as if it were a real date. NoCurrentDateDefault only
                    // matters for formats that carry no date part.
                    DateTime.TryParseExact(
                        attributeValue,
                        "MM/dd/yyyy", // sync with time value format if you modify this!
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal | DateTimeStyles.NoCurrentDateDefault,
                        out dateOnly);
                    retValue = dateOnly;
                    break;
                case AttributeDataType.Time:
                    DateTime timeOnly;
                    // With no date in the format, the parsed time falls on today's date, because
                    // NoCurrentDateDefault is not given here.
                    DateTime.TryParseExact(
                        attributeValue,
                        "HH:mm:ss.fff", // sync with date value format if you modify this!
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal,
                        out timeOnly);
                    retValue = timeOnly;
                    break;
                case AttributeDataType.Timestamp:
                    DateTime dateTime;
                    // The time part comes before the date part, separated by a semicolon, for
                    // example "14:05:09.123;03/27/2021". This must match the format used by
                    // ConvertToAmlValue.
                    DateTime.TryParseExact(
                        attributeValue,
                        "HH:mm:ss.fff;MM/dd/yyyy", // sync with timeOnly and dateOnly value format if you modify this!
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal,
                        out dateTime);
                    retValue = dateTime;
                    break;
                case AttributeDataType.Html:
                    // The text is escaped before line breaks are normalised, so the inserted <br
                    // /> tags stay as markup. Every CRLF or bare CR is first turned into LF, so
                    // each break becomes exactly one <br />.
                    retValue = GraphicUtility.EscapeXmlText(attributeValue)
                        .Replace("\r\n", "\n")
                        .Replace("\r", "\n")
                        .Replace("\n", "\r\n\r\n<br />");
                    break;
                default:
                    retValue = attributeValue;
                    break;
            }
            return retValue;
        }

        /// <summary>
        /// Converts an attribute value into its aml mime string. Rich text values are converted into plain text
        /// and their aml data type is set to character string.
        /// </summary>
        /// <param name="attributeValue">The attribute value.</param>
        /// <param name="attributeType">The attribute type.</param>
        /// <param name="dataType">A reference to the corresponding aml data type.</param>
        /// <returns>The aml mime string representation of the attribute value.</returns>
        /// <exception cref="ParameterException">The <paramref name="attributeType"/> is <c>null</c>.</exception>
        public static string ConvertToAmlValue(
            object attributeValue,
            IAttributeType attributeType,
            out AttributeDataType dataType)
        {
            if (attributeType == null)
            {
                throw new ParameterException("attributeType", "ConvertToAmlValue");
            }

            dataType = attributeType.DataType;
            switch (attributeType.DataType)
            {
                case AttributeDataType.Date:
                    // The casts assume the value is a boxed DateTime; a null or any other type
                    // throws an InvalidCastException or NullReferenceException here.
                    return ((DateTime)attributeValue).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                case AttributeDataType.Time:
                    // Export writes three fractional digits, matching the format that
                    // ConvertFromAmlValue expects on import.
                    return ((DateTime)attributeValue).ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case AttributeDataType.Timestamp:
                    return ((DateTime)attributeValue).ToString("HH:mm:ss.fff;MM/dd/yyyy", CultureInfo.InvariantCulture);
                case AttributeDataType.Html:
                    dataType = AttributeDataType.MultiLineText;
                    // Rich text is reduced to plain text, and the out data type is switched so the
                    // caller writes a character string attribute.
                    return HtmlUtility.HtmlToPlainText(attributeValue.ToString());
                default:
                    // Null values are written as an empty string.
                    return (attributeValue ?? string.Empty).ToString();
            }
        }

        /// <summary>
        /// Converts an attribute value into its aml mime string. If <paramref name="attributeValue"/> is a <see cref="DateTime"/> object,
        /// the result will be its string representation in format "HH:mm:ss.fff;MM/dd/yyyy".
        /// </summary>
        /// <param name="attributeValue">The value to convert</param>
        /// <returns>The aml mime string representation of the attribute value.</returns>
        public static string ConvertToAmlValue(object attributeValue) {
            if (attributeValue is DateTime) {
                return ((DateTime)attributeValue).ToString("HH:mm:ss.fff;MM/dd/yyyy", CultureInfo.InvariantCulture);
            }
            return (attributeValue ?? string.Empty).ToString();
        }

        /// <summary>
        /// Creates the exporter settings string from the packaged configuration.
        /// </summary>
        /// <param name="outputUri">The output uri specifying the aml file.</param>
        /// <returns>The exporter settings string.</returns>
        public static string CreateExporterSettings(string outputUri) {
            SettingsBuilder builder = new SettingsBuilder();
            builder.FromXml(GetExporterDefaultSettings());

            SettingsSection config = builder.ToSettingsSection();
            // The default settings are rebuilt on every call and only the file path is
            // overwritten; all other values keep their defaults, and the path is stored through
            // the same encoding used for file-path settings.
            config.Settings.GetSetting("ExportFilePath").Value =
                SettingType.EncodeFilePaths(new string[] { outputUri });
            builder.FromSettingsSection(config);

            return builder.ToXml("AmlExporterSettings");
        }

        /// <summary>
        /// Creates the importer settings string from the packaged configuration.
        /// </summary>
        /// <param name="intputUri">The input uri specifying the aml file.</param>
        /// <returns>The importer settings string.</returns>
        public static string CreateImporterSettings(string intputUri) {
            SettingsBuilder builder = new SettingsBuilder();
            builder.FromXml(GetImporterDefaultSettings());

            SettingsSection config = builder.ToSettingsSection();
            config.Settings.GetSetting("ImportFilePath").Value =
                SettingType.EncodeFilePaths(new string[] { intputUri });
            builder.FromSettingsSection(config);

            return builder.ToXml("AmlImporterSettings");
        }

        /// <summary>
        /// Converts an <see cref="ArrowheadInfo"/> object into the corresponding aml arrow type string.
        /// </summary>
        /// <param name="arrowhead">The arrowhead info to convert.</param>
        /// <returns>The corresponding aml arrow type string.</returns>
        public static string FromArrowheadInfo(ArrowheadInfo arrowhead) {
            switch (arrowhead.Type) {
                case ArrowheadType.None:
                    return "0";
                case ArrowheadType.Generic: // actually Polygon
                    return "65535";

                case ArrowheadType.Arrow1:
                    return "ST_ARROW_SMPL_PNT";
                case ArrowheadType.Arrow2:
                    return "ST_ARROW_FILLED_PNT";
                case ArrowheadType.Arrow3:
                    return "ST_ARROW_DOUBLE_PNT";
                case ArrowheadType.Arrow4:
                    return "ST_AGGREG";
                case ArrowheadType.Arrow5:
                    return "ST_ARROW_FILLED_CIRCLE";
                case ArrowheadType.Arrow6:
                    return "ST_ARROW_EMPTY_CIRCLE";
                case ArrowheadType.Arrow7:
                    return "ST_ARROW_IEF_1";
                case ArrowheadType.Arrow8:
                    return "ST_ARROW_IEF_C";
                case ArrowheadType.Arrow9:
                    return "ST_ARROW_IEF_N";
                case ArrowheadType.Arrow10:
                    return "ST_ARROW_IEF_CN";
                case ArrowheadType.Arrow11:
                    return "ST_ARROW_IEF_2";
                case ArrowheadType.Arrow12:
                    return "ST_ARR_GNRL";
                case ArrowheadType.Arrow13:
                    return "ST_ARR_DIAM";
                case ArrowheadType.Bpmn1:
                    return "ST_BPMN_MESSAGE_FLOW";

                case ArrowheadType.Infoflow1:
                    return "ST_ARROW_1";
                case ArrowheadType.Infoflow2:
                    return "ST_ARROW_2";
                case ArrowheadType.Infoflow3:
                    return "ST_ARROW_3";
                case ArrowheadType.Infoflow4:
                    return "ST_ARROW_4";
                case ArrowheadType.Infoflow5:
                    return "ST_ARROW_5";
                case ArrowheadType.Infoflow6:
                    return "ST_ARROW_6";
                case ArrowheadType.Infoflow7:
                    return "ST_ARROW_7";
                case ArrowheadType.Infoflow8:
                    return "ST_ARROW_8";
                case ArrowheadType.Infoflow9:
                    return "ST_ARROW_9";
                case ArrowheadType.Infoflow10:
                    return "ST_ARROW_10";
                case ArrowheadType.Infoflow11:
                    return "ST_ARROW_11";
                case ArrowheadType.Infoflow12:
                    return "ST_ARROW_12";
                case ArrowheadType.Infoflow13:
                    return "ST_ARROW_13";
                case ArrowheadType.Infoflow14:
                    return "ST_ARROW_14";
                case ArrowheadType.Infoflow15:
                    return "ST_ARROW_15";
                case ArrowheadType.Infoflow16:
                    return "ST_ARROW_16";
                case ArrowheadType.Infoflow17:
                    return "ST_ARROW_17";
                case ArrowheadType.Infoflow18:
                    return "ST_ARROW_18";
                case ArrowheadType.Infoflow19:
                    return "ST_ARROW_19";
                case ArrowheadType.Infoflow20:
                    return "ST_ARROW_20";
                case ArrowheadType.Infoflow21:
                    return "ST_ARROW_21";
                case ArrowheadType.Infoflow22:
                    return "ST_ARROW_22";
                case ArrowheadType.Infoflow23:
                    return "ST_ARROW_23";
                case ArrowheadType.Infoflow24:
                    return "ST_ARROW_24";
                case ArrowheadType.Infoflow25:
                    return "ST_SAP_ARROW_BLUE";
                case ArrowheadType.Infoflow26:
                    return "ST_SAP_ARROW_GREEN";
                case ArrowheadType.Infoflow27:
                    return "ST_SAP_ARROW_LIGHT_BLUE";
                case ArrowheadType.Infoflow28:
                    return "ST_SAP_ARROW_ORANGE";
                case ArrowheadType.Infoflow29:
                    return "ST_ARROW_FILLED_PNT_WHITE"; 
            }
            // Unmapped arrowhead types are written as "0", which reads back as None.
            return "0";
        }

        /// <summary>
        /// Converts an <see cref="AttributeDisplayAlignment"/> value into its aml attribute alignment string representation.
        /// </summary>
        /// <param name="alignment">The alignment value to convert.</param>
        /// <returns>The corresponding aml attribute alignment string.</returns>
        public static string FromAttributeDisplayAlignment(AttributeDisplayAlignment alignment) {
            switch (alignment) {
                case AttributeDisplayAlignment.Left:
                    return "LEFT";
                case AttributeDisplayAlignment.Center:
                    return "CENTER";
                case AttributeDisplayAlignment.Right:
                    return "RIGHT";
            }
            return "LEFT";
        }

        /// <summary>
        /// Converts an <see cref="AttributeDisplayFlags"/> value into its aml symbol flag string representation.
        /// </summary>
        /// <param name="displayFlags">The display flags to convert.</param>
        /// <param name="asFFTextOccSymbolFlag">Used to convert the value for use as attribute of type <c>FFTextOccSymbolFlag</c>.
        /// Mostly the aml strings are identical but at least <see cref="AttributeDisplayFlags.TypeName"/> has an
        /// exceptional representation.</param>
        /// <returns>The corresponding aml symbol flag string.</returns>
        /// <remarks>From manual: "Please note, that it's suggested to leave ATTRNAME, ATTRNAME_AND_SYMBOL and SYMBOL set, even if
        /// no attribute name or symbol should be displayed directly. A proper de-featuring should be set via the attribute type."</remarks>
        public static string FromAttributeDisplayFlags(AttributeDisplayFlags displayFlags, bool asFFTextOccSymbolFlag) {
            if (displayFlags == AttributeDisplayFlags.ValueAsText) {
                return "TEXT";
            }
            if (displayFlags == AttributeDisplayFlags.ValueAsSymbol) {
                return "SYMBOL";
            }
            // The aml name differs between the two targets. The non-FFText strings have no post-it
            // variant, so post-it combinations drop to their base string and lose the post-it bit
            // on a round trip.
            if (displayFlags == (AttributeDisplayFlags.TypeName | AttributeDisplayFlags.ValueAsText)) {
                if (!asFFTextOccSymbolFlag) {
                    return "WIDTH_ATTR_NAME";
                }
                return "ATTRNAME";
            }
            if (displayFlags == (AttributeDisplayFlags.TypeName | AttributeDisplayFlags.ValueAsSymbol)) {
                if (!asFFTextOccSymbolFlag) {
                    return "ATTR_NAME_AND_SYMBOL";
                }
                return "ATTRNAME_AND_SYMBOL";
            }
            if (displayFlags == (AttributeDisplayFlags.ValueAsText | AttributeDisplayFlags.PostItNote)) {
                if (!asFFTextOccSymbolFlag) {
                    return "TEXT";
                }
                return "POSTIT";
            }
            if (displayFlags == (AttributeDisplayFlags.ValueAsSymbol | AttributeDisplayFlags.PostItNote)) {
                if (!asFFTextOccSymbolFlag) {
                    return "SYMBOL";
                }
                return "SYMBOL_AND_POSTIT";
            }
            if (displayFlags == (AttributeDisplayFlags.TypeName |
                AttributeDisplayFlags.ValueAsText | AttributeDisplayFlags.PostItNote)) {
                if (!asFFTextOccSymbolFlag) {
                    return "WIDTH_ATTR_NAME";
                }
                return "ATTRNAME_AND_POSTIT";
            }
            if (displayFlags == (AttributeDisplayFlags.TypeName |
                AttributeDisplayFlags.ValueAsSymbol | AttributeDisplayFlags.PostItNote)) {
                if (!asFFTextOccSymbolFlag) {
                    return "ATTR_NAME_AND_SYMBOL";
                }
                return "ATTRNAME_AND_SYMBOL_AND_POSTIT";
            }
            // Any other combination, including None, is written as TEXT.
            return "TEXT";
        }

        /// <summary>
        /// Converts an <see cref="AttributeDisplayPort"/> value into its aml attribute port string representation.
        /// </summary>
        /// <param name="port">The attribute port value to convert.</param>
        /// <returns>The corresponding aml attribute port string.</returns>
        public static string FromAttributeDisplayPort(AttributeDisplayPort port) {
            switch (port) {
                case AttributeDisplayPort.Center:
                    return "CENTER";
                case AttributeDisplayPort.North:
                    return "N";
                case AttributeDisplayPort.NorthEast:
                    return "NE";
                case AttributeDisplayPort.East:
                    return "E";
                case AttributeDisplayPort.SouthEast:
                    return "SE";
                case AttributeDisplayPort.South:
                    return "S";
                case AttributeDisplayPort.SouthWest:
                    return "SW";
                case AttributeDisplayPort.West:
                    return "W";
                case AttributeDisplayPort.NorthWest:
                    return "NW";
                case AttributeDisplayPort.None:
                    return "NONE";
                case AttributeDisplayPort.UpperMiddle:
                    return "UPPER_MIDDLE";
                case AttributeDisplayPort.LowerMiddle:
                    return "LOWER_MIDDLE";
                case AttributeDisplayPort.Free:
                    return "PORT_FREE";
            }
            return "CENTER";
        }

        /// <summary>
        /// Converts the aml handling method, fill color, gradient direction and line color characteristics of a symbol into
        /// their corresponding aml symbol fill color type string.
        /// </summary>
        /// <param name="brushType">The symbol handling method as BrushType value.</param>
        /// <param name="gradient">The aml gradient direction (may be created by using <see cref="BrushInfo.CreateLinearGradient"/>).</param>
        /// <param name="color">The symbol fill color (will be changed for gradient direction).</param>
        /// <param name="color2">The symbol line color (it's the dimly colored one in standard aml diagrams, will be changed for gradient direction).</param>
        /// <returns>The corresponding aml symbol fill color type string.</returns>
        public static string FromBrushType(BrushType brushType, BrushInfo.LinearGradient gradient, ref Color color, out Color color2) {
            // color2 is only meaningful for gradients; for every other result it stays
            // Color.Empty.
            color2 = Color.Empty;
            switch (brushType) {
                case BrushType.Solid:
                    // Transparency is detected only by equality with Color.Transparent; another
                    // colour with zero alpha is still written as SOLID.
                    return (color == Color.Transparent) ? "TRANSPARENT" : "SOLID";
                case BrushType.Hatch:
                    // Hatch and texture brushes have no aml equivalent, so null is returned and
                    // the caller must handle a missing fill type.
                    return null;
                case BrushType.Texture:
                    return null;
                case BrushType.LinearGradient:
                    // A gradient brush without gradient data cannot be expressed, so null is
                    // returned and the colours are left unchanged.
                    if (gradient == null) {
                        return null;
                    }
                    
                    color = gradient.StartingColor;
                    color2 = gradient.EndingColor;
                    LinearGradientMode mode = gradient.Mode;
                    if (gradient.Angle != null) {
                        // correct angles to [0, 360](degrees) if necessary
                        // Beware: Angles are degrees only!
                        float modAngle = gradient.Angle.Value % 360;
                        if (modAngle < 0) {
                            modAngle = modAngle + 360;
                        }

                        // convert to 45(degrees) headings ([0, 7], 8 wraps to 0), adding 22 rounds to the nearest heading
                        switch ((int)((modAngle + 22) / 45)) {
                            case 0:
                            case 8:
                                color = gradient.StartingColor;
                                color2 = gradient.EndingColor;
                                mode = LinearGradientMode.Horizontal;
                                break;
                            case 1:
                                color = gradient.StartingColor;
                                color2 = gradient.EndingColor;
                                mode = LinearGradientMode.ForwardDiagonal;
                                break;
                            case 2:
                                color = gradient.StartingColor;
                                color2 = gradient.EndingColor;
                                mode = LinearGradientMode.Vertical;
                                break;
                            case 3:
                                color = gradient.StartingColor;
                                color2 = gradient.EndingColor;
                                mode = LinearGradientMode.BackwardDiagonal;
                                break;
                            // Headings 4 to 7 point opposite to headings 0 to 3, so the colours
                            // are swapped and the same aml mode is reused.
                            case 4:
                                color = gradient.EndingColor;
                                color2 = gradient.StartingColor;
                                mode = LinearGradientMode.Horizontal;
                                break;
                            case 5:
                                color = gradient.EndingColor;
                                color2 = gradient.StartingColor;
                                mode = LinearGradientMode.ForwardDiagonal;
                                break;
                            case 6:
                                color = gradient.EndingColor;
                                color2 = gradient.StartingColor;
                                mode = LinearGradientMode.Vertical;
                                break;
                            case 7:
                                color = gradient.EndingColor;
                                color2 = gradient.StartingColor;
                                mode = LinearGradientMode.BackwardDiagonal;
                                break;
                        }
                    }

                    switch (mode) {
                        case LinearGradientMode.Horizontal:
                            return "GRADIENT_LEFT";
                        case LinearGradientMode.ForwardDiagonal:
                            return "GRADIENT_DIAGONAL_TOP_LEFT";
                        case LinearGradientMode.Vertical:
                            return "GRADIENT_TOP";
                        case LinearGradientMode.BackwardDiagonal:
                            // Beware: the aml start color (and angle) is relative to the whole object, not the single symbol
                            Color temporaryColor = color;
                            color = color2;
                            color2 = temporaryColor;
                            return "GRADIENT_DIAGONAL_BOTTOM_LEFT";
                        default:
                            return null;
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts a color into its corresponding aml hex type string.
        /// </summary>
        /// <param name="color">The color to convert.</param>
        /// <param name="isHex">Whether hex string color values are enabled in the aml version used.
        /// If <c>false</c>, the int string representation of the color value is used.</param>
        /// <param name="transparentAsWhite">Depicts whether transparent colors should be converted to white.</param>
        /// <returns>The corresponding aml hex type string.</returns>
        public static string FromColor(Color color, bool isHex, bool transparentAsWhite = false) {
            if (isHex) {
                // The hex form is written in blue-green-red order, so R=0x12, G=0x34, B=0x56
                // becomes "563412". Alpha is dropped, and ToColor reads the same order back.
                return string.Format("{0:X2}{1:X2}{2:X2}", color.B, color.G, color.R);
            }

            // The transparent-as-white substitution only applies to the integer form; a hex
            // request has already returned above with the raw channels and no alpha.
            if ((color.IsEmpty || color.Equals(Color.Transparent) || color.A == 0) && transparentAsWhite) {
                return FromColor(Color.White, false, false);
            }

            int colorValue = 0;
            // The integer form packs blue into the high byte and red into the low byte. For
            // example, R=0x12, G=0x34, B=0x56 gives 0x56*65536 + 0x34*256 + 0x12 = 5649426.
            colorValue = color.B * 256 * 256 + color.G * 256 + color.R;
            return colorValue.ToString();
        }

        /// <summary>
        /// Converts a <see cref="DiagramDisplayFlags"/> value into either its aml attribute handling, aml connection mode or its aml flag component.
        /// <br />
        /// Uses bitwise operations to evaluate the flag values.
        /// </summary>
        /// <param name="displayFlags">The display flags to convert.</param>
        /// <param name="flagsComponent">The type of output component to convert to.</param>
        /// <param name="baseAmlModelFlagString">The aml model flag to base the conversion upon. This allows to
        /// convert the flag and keep all unknown stub bits untouched. Without this base value the bits would be
        /// reset by the conversion to aml hex flags.</param>
        /// <returns>The corresponding aml string.</returns>
        public static string FromDiagramDisplayFlags(
            DiagramDisplayFlags displayFlags,
            DiagramDisplayFlagsComponent flagsComponent,
            string baseAmlModelFlagString = null)
        {
            string returnString = "";
            switch (flagsComponent) {
                case DiagramDisplayFlagsComponent.AmlAttrHandling:
                    DiagramDisplayFlags actual = DiagramDisplayFlags.AttributesOverlapShape |
                        DiagramDisplayFlags.AttributesResizeShape |
                        DiagramDisplayFlags.AttributesAutoLineBreak |
                        DiagramDisplayFlags.AttributesShortened;
                    // Only a single handling bit matches a case. No bit set, or several bits set,
                    // falls back to OVERLAP.
                    switch (displayFlags & actual) {
                        case DiagramDisplayFlags.AttributesOverlapShape:
                            returnString = "OVERLAP";
                            break;
                        case DiagramDisplayFlags.AttributesResizeShape:
                            returnString = "RESIZESYM";
                            break;
                        case DiagramDisplayFlags.AttributesAutoLineBreak:
                            returnString = "BREAKATTR";
                            break;
                        case DiagramDisplayFlags.AttributesShortened:
                            returnString = "SHORTENATTR";
                            break;
                        default:
                            returnString = "OVERLAP";
                            break;
                    }
                    break;
                case DiagramDisplayFlagsComponent.AmlCxnMode:
                    DiagramDisplayFlags actual2 = DiagramDisplayFlags.ConnectionsOnlyVertical | DiagramDisplayFlags.ConnectionsAngular;
                    // Both bits set, or neither set, falls back to ONLYVERTICAL.
                    switch (displayFlags & actual2) {
                        case DiagramDisplayFlags.ConnectionsOnlyVertical:
                            returnString = "ONLYVERTICAL";
                            break;
                        case DiagramDisplayFlags.ConnectionsAngular:
                            returnString = "ANGULAR";
                            break;
                        default:
                            returnString = "ONLYVERTICAL";
                            break;
                    }
                    break;
                case DiagramDisplayFlagsComponent.AmlFlag:
                    int baseModelFlagValue;
                    int.TryParse(baseAmlModelFlagString ?? string.Empty, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out baseModelFlagValue);
                    // The base flag is parsed as hex so that unknown bits survive the round trip;
                    // an unparsable or null base gives 0. EmblemSymbolHideSymbolColors is always
                    // added, and the two known bits below are only ever set, never cleared, so a
                    // bit already set in the base stays set.
                    AmlModelFlags modelFlag = (AmlModelFlags)baseModelFlagValue | AmlModelFlags.EmblemSymbolHideSymbolColors;
                    if ((displayFlags & DiagramDisplayFlags.ShowBackgroundPicture) == DiagramDisplayFlags.ShowBackgroundPicture) {
                        modelFlag |= AmlModelFlags.FillByLogo;
                    }
                    if ((displayFlags & DiagramDisplayFlags.HideAssignmentSymbols) == DiagramDisplayFlags.HideAssignmentSymbols) {
                        modelFlag |= AmlModelFlags.HSymbolOff;
                    }
                    // The result is written as lowercase hex with no padding, which is the form
                    // the base argument is parsed from.
                    returnString = ((int)modelFlag).ToString("x");
                    break;
            }
            return returnString;
        }

        /// <summary>
        /// Converts the <see cref="LaneOrientation"/> value into its aml lane orientation string representation.
        /// </summary>
        /// <param name="orientation">The lane orientation value to convert.</param>
        /// <returns>The corresponding aml lane orientation string.</returns>
        public static string FromLaneOrientation(LaneOrientation orientation) {
            switch (orientation) {
                case LaneOrientation.RowLike:
                    return "VERTICAL";
                case LaneOrientation.ColumnLike:
                    return "HORIZONTAL";
            }
            return "HORIZONTAL";
        }

        /// <summary>
        /// Returns the aml converting importer default settings as string.
        /// </summary>
        /// <returns>The aml converting importer default settings string.</returns>
        public static string GetConvertingImporterDefaultSettings() {
            SettingsBuilder builder = new SettingsBuilder();
            Setting importFilePath = builder.AddNewSetting("ImportFilePath");
            importFilePath.SetSettingType(SettingType.CreateFilePathType(false, null, PluginResources.AmlFileTypeFilterString, SettingType.WebHandlingType.Upload));
            importFilePath.IsRequired = true;
            importFilePath.CategoryPath = PluginResources.Settings_ImportGeneralCategoryPath;
            importFilePath.DisplayName = PluginResources.Settings_ImportFilePathDisplayName;
            Setting configFilePath = builder.AddNewSetting("ConverterConfigFilePath");
            configFilePath.SetSettingType(SettingType.CreateFilePathType(false, null, PluginResources.ConverterConfigFileTypeFilterString, SettingType.WebHandlingType.None));
            configFilePath.IsRequired = false;
            configFilePath.CategoryPath = PluginResources.Settings_ImportGeneralCategoryPath;
            configFilePath.DisplayName = PluginResources.Settings_ConverterConfigFilePathDisplayName;
            Setting simulate = builder.AddNewSetting("Simulation");
            simulate.SetSettingType(SettingType.CreateOptionType("Simulation"));
            simulate.IsRequired = false;
            simulate.CategoryPath = PluginResources.Settings_ImportGeneralCategoryPath;
            simulate.DisplayName = PluginResources.Settings_SimulateImport;
            return builder.ToXml("AmlConvertingImporterDefaultSettings");
        }

        /// <summary>
        /// Returns the aml exporter default settings as string.
        /// </summary>
        /// <returns>The aml exporter default settings string.</returns>
        public static string GetExporterDefaultSettings() {
            SettingsBuilder builder = new SettingsBuilder();
            Setting exportFilePath = builder.AddNewSetting("ExportFilePath");
            exportFilePath.SetSettingType(SettingType.CreateFilePathType(false, null, PluginResources.AmlFileTypeFilterString, SettingType.WebHandlingType.Download));
            exportFilePath.IsRequired = true;
            exportFilePath.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportFilePath.DisplayName = PluginResources.Settings_ExportFilePathDisplayName;
            Setting behaviorSelection = builder.AddNewSetting("ExportBehaviorSelection");
            behaviorSelection.SetSettingType(SettingType.CreateSelectionType(true));
            behaviorSelection.IsRequired = true;
            behaviorSelection.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            behaviorSelection.DisplayName = PluginResources.Settings_ExportBehaviorSelectionDisplayName;
            SettingType optionsBehavior = SettingType.CreateOptionType("ExportBehaviorSelection");
            Setting exportBehaviorOption2 = builder.AddNewSetting("ExportBehaviorRecursiveOption");
            exportBehaviorOption2.SetSettingType(optionsBehavior);
            exportBehaviorOption2.IsRequired = false;
            exportBehaviorOption2.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportBehaviorOption2.DisplayName = PluginResources.Settings_ExportBehaviorRecursiveOptionDisplayName;
            // Recursive export is on by default while the extended format is off.
            exportBehaviorOption2.Value = bool.TrueString;
            Setting exportBehaviorOption4 = builder.AddNewSetting("ExportBehaviorExtendedFormatOption");
            exportBehaviorOption4.SetSettingType(optionsBehavior);
            exportBehaviorOption4.IsRequired = false;
            exportBehaviorOption4.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportBehaviorOption4.DisplayName = PluginResources.Settings_ExportBehaviorExtendedFormatOptionDisplayName;
            exportBehaviorOption4.Value = bool.FalseString;
            Setting versionSelection = builder.AddNewSetting("ExportVersionSelection");
            versionSelection.SetSettingType(SettingType.CreateSelectionType(false));
            versionSelection.IsRequired = true;
            versionSelection.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            versionSelection.DisplayName = PluginResources.Settings_ExportVersionSelectionDisplayName;
            SettingType optionsExportVersion = SettingType.CreateOptionType("ExportVersionSelection");
            Setting exportAml062Option = builder.AddNewSetting("ExportVersion62Option");
            exportAml062Option.SetSettingType(optionsExportVersion);
            exportAml062Option.IsRequired = false;
            exportAml062Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml062Option.DisplayName = PluginResources.Settings_ExportVersion062OptionDisplayName;
            // In the version options only 7.0 defaults to true, so it is the preselected version
            // in this single-choice selection.
            exportAml062Option.Value = bool.FalseString;
            Setting exportAml070Option = builder.AddNewSetting("ExportVersion70Option");
            exportAml070Option.SetSettingType(optionsExportVersion);
            exportAml070Option.IsRequired = false;
            exportAml070Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml070Option.DisplayName = PluginResources.Settings_ExportVersion070OptionDisplayName;
            exportAml070Option.Value = bool.TrueString;
            Setting exportAml071Option = builder.AddNewSetting("ExportVersion71Option");
            exportAml071Option.SetSettingType(optionsExportVersion);
            exportAml071Option.IsRequired = false;
            exportAml071Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml071Option.DisplayName = PluginResources.Settings_ExportVersion071OptionDisplayName;
            exportAml071Option.Value = bool.FalseString;
            Setting exportAml072Option = builder.AddNewSetting("ExportVersion72Option");
            exportAml072Option.SetSettingType(optionsExportVersion);
            exportAml072Option.IsRequired = false;
            exportAml072Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml072Option.DisplayName = PluginResources.Settings_ExportVersion072OptionDisplayName;
            exportAml072Option.Value = bool.FalseString;
            Setting exportAml096Option = builder.AddNewSetting("ExportVersion96Option");
            exportAml096Option.SetSettingType(optionsExportVersion);
            exportAml096Option.IsRequired = false;
            exportAml096Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml096Option.DisplayName = PluginResources.Settings_ExportVersion096OptionDisplayName;
            exportAml096Option.Value = bool.FalseString;
            Setting exportAml097Option = builder.AddNewSetting("ExportVersion97Option");
            exportAml097Option.SetSettingType(optionsExportVersion);
            exportAml097Option.IsRequired = false;
            exportAml097Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml097Option.DisplayName = PluginResources.Settings_ExportVersion097OptionDisplayName;
            exportAml097Option.Value = bool.FalseString;
            Setting exportAml098Option = builder.AddNewSetting("ExportVersion98Option");
            exportAml098Option.SetSettingType(optionsExportVersion);
            exportAml098Option.IsRequired = false;
            exportAml098Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml098Option.DisplayName = PluginResources.Settings_ExportVersion098OptionDisplayName;
            exportAml098Option.Value = bool.FalseString;
            Setting exportAml100Option = builder.AddNewSetting("ExportVersion100Option");
            exportAml100Option.SetSettingType(optionsExportVersion);
            exportAml100Option.IsRequired = false;
            exportAml100Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml100Option.DisplayName = PluginResources.Settings_ExportVersion100OptionDisplayName;
            exportAml100Option.Value = bool.FalseString;
            AddLanguageSettingOptions(builder);
            return builder.ToXml("AmlExporterDefaultSettings");
        }

        /// <summary>
        /// Returns the aml importer default settings as string.
        /// </summary>
        /// <returns>The aml importer default settings string.</returns>
        public static string GetImporterDefaultSettings() {
            SettingsBuilder builder = new SettingsBuilder();
            Setting importFilePath = builder.AddNewSetting("ImportFilePath");
            importFilePath.SetSettingType(SettingType.CreateFilePathType(false, null, PluginResources.AmlFileTypeFilterString, SettingType.WebHandlingType.Upload));
            importFilePath.IsRequired = true;
            importFilePath.CategoryPath = PluginResources.Settings_ImportGeneralCategoryPath;
            importFilePath.DisplayName = PluginResources.Settings_ImportFilePathDisplayName;
            return builder.ToXml("AmlImporterDefaultSettings");
        }

        /// <summary>
        /// Converts an aml arrow type string into its corresponding <see cref="ArrowheadInfo"/> object.
        /// </summary>
        /// <param name="amlArrowTypeString">The aml arrow type to convert into framework type.</param>
        /// <param name="defaultPen">The fallback pen to use if the method cannot set up a valid pen for this arrow type.</param>
        /// <param name="defaultBrush">The fallback brush to use if the method cannot set up a valid brush for this arrow type.</param>
        /// <returns>The corresponding ArrowheadInfo object.</returns>
        public static ArrowheadInfo ToArrowheadInfo(
            string amlArrowTypeString,
            PenInfo defaultPen,
            BrushInfo defaultBrush)
        {
            // The type is resolved first because the pen and brush fallbacks depend on it.
            ArrowheadType type = ToArrowheadType(amlArrowTypeString);
            var pen = ToArrowheadPen(type, defaultPen);
            var brush = ToArrowheadBrush(type, defaultBrush);

            return new ArrowheadInfo { Type = type, Pen = pen, Brush = brush };
        }

        /// <summary>
        /// Converts an aml attribute alignment string into the corresponding
        /// <see cref="AttributeDisplayAlignment"/> value representation.
        /// </summary>
        /// <param name="amlAlignmentString">The aml attribute alignment string to convert.</param>
        /// <returns>The corresponding alignment value.</returns>
        public static AttributeDisplayAlignment ToAttributeDisplayAlignment(string amlAlignmentString) {
            switch (amlAlignmentString) {
                case "LEFT":
                    return AttributeDisplayAlignment.Left;
                case "CENTER":
                    return AttributeDisplayAlignment.Center;
                case "RIGHT":
                    return AttributeDisplayAlignment.Right;
            }
            return AttributeDisplayAlignment.Left;
        }

        /// <summary>
        /// Converts the aml diplay flags from attributes into the <see cref="AttributeDisplayFlags"/> enum representation,
        /// which does not provide the subtle differences that aml string representations allow.
        /// </summary>
        /// <param name="amlSymbolFlagString">The aml symbol flag string to convert.</param>
        /// <returns>The corresponding <see cref="AttributeDisplayFlags"/> recommended to use for the framework interface.</returns>
        public static AttributeDisplayFlags ToAttributeDisplayFlags(string amlSymbolFlagString) {
            switch (amlSymbolFlagString) {
                case "TEXT":
                    return AttributeDisplayFlags.ValueAsText;
                case "SYMBOL":
                    return AttributeDisplayFlags.ValueAsSymbol;
                case "ATTRNAME":
                case "WIDTH_ATTR_NAME":
                    return AttributeDisplayFlags.TypeName | AttributeDisplayFlags.ValueAsText;
                case "ATTRNAME_AND_SYMBOL":
                case "ATTR_NAME_AND_SYMBOL":
                    return AttributeDisplayFlags.TypeName | AttributeDisplayFlags.ValueAsSymbol;
                case "POSTIT": 
                    return AttributeDisplayFlags.ValueAsText | AttributeDisplayFlags.PostItNote;
                case "SYMBOL_AND_POSTIT":
                    return AttributeDisplayFlags.ValueAsSymbol | AttributeDisplayFlags.PostItNote;
                case "ATTRNAME_AND_POSTIT":
                    return AttributeDisplayFlags.TypeName | AttributeDisplayFlags.ValueAsText | AttributeDisplayFlags.PostItNote;
                case "ATTRNAME_AND_SYMBOL_AND_POSTIT":
                    return AttributeDisplayFlags.TypeName | AttributeDisplayFlags.ValueAsSymbol | AttributeDisplayFlags.PostItNote;
            }
            return AttributeDisplayFlags.ValueAsText;
        }

        /// <summary>
        /// Converts an aml attribute port string into the corresponding
        /// <see cref="AttributeDisplayPort"/> value representation.
        /// </summary>
        /// <param name="amlPortString">The aml attribute port string to convert.</param>
        /// <returns>The corresponding attribute port value.</returns>
        public static AttributeDisplayPort ToAttributeDisplayPort(string amlPortString) {
            switch (amlPortString) {
                case "CENTER":
                    return AttributeDisplayPort.Center;
                case "N":
                    return AttributeDisplayPort.North;
                case "NE":
                    return AttributeDisplayPort.NorthEast;
                case "E":
                    return AttributeDisplayPort.East;
                case "SE":
                    return AttributeDisplayPort.SouthEast;
                case "S":
                    return AttributeDisplayPort.South;
                case "SW":
                    return AttributeDisplayPort.SouthWest;
                case "W":
                    return AttributeDisplayPort.West;
                case "NW":
                    return AttributeDisplayPort.NorthWest;
                case "NONE":
                    return AttributeDisplayPort.None;
                case "UPPER_MIDDLE":
                    return AttributeDisplayPort.UpperMiddle;
                case "LOWER_MIDDLE":
                    return AttributeDisplayPort.LowerMiddle;
                case "PORT_FREE":
                    return AttributeDisplayPort.Free;
            }
            return AttributeDisplayPort.Center;
        }

        /// <summary>
        /// Converts the aml color type string, gradient direction and colors into their corresponding framework handling
        /// method, fill color, line color and gradient direction characteristics of a symbol.
        /// </summary>
        /// <param name="amlBrushTypeString">The aml color type string.</param>
        /// <param name="color">The symbol fill color (will be changed for gradient direction).</param>
        /// <param name="color2">The symbol line color (it's the dimly colored one in standard aml diagrams, will be changed for gradient direction).</param>
        /// <param name="gradient">The aml gradient direction (may be created by using <see cref="BrushInfo.CreateLinearGradient"/>).</param>
        /// <returns>The handling method as BrushType value. If the aml type string is unknown, the function returns <c>null</c>.</returns>
        public static BrushType? ToBrushType(string amlBrushTypeString, ref Color color, ref Color color2, out BrushInfo.LinearGradient gradient) {
            gradient = null;
            switch (amlBrushTypeString) {
                case "SOLID":
                    return BrushType.Solid;
                case "TRANSPARENT":
                    color = Color.Transparent;
                    return BrushType.Solid;
                case "GRADIENT_LEFT":
                    gradient = new BrushInfo.LinearGradient();
                    gradient.Angle = null;
                    gradient.Mode = LinearGradientMode.Horizontal;
                    gradient.StartingColor = color;
                    gradient.EndingColor = color2;
                    return BrushType.LinearGradient;
                case "GRADIENT_TOP":
                    gradient = new BrushInfo.LinearGradient();
                    gradient.Angle = null;
                    gradient.Mode = LinearGradientMode.Vertical;
                    gradient.StartingColor = color;
                    gradient.EndingColor = color2;
                    return BrushType.LinearGradient;
                case "GRADIENT_DIAGONAL_TOP_LEFT":
                    gradient = new BrushInfo.LinearGradient();
                    gradient.Angle = null;
                    gradient.Mode = LinearGradientMode.ForwardDiagonal;
                    gradient.StartingColor = color;
                    gradient.EndingColor = color2;
                    return BrushType.LinearGradient;
                case "GRADIENT_DIAGONAL_BOTTOM_LEFT":
                    gradient = new BrushInfo.LinearGradient();
                    gradient.Angle = null;
                    // The colours are swapped on import to mirror the swap in FromBrushType, and
                    // the ref parameters are updated so the caller sees the swapped pair.
                    gradient.Mode = LinearGradientMode.BackwardDiagonal;
                    gradient.StartingColor = color2;
                    gradient.EndingColor = color;
                    color = gradient.StartingColor;
                    color2 = gradient.EndingColor;
                    return BrushType.LinearGradient;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts an aml color string representation into a <see cref="Color"/> object.
        /// </summary>
        /// <param name="amlColorString">The color value to convert.</param>
        /// <param name="isHex">Whether hex string color values are enabled in the aml version used.</param>
        /// <returns>The corresponding <see cref="Color"/> object.</returns>
        public static Color ToColor(string amlColorString, bool isHex) {
            // Null or empty input gives Color.Empty, which is distinct from black.
            if (string.IsNullOrEmpty(amlColorString)) {
                return Color.Empty;
            }

            string hexBgrString = string.Empty;
            if (isHex) {
                // Short hex strings are left-padded to six digits so the three two-digit slices
                // below always exist; "FF" becomes "0000FF" and reads as red 255. A longer string
                // keeps only its last six digits.
                hexBgrString = amlColorString.PadLeft(6, '0');
            } else {
                var bgrInt = 0;
                // A non-numeric integer string leaves bgrInt at 0 and gives black rather than
                // failing. A negative value formats as eight hex digits, of which only the last
                // six are used.
                int.TryParse(amlColorString, out bgrInt);
                hexBgrString = bgrInt.ToString("X6");
            }
            // The string is in blue-green-red order, so the last two digits are red, the middle
            // two green and the first two blue.
            return Color.FromArgb(
                Convert.ToInt32(hexBgrString.Substring(hexBgrString.Length - 2, 2), 16),
                Convert.ToInt32(hexBgrString.Substring(hexBgrString.Length - 4, 2), 16),
                Convert.ToInt32(hexBgrString.Substring(hexBgrString.Length - 6, 2), 16));
        }

        /// <summary>
        /// Converts an aml handling, connection mode or flag string value into the corresponding <see cref="DiagramDisplayFlags"/> value.
        /// <br />
        /// Uses bitwise operations to include the aml values.
        /// </summary>
        /// <param name="amlString">The aml string value to convert.</param>
        /// <param name="flagsComponent">The type of input component to convert from.</param>
        /// <returns>The corresponding <see cref="DiagramDisplayFlags"/> value.</returns>
        public static DiagramDisplayFlags ToDiagramDisplayFlags(string amlString, DiagramDisplayFlagsComponent flagsComponent) {
            DiagramDisplayFlags flags = (DiagramDisplayFlags)0;
            switch (flagsComponent) {
                case DiagramDisplayFlagsComponent.AmlAttrHandling:
                    switch (amlString) {
                        case "OVERLAP":
                            flags = DiagramDisplayFlags.AttributesOverlapShape;
                            break;
                        case "RESIZESYM":
                            flags = DiagramDisplayFlags.AttributesResizeShape;
                            break;
                        case "BREAKATTR":
                            flags = DiagramDisplayFlags.AttributesAutoLineBreak;
                            break;
                        case "SHORTENATTR":
                            flags = DiagramDisplayFlags.AttributesShortened;
                            break;
                        default:
                            // Unknown or null strings map to the same default that the export
                            // direction uses.
                            flags = DiagramDisplayFlags.AttributesOverlapShape;
                            break;
                    }
                    return flags;
                case DiagramDisplayFlagsComponent.AmlCxnMode:
                    switch (amlString) {
                        case "ONLYVERTICAL":
                            flags = DiagramDisplayFlags.ConnectionsOnlyVertical;
                            break;
                        case "ANGULAR":
                            flags = DiagramDisplayFlags.ConnectionsAngular;
                            break;
                        default:
                            flags = DiagramDisplayFlags.ConnectionsOnlyVertical;
                            break;
                    }
                    return flags;
                case DiagramDisplayFlagsComponent.AmlFlag:
                    var modelFlag = 0;
                    // An unparsable flag string leaves modelFlag at 0, so no flags are set. Only
                    // the two known bits are read back; every other bit is ignored here and must
                    // be carried separately through the base flag when exporting.
                    int.TryParse(amlString, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out modelFlag);
                    if ((modelFlag & (int)AmlModelFlags.FillByLogo) == (int)AmlModelFlags.FillByLogo) {
                        flags |= DiagramDisplayFlags.ShowBackgroundPicture;
                    }
                    if ((modelFlag & (int)AmlModelFlags.HSymbolOff) == (int)AmlModelFlags.HSymbolOff) {
                        flags |= DiagramDisplayFlags.HideAssignmentSymbols;
                    }
                    return flags;
            }
            return flags;
        }

        /// <summary>
        /// Converts the aml lane orientation string into the corresponding
        /// <see cref="LaneOrientation"/> value representation.
        /// </summary>
        /// <param name="amlOrientationString">The aml lane orientation string to convert.</param>
        /// <returns>The corresponding lane orientation value.</returns>
        public static LaneOrientation ToLaneOrientation(string amlOrientationString) {
            switch (amlOrientationString) {
                case "VERTICAL":
                    return LaneOrientation.RowLike;
                case "HORIZONTAL":
                    return LaneOrientation.ColumnLike;
            }
            // Unknown input gives None here, while the export direction maps None to HORIZONTAL.
            return LaneOrientation.Floating;
        }

        private static void AddLanguageSettingOptions(SettingsBuilder builder) {
            var selections = builder.AddNewSetting("ExportLanguageSelection");
            selections.SetSettingType(SettingType.CreateSelectionType(true));
            selections.IsRequired = false;
            selections.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            selections.DisplayName = PluginResources.Settings_ExportLanguageSelectionDisplayName;
            var optionsLanguages = SettingType.CreateOptionType("ExportLanguageSelection");

            var cultures = ExternalServices.GetAllCultures().ToArray();
            // The cultures are sorted by native name so the language options appear in a stable,
            // readable order. The comparison is culture-sensitive.
            Array.Sort(cultures, (left, right) => { return string.Compare(left.NativeName, right.NativeName); });
            foreach (var culture in cultures) {
                // Only these six cultures are offered for export, and only if the framework
                // reports them; others are skipped.
                if (culture.Name != "de-DE" && culture.Name != "de-AT" && culture.Name != "en-US" && culture.Name != "en-GB" && culture.Name != "it-IT" && culture.Name != "es-ES") {
                    continue;
                }
                // The setting name carries the LCID, and GetExportLanguageSelection parses it back
                // from this prefix, so the two must stay in sync.
                var exportLanguageOption = builder.AddNewSetting("LCID_" + culture.LCID);
                exportLanguageOption.SetSettingType(optionsLanguages);
                exportLanguageOption.IsRequired = false;
                exportLanguageOption.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
                exportLanguageOption.DisplayName = culture.NativeName;
                // All language options start unselected, so an export with no selection returns an
                // empty list from GetExportLanguageSelection.
                exportLanguageOption.Value = bool.FalseString;
            }
        }

        internal static FontInfo CreateFallbackFont() {
            // The font is built once on first call and cached in a static nullable field, so every
            // later call returns the same FontInfo; a race on first use can build it twice, and
            // the last write wins.
            return _fallbackFont ?? (FontInfo)(_fallbackFont = FontInfo.FromFont(new Font(FontFamily.GenericSansSerif, 8)));
        }

        // Gibt ein new PointF(xy, xy) zurück
        internal static PointF CreatePointF(float xy) {
            return new PointF(xy, xy);
        }

        // Gibt ein new SizeF(widthAndHeight, widthAndHeight) zurück
        internal static SizeF CreateSizeF(float widthAndHeight) {
            return new SizeF(widthAndHeight, widthAndHeight);
        }

        /// <summary>
        /// This duplicates the exporter defaults but adds a required converter config path and
        /// omits the recursive option; it is written under the same root name as the plain exporter
        /// defaults.
        /// </summary>
        internal static string GetConvertingExporterDefaultSettings() {
            SettingsBuilder builder = new SettingsBuilder();
            Setting exportFilePath = builder.AddNewSetting("ExportFilePath");
            exportFilePath.SetSettingType(SettingType.CreateFilePathType(false, null, PluginResources.AmlFileTypeFilterString, SettingType.WebHandlingType.Download));
            exportFilePath.IsRequired = true;
            exportFilePath.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportFilePath.DisplayName = PluginResources.Settings_ExportFilePathDisplayName;
            Setting configFilePath = builder.AddNewSetting("ConverterConfigFilePath");
            configFilePath.SetSettingType(SettingType.CreateFilePathType(false, null, PluginResources.ConverterConfigFileTypeFilterString, SettingType.WebHandlingType.None));
            configFilePath.IsRequired = true;
            configFilePath.CategoryPath = PluginResources.Settings_ImportGeneralCategoryPath;
            configFilePath.DisplayName = PluginResources.Settings_ConverterConfigFilePathDisplayName;
            Setting behaviorSelection = builder.AddNewSetting("ExportBehaviorSelection");
            behaviorSelection.SetSettingType(SettingType.CreateSelectionType(true));
            behaviorSelection.IsRequired = true;
            behaviorSelection.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            behaviorSelection.DisplayName = PluginResources.Settings_ExportBehaviorSelectionDisplayName;
            SettingType optionsBehavior = SettingType.CreateOptionType("ExportBehaviorSelection");
            Setting exportBehaviorOption4 = builder.AddNewSetting("ExportBehaviorExtendedFormatOption");
            exportBehaviorOption4.SetSettingType(optionsBehavior);
            exportBehaviorOption4.IsRequired = false;
            exportBehaviorOption4.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportBehaviorOption4.DisplayName = PluginResources.Settings_ExportBehaviorExtendedFormatOptionDisplayName;
            exportBehaviorOption4.Value = bool.FalseString;
            Setting versionSelection = builder.AddNewSetting("ExportVersionSelection");
            versionSelection.SetSettingType(SettingType.CreateSelectionType(false));
            versionSelection.IsRequired = true;
            versionSelection.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            versionSelection.DisplayName = PluginResources.Settings_ExportVersionSelectionDisplayName;
            SettingType optionsExportVersion = SettingType.CreateOptionType("ExportVersionSelection");
            Setting exportAml062Option = builder.AddNewSetting("ExportVersion62Option");
            exportAml062Option.SetSettingType(optionsExportVersion);
            exportAml062Option.IsRequired = false;
            exportAml062Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml062Option.DisplayName = PluginResources.Settings_ExportVersion062OptionDisplayName;
            exportAml062Option.Value = bool.FalseString;
            Setting exportAml070Option = builder.AddNewSetting("ExportVersion70Option");
            exportAml070Option.SetSettingType(optionsExportVersion);
            exportAml070Option.IsRequired = false;
            exportAml070Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml070Option.DisplayName = PluginResources.Settings_ExportVersion070OptionDisplayName;
            exportAml070Option.Value = bool.TrueString;
            Setting exportAml071Option = builder.AddNewSetting("ExportVersion71Option");
            exportAml071Option.SetSettingType(optionsExportVersion);
            exportAml071Option.IsRequired = false;
            exportAml071Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml071Option.DisplayName = PluginResources.Settings_ExportVersion071OptionDisplayName;
            exportAml071Option.Value = bool.FalseString;
            Setting exportAml072Option = builder.AddNewSetting("ExportVersion72Option");
            exportAml072Option.SetSettingType(optionsExportVersion);
            exportAml072Option.IsRequired = false;
            exportAml072Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml072Option.DisplayName = PluginResources.Settings_ExportVersion072OptionDisplayName;
            exportAml072Option.Value = bool.FalseString;
            Setting exportAml096Option = builder.AddNewSetting("ExportVersion96Option");
            exportAml096Option.SetSettingType(optionsExportVersion);
            exportAml096Option.IsRequired = false;
            exportAml096Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml096Option.DisplayName = PluginResources.Settings_ExportVersion096OptionDisplayName;
            exportAml096Option.Value = bool.FalseString;
            Setting exportAml097Option = builder.AddNewSetting("ExportVersion97Option");
            exportAml097Option.SetSettingType(optionsExportVersion);
            exportAml097Option.IsRequired = false;
            exportAml097Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml097Option.DisplayName = PluginResources.Settings_ExportVersion097OptionDisplayName;
            exportAml097Option.Value = bool.FalseString;
            Setting exportAml098Option = builder.AddNewSetting("ExportVersion98Option");
            exportAml098Option.SetSettingType(optionsExportVersion);
            exportAml098Option.IsRequired = false;
            exportAml098Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml098Option.DisplayName = PluginResources.Settings_ExportVersion098OptionDisplayName;
            exportAml098Option.Value = bool.FalseString;
            Setting exportAml100Option = builder.AddNewSetting("ExportVersion100Option");
            exportAml100Option.SetSettingType(optionsExportVersion);
            exportAml100Option.IsRequired = false;
            exportAml100Option.CategoryPath = PluginResources.Settings_ExportGeneralCategoryPath;
            exportAml100Option.DisplayName = PluginResources.Settings_ExportVersion100OptionDisplayName;
            exportAml100Option.Value = bool.FalseString;
            AddLanguageSettingOptions(builder);
            return builder.ToXml("AmlExporterDefaultSettings");
        }

        internal static List<CultureInfo> GetExportLanguageSelection(SettingCollection settings) {
            List<CultureInfo> cultures = new List<CultureInfo>();
            foreach (Setting setting in settings) {
                // Only settings whose value is exactly "True" count, which matches bool.TrueString
                // as written by the defaults.
                if (setting.Name.StartsWith("LCID_") && setting.Value == "True") {

                    // Five characters are skipped, matching the length of "LCID_".
                    string lcidString = setting.Name.Substring(5);
                    int lcid = 0;
                    if (int.TryParse(lcidString, out lcid)) {
                        try {
                            CultureInfo culture = CultureInfo.GetCultureInfo(lcid);
                            cultures.Add(culture);
                        } catch (Exception ex) {
                            ExternalServices.SystemEventLog.LogEvent(
                                typeof(AmlUtility),
                                TraceEventType.Information,
                                0,
                                @"Cannot convert lcid={0} to CultureInfo object. Error message: {1}",
                                lcid,
                                ex.Message);
                        }
                    }
                }
            }
            return cultures;
        }

        internal static CultureInfo GetFallbackCulture() {
            if (_fallbackCulture == null) {
                // Every call after the first returns the same cached instance.
                _fallbackCulture = CultureInfo.GetCultureInfo(1031);
            }
            return _fallbackCulture;
        }

        internal static bool IsExtendedFormatExportSelected(SettingCollection settings) {
            Setting setting = settings.GetSetting("ExportBehaviorExtendedFormatOption");
            // A missing setting counts as not selected.
            return setting != null && setting.Value == "True";
        }

        internal static BrushInfo ToArrowheadBrush(ArrowheadType arrowheadType, BrushInfo fallback) {
            return ArrowheadInfo.ToArrowheadBrush(arrowheadType, fallback);
        }

        internal static PenInfo ToArrowheadPen(ArrowheadType arrowheadType, PenInfo fallback) {
            return ArrowheadInfo.ToArrowheadPen(arrowheadType, fallback);
        }

        /// <summary>
        /// Converts a string value to the corresponding framework <see cref="ArrowheadType"/>.
        /// </summary>
        /// <param name="amlArrowTypeString">The aml arrow type to convert to an arrow type enum value.</param>
        /// <returns>The corresponding <see cref="ArrowheadType"/> value.</returns>
        internal static ArrowheadType ToArrowheadType(string amlArrowTypeString) {
            switch (amlArrowTypeString) {
                case "0":
                    return ArrowheadType.None;
                case "65535":
                    return ArrowheadType.Generic; // actually Polygon

                case "ST_ARROW_SMPL_PNT":
                    return ArrowheadType.Arrow1;
                case "ST_ARROW_FILLED_PNT":
                    return ArrowheadType.Arrow2;
                case "ST_ARROW_DOUBLE_PNT":
                    return ArrowheadType.Arrow3;
                case "ST_AGGREG":
                    return ArrowheadType.Arrow4;
                case "ST_ARROW_FILLED_CIRCLE":
                    return ArrowheadType.Arrow5;
                case "ST_ARROW_EMPTY_CIRCLE":
                    return ArrowheadType.Arrow6;
                case "ST_ARROW_IEF_1":
                    return ArrowheadType.Arrow7;
                case "ST_ARROW_IEF_C":
                    return ArrowheadType.Arrow8;
                case "ST_ARROW_IEF_N":
                    return ArrowheadType.Arrow9;
                case "ST_ARROW_IEF_CN":
                    return ArrowheadType.Arrow10;
                case "ST_ARROW_IEF_2":
                    return ArrowheadType.Arrow11;
                case "ST_ARR_GNRL":
                    return ArrowheadType.Arrow12;
                case "ST_ARR_DIAM":
                    return ArrowheadType.Arrow13;
                case "ST_BPMN_MESSAGE_FLOW":
                    return ArrowheadType.Bpmn1;

                case "ST_ARROW_1":
                    return ArrowheadType.Infoflow1;
                case "ST_ARROW_2":
                    return ArrowheadType.Infoflow2;
                case "ST_ARROW_3":
                    return ArrowheadType.Infoflow3;
                case "ST_ARROW_4":
                    return ArrowheadType.Infoflow4;
                case "ST_ARROW_5":
                    return ArrowheadType.Infoflow5;
                case "ST_ARROW_6":
                    return ArrowheadType.Infoflow6;
                case "ST_ARROW_7":
                    return ArrowheadType.Infoflow7;
                case "ST_ARROW_8":
                    return ArrowheadType.Infoflow8;
                case "ST_ARROW_9":
                    return ArrowheadType.Infoflow9;
                case "ST_ARROW_10":
                    return ArrowheadType.Infoflow10;
                case "ST_ARROW_11":
                    return ArrowheadType.Infoflow11;
                case "ST_ARROW_12":
                    return ArrowheadType.Infoflow12;
                case "ST_ARROW_13":
                    return ArrowheadType.Infoflow13;
                case "ST_ARROW_14":
                    return ArrowheadType.Infoflow14;
                case "ST_ARROW_15":
                    return ArrowheadType.Infoflow15;
                case "ST_ARROW_16":
                    return ArrowheadType.Infoflow16;
                case "ST_ARROW_17":
                    return ArrowheadType.Infoflow17;
                case "ST_ARROW_18":
                    return ArrowheadType.Infoflow18;
                case "ST_ARROW_19":
                    return ArrowheadType.Infoflow19;
                case "ST_ARROW_20":
                    return ArrowheadType.Infoflow20;
                case "ST_ARROW_21":
                    return ArrowheadType.Infoflow21;
                case "ST_ARROW_22":
                    return ArrowheadType.Infoflow22;
                case "ST_ARROW_23":
                    return ArrowheadType.Infoflow23;
                case "ST_ARROW_24":
                    return ArrowheadType.Infoflow24;
                case "ST_SAP_ARROW_BLUE":
                    return ArrowheadType.Infoflow25;
                case "ST_SAP_ARROW_GREEN":
                    return ArrowheadType.Infoflow26;
                case "ST_SAP_ARROW_LIGHT_BLUE":
                    return ArrowheadType.Infoflow27;
                case "ST_SAP_ARROW_ORANGE":
                    return ArrowheadType.Infoflow28;
                case "ST_ARROW_FILLED_PNT_WHITE":
                    return ArrowheadType.Infoflow29;
            }
            // Unknown or null strings give None, matching the export default.
            return ArrowheadType.None;
        }

        #endregion
    }
}
