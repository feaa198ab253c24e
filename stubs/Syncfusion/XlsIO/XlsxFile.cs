// Reads and writes the workbook model of the XlsIO stand-in (see ExcelEngine.cs) as an Open XML spreadsheet through
// DocumentFormat.OpenXml: sheets, cells (shared, inline and typed values, formulas with their cached results,
// number formats, hyperlinks), hidden rows and row heights, defined names, protection flags, and the built-in and custom
// document properties. Date cells are read as dates in the current culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.ExtendedProperties;
using ExtendedProperties = DocumentFormat.OpenXml.ExtendedProperties.Properties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.VariantTypes;

namespace Syncfusion.XlsIO
{
    internal static class XlsxFile
    {
        private const string CustomPropertiesFormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}";
        private static readonly HashSet<uint> DateFormatIds = new HashSet<uint> { 14, 15, 16, 17, 18, 19, 20, 21, 22, 45, 46, 47 };

        public static IWorkbook Read(IApplication application, string fileName)
        {
            var workbook = new IWorkbook(application);
            using (var document = SpreadsheetDocument.Open(fileName, false))
            {
                var workbookPart = document.WorkbookPart;
                var sharedStrings = workbookPart.SharedStringTablePart?.SharedStringTable.Elements<SharedStringItem>().Select(i => i.InnerText).ToList() ?? new List<string>();
                var formats = ReadNumberFormats(workbookPart.WorkbookStylesPart?.Stylesheet);
                foreach (var sheetEntry in workbookPart.Workbook.Sheets.Elements<Sheet>())
                {
                    var sheet = workbook.Worksheets.Create(sheetEntry.Name);
                    if (sheetEntry.State != null && sheetEntry.State.Value != SheetStateValues.Visible)
                        sheet.Visibility = WorksheetVisibility.Hidden;
                    var worksheet = ((WorksheetPart)workbookPart.GetPartById(sheetEntry.Id)).Worksheet;
                    sheet.CodeName = worksheet.SheetProperties?.CodeName?.Value ?? sheet.CodeName;
                    // Only the flag is read, not the password hash the file holds, so after
                    // loading, Unprotect accepts any password, unlike XlsIO, which checks it
                    // against the stored hash.
                    if (worksheet.GetFirstChild<SheetProtection>()?.Sheet?.Value == true)
                        sheet.MarkProtected();
                    var rowNumber = 0;
                    foreach (var row in worksheet.Descendants<Row>())
                    {
                        // A row or cell without its reference follows the one before it, as the format allows.
                        rowNumber = (int?)row.RowIndex?.Value ?? rowNumber + 1;
                        var column = 0;
                        if (row.Hidden?.Value == true)
                            sheet.RowHeights[rowNumber] = 0;
                        else if (row.Height != null)
                            sheet.RowHeights[rowNumber] = row.Height.Value;
                        foreach (var cell in row.Elements<Cell>())
                            column = ReadCell(sheet, rowNumber, column + 1, cell, sharedStrings, formats);
                    }
                    // A hyperlink keeps its address (outside target or place in the workbook) and shown text on its cell.
                    foreach (var link in worksheet.Descendants<Hyperlink>())
                    {
                        var range = sheet.Range[link.Reference?.Value];
                        if (range == null)
                            continue;
                        var cell = sheet.GetCell(range.Row, range.Column, true);
                        cell.HyperlinkAddress = link.Id?.Value != null
                            ? worksheet.WorksheetPart.HyperlinkRelationships.FirstOrDefault(r => r.Id == link.Id.Value)?.Uri.OriginalString
                            : link.Location?.Value;
                        cell.HyperlinkText = link.Display?.Value ?? cell.Value;
                    }
                }
                foreach (var definedName in workbookPart.Workbook.DefinedNames?.Elements<DefinedName>() ?? Enumerable.Empty<DefinedName>())
                {
                    var reference = definedName.Text ?? "";
                    var separator = reference.LastIndexOf('!');
                    // A name that is not a sheet-qualified range, such as a constant or a formula,
                    // gets a null range here, unlike XlsIO, which keeps what the name refers to.
                    var range = separator > 0 ? workbook.Worksheets[reference.Substring(0, separator).Trim('\'')]?.Range[reference.Substring(separator + 1)] : null;
                    workbook.Names.Add(definedName.Name, range);
                }
                // As with sheets, workbook protection is read without its password, so the
                // workbook's Unprotect then accepts any password.
                workbook.IsCellProtection = workbookPart.Workbook.WorkbookProtection?.LockStructure?.Value == true;
                ReadProperties(document, workbook);
            }
            return workbook;
        }

        public static void Write(IWorkbook workbook, string fileName)
        {
            using (var document = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                if (workbook.IsCellProtection)
                    workbookPart.Workbook.AppendChild(new WorkbookProtection { LockStructure = true });
                var sheets = workbookPart.Workbook.AppendChild(new Sheets());
                var styles = new List<string> { "General" };
                uint sheetId = 1;
                foreach (var sheet in workbook.Worksheets)
                {
                    var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    var sheetData = new SheetData();
                    var rowNumbers = sheet.Cells.Keys.Select(k => k.Row).Concat(sheet.RowHeights.Keys).Distinct().OrderBy(r => r);
                    foreach (var rowNumber in rowNumbers)
                    {
                        var row = new Row { RowIndex = (uint)rowNumber };
                        if (sheet.RowHeights.TryGetValue(rowNumber, out var height))
                        {
                            if (height <= 0)
                                row.Hidden = true;
                            else
                            {
                                row.Height = height;
                                row.CustomHeight = true;
                            }
                        }
                        foreach (var entry in sheet.Cells.Where(c => c.Key.Row == rowNumber && !c.Value.IsEmpty).OrderBy(c => c.Key.Column))
                            row.AppendChild(WriteCell(entry.Key.Row, entry.Key.Column, entry.Value, styles));
                        sheetData.AppendChild(row);
                    }
                    worksheetPart.Worksheet = new Worksheet(new SheetProperties { CodeName = sheet.CodeName }, sheetData);
                    if (sheet.IsPasswordProtected)
                        worksheetPart.Worksheet.AppendChild(new SheetProtection { Sheet = true });
                    var sheetEntry = new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = sheetId++, Name = sheet.Name };
                    if (sheet.Visibility != WorksheetVisibility.Visible)
                        sheetEntry.State = sheet.Visibility == WorksheetVisibility.Hidden ? SheetStateValues.Hidden : SheetStateValues.VeryHidden;
                    sheets.AppendChild(sheetEntry);
                }
                // Names without a range, including every constant or formula name read above, are
                // dropped on saving, unlike XlsIO, which writes them back.
                var names = workbook.Names.Where(n => n.RefersToRange != null).ToList();
                if (names.Count > 0)
                    workbookPart.Workbook.AppendChild(new DefinedNames(names.Select(n => new DefinedName(QuotedReference(n.RefersToRange.AddressGlobal)) { Name = n.Name })));
                workbookPart.AddNewPart<WorkbookStylesPart>().Stylesheet = CreateStylesheet(styles);
                WriteProperties(document, workbook);
            }
        }

        private static int ReadCell(IWorksheet sheet, int row, int column, Cell cell, List<string> sharedStrings, Dictionary<uint, string> formats)
        {
            var reference = cell.CellReference?.Value;
            var address = reference != null ? sheet.Range[reference] : sheet.Range[row, column];
            if (address == null)
                return column;
            var target = sheet.GetCell(address.Row, address.Column, true);
            var text = cell.CellValue?.Text ?? "";
            var type = cell.DataType?.Value;
            var format = cell.StyleIndex != null && formats.TryGetValue(cell.StyleIndex.Value, out var code) ? code : "General";
            target.NumberFormat = format;
            if (type == CellValues.SharedString && int.TryParse(text, out var index) && index < sharedStrings.Count)
                target.Value = sharedStrings[index];
            else if (type == CellValues.InlineString)
                target.Value = cell.InlineString?.InnerText ?? "";
            else if (type == CellValues.Boolean)
                target.Value = text == "1" ? "TRUE" : "FALSE";
            else if (type == null || type == CellValues.Number)
                target.Value = IsDateFormat(format) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var date)
                    ? FormatDate(DateTime.FromOADate(date))
                    : text;
            else
                target.Value = text;
            if (cell.CellFormula != null && !string.IsNullOrEmpty(cell.CellFormula.Text))
                target.Formula = "=" + cell.CellFormula.Text;
            return address.Column;
        }

        private static Cell WriteCell(int row, int column, XlsCell source, List<string> styles)
        {
            var cell = new Cell { CellReference = IRange.ColumnName(column) + row };
            var styleIndex = styles.IndexOf(source.NumberFormat);
            if (styleIndex < 0)
            {
                styles.Add(source.NumberFormat);
                styleIndex = styles.Count - 1;
            }
            if (styleIndex > 0)
                cell.StyleIndex = (uint)styleIndex;
            if (source.Formula != null)
            {
                cell.CellFormula = new CellFormula(source.Formula.Substring(1));
                if (!string.IsNullOrEmpty(source.Value))
                {
                    cell.DataType = IsNumber(source.Value) ? CellValues.Number : CellValues.String;
                    cell.CellValue = new CellValue(source.Value);
                }
            }
            else if (!source.IsText && IsNumber(source.Value))
                cell.CellValue = new CellValue(source.Value);
            else
            {
                cell.DataType = CellValues.InlineString;
                cell.InlineString = new InlineString(new Text(source.Value) { Space = SpaceProcessingModeValues.Preserve });
            }
            return cell;
        }

        private static Dictionary<uint, string> ReadNumberFormats(Stylesheet stylesheet)
        {
            var result = new Dictionary<uint, string>();
            if (stylesheet?.CellFormats == null)
                return result;
            var custom = stylesheet.NumberingFormats?.Elements<NumberingFormat>().ToDictionary(f => f.NumberFormatId.Value, f => f.FormatCode.Value) ?? new Dictionary<uint, string>();
            uint index = 0;
            foreach (var format in stylesheet.CellFormats.Elements<CellFormat>())
            {
                var id = format.NumberFormatId?.Value ?? 0;
                // Every built-in id other than the date ids and 49 becomes "General", and every
                // built-in date or time id becomes "m/d/yyyy". With id 2, for example, the format
                // reads as "General" rather than "0.00" as XlsIO gives it, and id 22 loses its
                // time part.
                result[index++] = custom.TryGetValue(id, out var code) ? code : DateFormatIds.Contains(id) ? "m/d/yyyy" : id == 49 ? "@" : "General";
            }
            return result;
        }

        private static Stylesheet CreateStylesheet(List<string> formats)
        {
            var numberingFormats = new NumberingFormats();
            var cellFormats = new CellFormats(new CellFormat());
            for (var i = 1; i < formats.Count; i++)
            {
                var id = (uint)(163 + i);
                numberingFormats.AppendChild(new NumberingFormat { NumberFormatId = id, FormatCode = formats[i] });
                cellFormats.AppendChild(new CellFormat { NumberFormatId = id, ApplyNumberFormat = true });
            }
            var stylesheet = new Stylesheet();
            if (formats.Count > 1)
                stylesheet.AppendChild(numberingFormats);
            // Only one default font, fill pair and border are written, so cell fonts, fills,
            // borders and alignment are not saved, unlike XlsIO, which keeps them.
            stylesheet.Append(
                new Fonts(new Font()),
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }), new Fill(new PatternFill { PatternType = PatternValues.Gray125 })),
                new Borders(new Border()),
                cellFormats);
            return stylesheet;
        }

        private static void ReadProperties(SpreadsheetDocument document, IWorkbook workbook)
        {
            var core = document.PackageProperties;
            var properties = workbook.BuiltInDocumentProperties;
            properties.Title = core.Title;
            properties.Subject = core.Subject;
            properties.Author = core.Creator;
            properties.Keywords = core.Keywords;
            properties.Comments = core.Description;
            properties.LastAuthor = core.LastModifiedBy;
            properties.RevisionNumber = core.Revision;
            properties.Category = core.Category;
            var extended = document.ExtendedFilePropertiesPart?.Properties;
            properties.Template = extended?.Template?.Text;
            properties.Manager = extended?.Manager?.Text;
            properties.Company = extended?.Company?.Text;
            foreach (var custom in document.CustomFilePropertiesPart?.Properties.Elements<CustomDocumentProperty>() ?? Enumerable.Empty<CustomDocumentProperty>())
                workbook.CustomDocumentProperties[custom.Name].Value = custom.InnerText;
        }

        private static void WriteProperties(SpreadsheetDocument document, IWorkbook workbook)
        {
            var core = document.PackageProperties;
            var properties = workbook.BuiltInDocumentProperties;
            core.Title = properties.Title;
            core.Subject = properties.Subject;
            core.Creator = properties.Author;
            core.Keywords = properties.Keywords;
            core.Description = properties.Comments;
            core.LastModifiedBy = properties.LastAuthor;
            core.Revision = properties.RevisionNumber;
            core.Category = properties.Category;
            var extended = new ExtendedProperties();
            if (properties.Template != null)
                extended.AppendChild(new Template(properties.Template));
            if (properties.Manager != null)
                extended.AppendChild(new Manager(properties.Manager));
            if (properties.Company != null)
                extended.AppendChild(new Company(properties.Company));
            document.AddExtendedFilePropertiesPart().Properties = extended;
            var customs = workbook.CustomDocumentProperties.ToList();
            if (customs.Count == 0)
                return;
            var customProperties = new DocumentFormat.OpenXml.CustomProperties.Properties();
            var propertyId = 2;
            foreach (var custom in customs)
            {
                // Each value is written as a string whatever its type, so a typed property read
                // back later is text.
                customProperties.AppendChild(new CustomDocumentProperty(new VTLPWSTR(Convert.ToString(custom.Value, CultureInfo.InvariantCulture)))
                {
                    FormatId = CustomPropertiesFormatId,
                    PropertyId = propertyId++,
                    Name = custom.Name
                });
            }
            document.AddCustomFilePropertiesPart().Properties = customProperties;
        }

        private static string QuotedReference(string addressGlobal)
        {
            var separator = addressGlobal.LastIndexOf('!');
            var sheet = addressGlobal.Substring(0, separator);
            return (sheet.Any(c => !char.IsLetterOrDigit(c) && c != '_') ? "'" + sheet.Replace("'", "''") + "'" : sheet) + addressGlobal.Substring(separator);
        }

        private static bool IsNumber(string value)
            => !string.IsNullOrEmpty(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

        private static bool IsDateFormat(string format)
            => format != "General" && format != "@" && Regex.Replace(format, "\"[^\"]*\"|\\[[^\\]]*\\]", "").IndexOfAny(new[] { 'd', 'y' }) >= 0;

        private static string FormatDate(DateTime date)
            => date.TimeOfDay == TimeSpan.Zero ? date.ToString("d", CultureInfo.CurrentCulture) : date.ToString(CultureInfo.CurrentCulture);
    }
}
