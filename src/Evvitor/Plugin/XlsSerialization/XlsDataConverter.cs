/*
 * Translates single attribute values between the entity model and Excel cells, and builds the
 * workbook stylesheet those cells refer to. On export, a caller runs CreateStyleSheet on the
 * workbook part, keeps the returned StyleIndexes, and passes them to ConvertValueToXls for each
 * cell. That call yields the cell text, the cell type and the index of the cell format to use; the
 * simpler overload skips the styles and leaves every index at zero. On import, ConvertValueFromXls
 * turns text read from a cell back into a typed value for the attribute's data type, reading
 * numbers and date serials with the invariant culture. FindEquivalentEntityProxyInSourceStorage
 * copies one entity from a target storage into the source storage and wraps it in a proxy,
 * reporting failures into a caller-supplied message list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.XlsSerialization.Properties;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;

namespace Evvitor.Plugin.XlsSerialization
{
    /// <summary>
    /// Keeps no static fields; the constant below is the only class-level value. StyleIndexes
    /// carries the only data passed from the stylesheet builder to the value converter.
    /// </summary>
    public static class XlsDataConverter
    {
        /// <summary>
        /// ConvertValueToXls appends a related context's configuration TextKey to this prefix, so a
        /// key "Owners" gives the application attribute type name
        /// "application/x-attribute.mass-data.related-context.Owners".
        /// </summary>
        public const string MassDataRelatedContextApplicationAttributePrefix =
            "application/x-attribute.mass-data.related-context.";

        /// <summary>
        /// Reads the cell text in relatedEntityNameSet as a value of the attribute's data type and
        /// returns it in resultValue. resultValue stays null when the group item is a related
        /// context or an action definition, for Binary and LinkedEntity types, and when no
        /// selectable value's display name matches. Parse failures are not caught here and reach
        /// the caller.
        /// </summary>
        public static void ConvertValueFromXls(string relatedEntityNameSet, IAttributeType attributeType,
            CultureInfo culture, ContextToken sourceStorageContextToken, FacetViewProperty sourceFacetViewProperty,
            ProxyBase sourceStorageEntityProxy, ContextToken targetStorageContextToken,
            ProxyBase targetStorageEntityProxy,
            bool isInseparableOrValuePartOfCombinedValue, IList<string> troubleMessages, out object resultValue)
        {
            // Set first so that each early return below leaves a defined out value.
            resultValue = null;

            // Do nothing for related contexts!
            if (sourceFacetViewProperty.GroupItem is RelatedContextBase)
                return;

            // Do nothing for action definitions!
            if (sourceFacetViewProperty.GroupItem is ActionDefinition)
                return;

            if (attributeType != null)
            {
                var dataType = attributeType.DataType;
                switch (dataType)
                {
                    // Binary and linked-entity cells leave resultValue null; the export side
                    // writes a display name for linked entities, which this method does not map
                    // back to an origin key.
                    case AttributeDataType.Binary:
                    case AttributeDataType.LinkedEntity:
                        break;
                    // When the flag is set, the text is parsed as a float with the invariant
                    // culture instead of being matched against display names, e.g. "2.5" gives
                    // 2.5f. This guarded label must come before the unguarded SelectionValue
                    // label, because C# rejects a case that an earlier case already covers.
                    case AttributeDataType.SelectionValue when isInseparableOrValuePartOfCombinedValue:
                        resultValue = float.Parse(relatedEntityNameSet, CultureInfo.InvariantCulture);
                        break;
                    case AttributeDataType.SelectionValue:
                        // Compares the cell text with each selectable value's display name,
                        // localized through the source storage and culture; the first equal name
                        // yields its key and ends the loop. The comparison is ordinal and
                        // case-sensitive, so "red" does not match "Red" and leaves resultValue
                        // null.
                        foreach (var sv in attributeType.AllSelectableValues)
                        {
                            if (sv.Value.GetLocalizedDisplayName(sourceStorageContextToken.Context.Storage, culture) ==
                                relatedEntityNameSet)
                            {
                                resultValue = sv.Key;
                                break;
                            }
                        }
                        break;
                    case AttributeDataType.Select:
                        // Unlike SelectionValue, the candidates come from CompleteSelectableValues
                        // for the target proxy's primary entity type and entity, so
                        // targetStorageEntityProxy must not be null here. Display names are still
                        // localized through the source storage.
                        foreach (var sv in attributeType.CompleteSelectableValues(
                            targetStorageEntityProxy.PrimaryEntityType,
                            targetStorageEntityProxy.PrimaryEntity))
                        {
                            if (sv.Value.GetLocalizedDisplayName(sourceStorageContextToken.Context.Storage, culture) ==
                                relatedEntityNameSet)
                            {
                                resultValue = sv.Key;
                                break;
                            }
                        }
                        break;
                    case AttributeDataType.Date:
                    case AttributeDataType.Time:
                    case AttributeDataType.Timestamp:
                    {
                        // The text is an OLE Automation date serial, as the export side writes
                        // with ToOADate. The integer part counts days and the fraction is the time
                        // of day, so "0.5" yields noon and "0.25" yields 06:00 on the base day.
                        // Date, Time and Timestamp all produce a DateTime.
                        var resultDate = DateTime.FromOADate(double.Parse(relatedEntityNameSet, CultureInfo.InvariantCulture));
                        resultValue = resultDate;
                        break;
                    }
                    case AttributeDataType.Timespan:
                    {
                        // TimeSpan.Parse gets no culture here, so the current culture applies;
                        // "01:30:00" gives one hour thirty minutes, and text that does not parse
                        // throws.
                        var resultTimeSpan = TimeSpan.Parse(relatedEntityNameSet);
                        resultValue = resultTimeSpan;
                        break;
                    }
                    case AttributeDataType.Float:
                        // Invariant culture means the decimal separator must be a period, e.g.
                        // "3.75" gives 3.75f.
                        resultValue = float.Parse(relatedEntityNameSet, CultureInfo.InvariantCulture);
                        break;
                    case AttributeDataType.Integer:
                        // Integer text must carry no fractional part: "42" gives 42, while "42.0"
                        // makes int.Parse throw.
                        resultValue = int.Parse(relatedEntityNameSet, CultureInfo.InvariantCulture);
                        break;
                    default:
                        // Any other data type, such as plain text, keeps the cell text unchanged.
                        resultValue = relatedEntityNameSet;
                        break;
                }
            }
            else
            {
                // Without an attribute type there is no target type, so the raw text is returned.
                resultValue = relatedEntityNameSet;
            }
        }


        /// <summary>
        /// Converts an <see cref="input"/> value to a value that fits into an excel workbook depending on the data type of the attribute.
        /// </summary>
        /// <param name="inputValue">value to convert that comes from an attribute of a evvitor entity.</param>
        /// <param name="attributeType">data type of the input value.</param>
        /// <param name="culture">culture to use in displaynames.</param>
        /// <param name="storage">evvitor storage the inputValue belongs to.</param>
        /// <param name="isReadOnly">flag, determining if the cell shall be read only.</param>
        /// <param name="GetLinkedEntityDisplayName">function to retrieve diplayname for linked entities.</param>
        /// <param name="entityOfAttribute">entity that holds the attribute value to convert.</param>
        /// <param name="resultingDataValue">output variable for data value that should go into the excel cell.</param>
        /// <param name="resultingUnitValue">output variable for quantity unit value that should go into the excel cell.</param>
        /// <param name="convertWarning">message, in case something was not converted as expected or completely.</param>
        /// <param name="convertError">message, in case something goes wrong during the conversion. Default value goes into the cell.</param>
        public static void ConvertValueToXls(object inputValue, IAttributeType attributeType,
            CultureInfo culture, IStorage storage, bool isReadOnly, DetermineLinkedEntityDisplayName GetLinkedEntityDisplayName,
            IEntity entityOfAttribute, out object resultingDataValue, out object resultingUnitValue,
            out string convertWarning, out string convertError)
        {
            // A fresh StyleIndexes has every index at zero, and the ref values start at String and
            // 0, so the full overload's type and style choices are computed and then dropped. A
            // RelatedContext still yields its joined titles, but its application attribute name
            // and value are discarded.
            var styleIndexes = new StyleIndexes();
            var cellDataType = CellValues.String;
            uint cellStyleIndex = 0;
            ConvertValueToXls(inputValue, attributeType, culture, storage, isReadOnly, styleIndexes,
                GetLinkedEntityDisplayName, entityOfAttribute,
                ref cellDataType, ref cellStyleIndex, out resultingDataValue, out resultingUnitValue, out _, out _,
                out convertWarning, out convertError);
        }

        /// <summary>
        /// Converts an <see cref="input"/> value to a value that fits into an excel workbook depending on the data type of the attribute.
        /// </summary>
        /// <param name="inputValue">value to convert that comes from an attribute of a evvitor entity.</param>
        /// <param name="attributeType">data type of the input value.</param>
        /// <param name="culture">culture to use in displaynames.</param>
        /// <param name="storage">evvitor storage the inputValue belongs to.</param>
        /// <param name="isReadOnly">flag, determining if the cell shall be read only.</param>
        /// <param name="styleIndexes">style indexes for each formattingm versions with lock and data lock.</param>
        /// <param name="GetLinkedEntityDisplayName">function to retrieve diplayname for linked entities.</param>
        /// <param name="entityOfAttribute">entity that holds the attribute value to convert.</param>
        /// <param name="cellDataType">reference on the data type of the cell in the excel table, needs to be changed for certain data types.</param>
        /// <param name="cellStyleIndex">reference on the style index of the cell in the excel table, needs to be changed for certain data types.</param>
        /// <param name="resultingDataValue">output variable for data value that should go into the excel cell.</param>
        /// <param name="resultingUnitValue">output variable for quantity unit value that should go into the excel cell.</param>
        /// <param name="relatedContextAppAttrTypeName">output variable for application attribute type name used for related contexts.</param>
        /// <param name="relatedContextAppAttrValue">output variable for application attribute value used for related contexts.</param>
        /// <param name="convertWarning">message, in case something was not converted as expected or completely.</param>
        /// <param name="convertError">message, in case something goes wrong during the conversion. Default value goes into the cell.</param>
        public static void ConvertValueToXls(object inputValue, IAttributeType attributeType,
            CultureInfo culture, IStorage storage, bool isReadOnly, StyleIndexes styleIndexes, DetermineLinkedEntityDisplayName GetLinkedEntityDisplayName,
            IEntity entityOfAttribute, ref CellValues cellDataType, ref uint cellStyleIndex,
            out object resultingDataValue, out object resultingUnitValue, out string relatedContextAppAttrTypeName,
            out string relatedContextAppAttrValue, out string convertWarning, out string convertError)
        {
            // All out values are cleared up front so each early return leaves the others null.
            // cellDataType and cellStyleIndex are ref and keep the caller's values unless a branch
            // changes them.
            resultingDataValue = null;
            resultingUnitValue = null;
            convertWarning = null;
            convertError = null;
            relatedContextAppAttrTypeName = null;
            relatedContextAppAttrValue = null;

            // The checks below run in order and the first match returns. Wrapper types are handled
            // before the attribute type is consulted, so a CombinedValue, for example, never
            // reaches the SelectionValue branch.
            if (inputValue is RelatedContext relatedContext)
            {
                // An ungrouped item contributes its own title; a grouped item (non-blank GroupKey)
                // contributes the titles of its children instead of its own. Item A without a
                // group plus group G with children B and C gives "A; B; C".
                resultingDataValue = string.Join("; ", relatedContext.ItemsSource.SelectMany(e =>
                    String.IsNullOrWhiteSpace(e.GroupKey)
                        ? e.Title.YieldThis()
                        : e.ChildAdapters.Select(c => c.Title)));
                relatedContextAppAttrTypeName =
                    MassDataRelatedContextApplicationAttributePrefix + relatedContext.Configuration.TextKey;
                // Builds the same item list as "originKey:title" pairs joined by ";" without a
                // space, e.g. "k1:A;k2:B;k3:C". The pairs are returned as the value of an
                // application attribute named by the prefix plus the configuration's TextKey.
                relatedContextAppAttrValue = string.Join(";", relatedContext.ItemsSource.SelectMany(e =>
                    String.IsNullOrWhiteSpace(e.GroupKey)
                        ? (e.EntityOriginKey + ":" + e.Title).YieldThis()
                        : e.ChildAdapters.Select(c => c.EntityOriginKey + ":" + c.Title)));
                return;
            }

            if (inputValue is ActionDefinition actionDef)
            {
                // Action definitions export only their localized display name; cell type and style
                // stay as the caller passed them.
                resultingDataValue = actionDef.GetLocalizedDisplayName(storage, culture);
                return;
            }

            if (inputValue is DataServiceContext dsContext)
            {
                // The data service context's Data goes into the cell as it is, with no change of
                // type or style.
                resultingDataValue = dsContext.Data;
                return;
            }

            if (inputValue is CombinedValue combinedValue)
            {
                // Looks up the selectable value whose key equals the selection part and uses its
                // localized display name as the unit. With no attribute type, or with no matching
                // key, the raw selection key becomes the unit. The float part goes into a number
                // cell, e.g. 1.5 gives "1.5", and the unit is returned separately in
                // resultingUnitValue.
                var unit = attributeType?.AllSelectableValues
                        .Where(s => s.Key == combinedValue.SelectionValuePart).Select(s => s.Value)
                        .FirstOrDefault()
                        ?.GetLocalizedDisplayName(
                        storage,
                        culture)
                    ?? combinedValue.SelectionValuePart;
                cellDataType = CellValues.Number;
                resultingDataValue = combinedValue.FloatPart.ToString(CultureInfo.InvariantCulture);
                cellStyleIndex = isReadOnly ? styleIndexes.FloatLockedDataStyleIndex : styleIndexes.FloatStyleIndex;
                resultingUnitValue = unit;
                return;
            }

            if (inputValue is LinksValue links)
            {
                // Each link becomes "Title (target)", where target is the INTERNAL_LINK resource
                // text when FileProtocolKey is non-blank and the link's ToString otherwise. Links
                // are joined with "; ", and the cell stays a string cell.
                resultingDataValue = String.Join("; ",
                    links.Links.Select(l => l.Title + " (" +
                                            (!String.IsNullOrWhiteSpace(l.FileProtocolKey)
                                                ? Resources.INTERNAL_LINK
                                                : l.ToString()) + ")"));
                return;
            }

            if (attributeType?.DataType == AttributeDataType.SelectionValue &&
                inputValue is string inputStringSelectValue)
            {
                // Uses the attribute's AllSelectableValues and computes values for
                // entityOfAttribute only when that list is empty. If no item's key equals the
                // string, the raw key is written instead of a display name.
                var selItems = attributeType.AllSelectableValues.Count > 0
                    ? attributeType.AllSelectableValues.Values
                    : attributeType.SelectableValues(entityOfAttribute);
                resultingDataValue = selItems
                                         .FirstOrDefault(s =>
                                             s.Key ==
                                             inputStringSelectValue)
                                         ?.GetLocalizedDisplayName(storage, culture)
                                     ?? inputValue;
                return;
            }

            if (attributeType?.DataType == AttributeDataType.LinkedEntity &&
                inputValue is string refOriginKey)
            {
                // Without a callback, each key costs a storage load, and a key that finds no
                // entity yields a null cell value. With a callback, the callback alone decides the
                // text.
                if (GetLinkedEntityDisplayName == null)
                {
                    var linkedEntity = storage.LoadByOriginKey<IEntity>(refOriginKey);
                    resultingDataValue = linkedEntity?.GetDisplayName();
                    return;
                }

                resultingDataValue = GetLinkedEntityDisplayName(refOriginKey);
                return;
            }

            // DateTime values become OLE Automation serial numbers in a number cell, displayed
            // through a date, time or date-time style chosen from the attribute type.
            if (inputValue is DateTime)
            {
                cellDataType = CellValues.Number;
                var dt = (DateTime)inputValue;
                // Years below 100 are not converted but replaced by 1 January 100 with a warning,
                // so a DateTime in year 50 is written as that fallback's serial.
                if (dt.Year < 100)
                {
                    convertWarning = "DateTime conversion fails for dates before 01.01.0100. Fall back to 01.01.0100.";
                    dt = new DateTime(100, 1, 1);
                    double excelDate1 = dt.ToOADate();
                    resultingDataValue = excelDate1.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    try
                    {
                        // Any exception from the conversion is reported in convertError and the
                        // current local time is written instead, so the cell always receives a
                        // number.
                        dt = (DateTime)inputValue;
                        double excelDateTime11 = dt.ToOADate();
                        resultingDataValue = excelDateTime11.ToString(CultureInfo.InvariantCulture);
                    }
                    catch (Exception e)
                    {
                        dt = DateTime.Now;
                        double excelDateTime10 = dt.ToOADate();
                        resultingDataValue = excelDateTime10.ToString(CultureInfo.InvariantCulture);
                        convertError = e.Message + " Fall back to DateTime.Now.";
                    }
                }

                // Only the style depends on the attribute type here. Time and Timestamp get their
                // own formats, while Date, any other type, or no attribute type use the date
                // style, which shows no time part.
                switch (attributeType?.DataType)
                {
                    case AttributeDataType.Date:
                        cellStyleIndex = isReadOnly ? styleIndexes.DateLockedDataStyleIndex : styleIndexes.DateStyleIndex;
                        break;
                    case AttributeDataType.Time:
                        cellStyleIndex = isReadOnly ? styleIndexes.TimeLockedDataStyleIndex : styleIndexes.TimeStyleIndex;
                        break;
                    case AttributeDataType.Timestamp:
                        cellStyleIndex = isReadOnly ? styleIndexes.DateTimeLockedDataStyleIndex : styleIndexes.DateTimeStyleIndex;
                        break;
                    default:
                        cellStyleIndex = isReadOnly ? styleIndexes.DateLockedDataStyleIndex : styleIndexes.DateStyleIndex;
                        break;
                }

                return;
            }

            // float, double and decimal are written with the invariant culture, so the number text
            // always uses a period: 1234.5 gives "1234.5" under any culture. All three use the
            // float style.
            if (inputValue is float)
            {
                cellDataType = CellValues.Number;
                resultingDataValue = ((float)inputValue).ToString(CultureInfo.InvariantCulture);
                cellStyleIndex = isReadOnly ? styleIndexes.FloatLockedDataStyleIndex : styleIndexes.FloatStyleIndex;
                return;
            }

            if (inputValue is double)
            {
                cellDataType = CellValues.Number;
                resultingDataValue = ((double)inputValue).ToString(CultureInfo.InvariantCulture);
                cellStyleIndex = isReadOnly ? styleIndexes.FloatLockedDataStyleIndex : styleIndexes.FloatStyleIndex;
                return;
            }

            if (inputValue is decimal)
            {
                cellDataType = CellValues.Number;
                resultingDataValue = ((decimal)inputValue).ToString(CultureInfo.InvariantCulture);
                cellStyleIndex = isReadOnly ? styleIndexes.FloatLockedDataStyleIndex : styleIndexes.FloatStyleIndex;
                return;
            }

            // Remaining values are written unchanged. For Date, Time, Timestamp, SelectionValue
            // and Float attribute types the cell is still marked numeric with the matching style,
            // even though the value was not a DateTime or floating type. Every other type keeps
            // the caller's cell type and style.
            switch (attributeType?.DataType)
            {

                case AttributeDataType.Date:
                    cellDataType = CellValues.Number;
                    cellStyleIndex = isReadOnly ? styleIndexes.DateLockedDataStyleIndex : styleIndexes.DateStyleIndex;
                    break;
                case AttributeDataType.Time:
                    cellDataType = CellValues.Number;
                    cellStyleIndex = isReadOnly ? styleIndexes.TimeLockedDataStyleIndex : styleIndexes.TimeStyleIndex;
                    break;
                case AttributeDataType.Timestamp:
                    cellDataType = CellValues.Number;
                    cellStyleIndex = isReadOnly ? styleIndexes.DateTimeLockedDataStyleIndex : styleIndexes.DateTimeStyleIndex;
                    break;
                case AttributeDataType.SelectionValue:
                case AttributeDataType.Float:
                    cellDataType = CellValues.Number;
                    cellStyleIndex = isReadOnly ? styleIndexes.FloatLockedDataStyleIndex : styleIndexes.FloatStyleIndex;
                    break;
            }

            resultingDataValue = inputValue;
        }



        /// <summary>
        /// Holds the positions in the cell format list written by CreateStyleSheet, one per format.
        /// The plain variant is unlocked, Locked is protected with the standard font, and
        /// LockedData is protected with the darkened font; ConvertValueToXls picks the LockedData
        /// variant for read-only cells. An instance not filled by CreateStyleSheet keeps every
        /// index at zero, which CreateStyleSheet assigns to the general unlocked format.
        /// </summary>
        public class StyleIndexes
        {
            public uint GeneralStyleIndex = 0;
            public uint GeneralLockedStyleIndex = 0;
            public uint GeneralLockedDataStyleIndex = 0;
            public uint FloatStyleIndex = 0;
            public uint FloatLockedStyleIndex = 0;
            public uint FloatLockedDataStyleIndex = 0;
            public uint DateStyleIndex = 0;
            public uint DateLockedStyleIndex = 0;
            public uint DateLockedDataStyleIndex = 0;
            public uint StringStyleIndex = 0;
            public uint StringLockedStyleIndex = 0;
            public uint StringLockedDataStyleIndex = 0;
            /// <summary>
            /// Headline entries use the headline font and cell style format 1; HeadlineDate is also
            /// aligned left.
            /// </summary>
            public uint HeadlineStringLockedStyleIndex = 0;
            public uint HeadlineDateStyleIndex = 0;
            public uint DateTimeStyleIndex = 0;
            public uint DateTimeLockedStyleIndex = 0;
            public uint DateTimeLockedDataStyleIndex = 0;
            public uint TimeStyleIndex = 0;
            public uint TimeLockedStyleIndex = 0;
            public uint TimeLockedDataStyleIndex = 0;
        }

        /// <summary>
        /// Adds a new styles part to workbookPart and fills the stylesheet in the order the
        /// SpreadsheetML schema requires: number formats, fonts, fills, borders, cell style
        /// formats, cell formats, cell styles, differential formats and table styles. The returned
        /// indexes are positions in this part's cell format list, so they are only meaningful for
        /// this workbook.
        /// </summary>
        public static StyleIndexes CreateStyleSheet(WorkbookPart workbookPart, IMethod method)
        {
            var styleIndexes = new StyleIndexes();

            WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = new Stylesheet();

            
            // Custom number format ids start at 164 because lower ids are reserved for built-in
            // formats: 164 is a time format and 165 a day/month/year date with time. Each Count
            // states how many children follow and must stay in step with them.
            NumberingFormats numberingFormats =
                stylesPart.Stylesheet.AppendChild<NumberingFormats>(new NumberingFormats
                {
                    Count = 2
                });

            numberingFormats.AppendChild<NumberingFormat>(new NumberingFormat
            {
                NumberFormatId = 164,
                FormatCode = "[$-F400]hh:mm:ss\\ AM/PM"
            });

            numberingFormats.AppendChild<NumberingFormat>(new NumberingFormat
            {
                NumberFormatId = 165,
                FormatCode = "dd/mm/yyyy\\ hh:mm:ss;@"
            });


            IFontType headLineFontType = null;
            IFontType contentFontType = null;
            // Fonts come from the method's font types XlsExportHeadline and XlsExportStandard,
            // using the first font of each. A missing method, key or font falls back to Calibri at
            // 11 points for content and 18 for headlines.
            method?.FontTypes.TryGetValue("XlsExportHeadline", out headLineFontType);
            method?.FontTypes.TryGetValue("XlsExportStandard", out contentFontType);

            var headlineFont = headLineFontType?.Fonts.FirstOrDefault();
            var standardFont = contentFontType?.Fonts.FirstOrDefault();

            // The order in which fonts are appended defines the FontId values used below: 0 is
            // standard content, 1 is the headline, and 2 is standard with a darkened theme color
            // for locked data cells.
            Fonts fonts = stylesPart.Stylesheet.AppendChild<Fonts>(new Fonts
            {
                Count = 3
            });
            FontSize fontSize = new FontSize
            {
                Val = standardFont?.Size ?? 11
            };

            Color color = new Color();
            color.Theme = 1;


            FontName fontName = new FontName
            {
                Val = standardFont?.FontName ?? "Calibri"
            };


            fonts.AppendChild<Font>(new Font
            {
                FontSize = fontSize,
                Color = color,
                FontName = fontName,
                FontFamilyNumbering = new FontFamilyNumbering() { Val = 2 },
                FontScheme = new FontScheme() { Val = FontSchemeValues.Minor }
            });

            // The headline font uses its own size and the major font scheme, while the content
            // fonts use the minor scheme.
            FontSize fontSize1 = new FontSize() { Val = headlineFont?.Size ?? 18 };

            Color color1 = new Color() { Theme = (UInt32Value)3U };

            FontName fontName1 = new FontName() { Val = headlineFont?.FontName ?? "Calibri" };

            fonts.AppendChild<Font>(new Font
            {
                FontSize = fontSize1,
                Color = color1,
                FontName = fontName1,
                FontFamilyNumbering = new FontFamilyNumbering() { Val = 2 },
                FontScheme = new FontScheme() { Val = FontSchemeValues.Major }
            });

            FontSize fontSize2 = new FontSize
            {
                Val = standardFont?.Size ?? 11
            };

            // A tint of -0.5 darkens theme color 0 by half, which is how locked data cells using
            // font 2 stand apart from editable ones.
            Color color2 = new Color
            {
                Theme = 0,
                Tint = -0.5
            };

            FontName fontName2 = new FontName
            {
                Val = standardFont?.FontName ?? "Calibri"
            };


            fonts.AppendChild<Font>(new Font
            {
                FontSize = fontSize2,
                Color = color2,
                FontName = fontName2,
                FontFamilyNumbering = new FontFamilyNumbering() { Val = 2 },
                FontScheme = new FontScheme() { Val = FontSchemeValues.Minor }
            });


            // Excel reserves the first two fills, no pattern and gray125, so both are written
            // first even though every cell format here uses fill 0.
            Fills fills = stylesPart.Stylesheet.AppendChild<Fills>(new Fills
            {
                Count = 2
            });
            fills.AppendChild<Fill>(new Fill
            {
                PatternFill = new PatternFill
                {
                    PatternType = PatternValues.None
                }
            });
            fills.AppendChild<Fill>(new Fill
            {
                PatternFill = new PatternFill
                {
                    PatternType = PatternValues.Gray125
                }
            });


            // One border with empty sides, referenced as BorderId 0 by every format.
            Borders borders = stylesPart.Stylesheet.AppendChild<Borders>(new Borders
            {
                Count = 1
            });

            borders.AppendChild<Border>(new Border
            {
                LeftBorder = new LeftBorder(),
                RightBorder = new RightBorder(),
                TopBorder = new TopBorder(),
                BottomBorder = new BottomBorder(),
                DiagonalBorder = new DiagonalBorder()
            });


            // Cell style format 0 uses the standard font and 1 the headline font. The FormatId of
            // each cell format below points into this list, and the named cell styles at the end
            // refer to the same two entries.
            CellStyleFormats cellStyleFormats = stylesPart.Stylesheet.AppendChild<CellStyleFormats>(new CellStyleFormats
            {
                Count = 2
            });
            cellStyleFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0
            });

            cellStyleFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 0,
                FontId = 1,
                FillId = 0,
                BorderId = 0
            });


            // Count must match the 20 formats appended below. Each format's position in this list
            // is the number stored in StyleIndexes, so inserting or reordering one shifts every
            // later index.
            CellFormats cellFormats = stylesPart.Stylesheet.AppendChild<CellFormats>(new CellFormats
            {
                Count = 20
            });
            //0
            styleIndexes.GeneralStyleIndex = 0;
            // Protection.Locked only takes effect once the worksheet is protected; ApplyProtection
            // makes this format's protection setting apply to its cells.
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                Protection = new Protection
                {
                    Locked = false
                },
                ApplyProtection = true
            });

            //1
            styleIndexes.GeneralLockedStyleIndex = 1;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 0,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //2
            styleIndexes.GeneralLockedDataStyleIndex = 2;
            // Same general format as index 1 but with font 2, the darkened font for read-only
            // data.
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 0,
                FontId = 2,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //3
            styleIndexes.FloatStyleIndex = 3;
            // NumberFormatId 2 is the built-in two-decimal format, so 1234.5 is shown as 1234.50
            // while the cell keeps the full value.
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 2,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = false
                },
                ApplyProtection = true
            });

            //4
            styleIndexes.FloatLockedStyleIndex = 4;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 2,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //5
            styleIndexes.FloatLockedDataStyleIndex = 5;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 2,
                FontId = 2,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //6
            styleIndexes.DateStyleIndex = 6;
            // NumberFormatId 14 is the built-in short date format, which shows no time of day.
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 14,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = false
                },
                ApplyProtection = true
            });

            //7
            styleIndexes.DateLockedStyleIndex = 7;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 14,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //8
            styleIndexes.DateLockedDataStyleIndex = 8;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 14,
                FontId = 2,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //9
            styleIndexes.StringStyleIndex = 9;
            // NumberFormatId 49 is the built-in text format "@".
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 49,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = false
                },
                ApplyProtection = true
            });

            //10
            styleIndexes.StringLockedStyleIndex = 10;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 49,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //11
            styleIndexes.StringLockedDataStyleIndex = 11;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 49,
                FontId = 2,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //12
            styleIndexes.HeadlineStringLockedStyleIndex = 12;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 49,
                FontId = 1,
                FillId = 0,
                BorderId = 0,
                FormatId = 1,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //13
            styleIndexes.HeadlineDateStyleIndex = 13;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 14,
                FontId = 1,
                FillId = 0,
                BorderId = 0,
                FormatId = 1,
                ApplyNumberFormat = true,
                Alignment = new Alignment { Horizontal = HorizontalAlignmentValues.Left },

                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //14 DateTime
            styleIndexes.DateTimeStyleIndex = 14;
            // Uses custom format 165, the date-with-time format defined above.
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 165,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = false
                },
                ApplyProtection = true
            });

            //15 DateTime
            styleIndexes.DateTimeLockedStyleIndex = 15;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 165,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //16 DateTime locked data
            styleIndexes.DateTimeLockedDataStyleIndex = 16;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 165,
                FontId = 2,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //17 Time
            styleIndexes.TimeStyleIndex = 17;
            // Uses custom format 164, the time format defined above.
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 164,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = false
                },
                ApplyProtection = true
            });

            //18 Time 
            styleIndexes.TimeLockedStyleIndex = 18;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 164,
                FontId = 0,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });

            //19 Time locked data
            styleIndexes.TimeLockedDataStyleIndex = 19;
            cellFormats.AppendChild<CellFormat>(new CellFormat
            {
                NumberFormatId = 164,
                FontId = 2,
                FillId = 0,
                BorderId = 0,
                FormatId = 0,
                ApplyNumberFormat = true,
                Protection = new Protection
                {
                    Locked = true
                },
                ApplyProtection = true
            });


            CellStyles cellStyles = stylesPart.Stylesheet.AppendChild<CellStyles>(new CellStyles
            {
                Count = 2
            });
            // Named cell styles bind cell style formats 0 and 1 to built-in style ids 0 and 15.
            cellStyles.AppendChild<CellStyle>(new CellStyle
            {
                Name = "Standard",
                FormatId = 0,
                BuiltinId = 0
            });
            cellStyles.AppendChild<CellStyle>(new CellStyle
            {
                Name = "Überschrift",
                FormatId = 1,
                BuiltinId = 15
            });

            // Empty differential formats and the default table and pivot style names complete the
            // stylesheet.
            stylesPart.Stylesheet.AppendChild<DifferentialFormats>(new DifferentialFormats
            {
                Count = 0
            });
            stylesPart.Stylesheet.AppendChild<TableStyles>(new TableStyles
            {
                Count = 0,
                DefaultTableStyle = "TableStyleMedium2",
                DefaultPivotStyle = "PivotStyleLight16"
            });

            // Writes the built stylesheet into the styles part before the indexes are returned.
            stylesPart.Stylesheet.Save();

            return styleIndexes;
        }

        /// <summary>
        /// Makes the target entity available in the source storage and returns a proxy for it
        /// there, or null with a message appended to troubleMessages. CopyTo runs over the target
        /// storage, and the BeforeCopyEntity callback returns the entity only when its primary key
        /// equals the target entity's, and null for every other entity. The copy is then looked up
        /// by origin key, so the result depends on the copy keeping the same OriginKey.
        /// </summary>
        internal static ProxyBase FindEquivalentEntityProxyInSourceStorage(ContextToken sourceStorageContextToken,
            IEntity targetStorageEntity, ref IList<string> troubleMessages)
        {
            try
            {
                targetStorageEntity.Storage.CopyTo(sourceStorageContextToken.Context.Storage, new StorageCopyOptions
                {
                    BeforeCopyEntity = e => e.PrimaryKey.Equals(targetStorageEntity.PrimaryKey) ? e : null
                });
                var sourceStorageEntity =
                    sourceStorageContextToken.Context.Storage.LoadByOriginKey<IEntity>(targetStorageEntity.OriginKey);
                // A null load means the entity is not found in the source storage after the copy.
                if (sourceStorageEntity == null)
                {
                    troubleMessages.Add(
                        "Failed to copy the entity to connect from target storage to source storage.");
                    return null;
                }

                var sourceStorageEntityProxy =
                    ProxyBase.Get(sourceStorageContextToken.Context, sourceStorageEntity);
                // A proxy equal to default(ProxyBase) counts as failure to wrap the copied entity.
                if (sourceStorageEntityProxy == default(ProxyBase))
                {
                    troubleMessages.Add(
                        "Failed to create proxy for the entity to connect after copy from target storage to source storage.");
                    return null;
                }

                return sourceStorageEntityProxy;
            }
            catch (Exception exc)
            {
                // Any exception during copy, load or proxy creation becomes a message that
                // includes its stack trace, and null is returned, so callers must check for null
                // rather than catch.
                troubleMessages.Add(
                    "Unable to copy the entity to connect from target storage to source storage. (Cause: " +
                    exc.Message + "\n" + exc.StackTrace + ")");
                return null;
            }
        }

        /// <summary>
        /// Given an origin key, returns the text for a linked-entity cell. When one is supplied,
        /// ConvertValueToXls calls it instead of loading the entity from storage.
        /// </summary>
        public delegate string DetermineLinkedEntityDisplayName(string originKey);
    }
}
