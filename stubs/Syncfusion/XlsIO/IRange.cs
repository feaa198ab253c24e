// Stands in for IRange of Syncfusion.XlsIO (see ExcelEngine.cs): a block of cells of one sheet. Reading gives the
// first cell, writing sets every cell; a value starting with '=' is a formula, as in XlsIO.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syncfusion.XlsIO
{
    public class IRange
    {
        private static readonly Regex AddressRegex = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)(?::\$?([A-Za-z]{1,3})\$?(\d+))?$");
        private readonly IWorksheet _sheet;

        internal IRange(IWorksheet sheet, int row, int column, int lastRow, int lastColumn)
        {
            _sheet = sheet;
            Row = Math.Min(row, lastRow);
            Column = Math.Min(column, lastColumn);
            LastRow = Math.Max(row, lastRow);
            LastColumn = Math.Max(column, lastColumn);
        }

        public int Row { get; }

        public int Column { get; }

        public int LastRow { get; }

        public int LastColumn { get; }

        public IRange this[int row, int column] => new IRange(_sheet, row, column, row, column);

        public IRange this[int row, int column, int lastRow, int lastColumn] => new IRange(_sheet, row, column, lastRow, lastColumn);

        /// <summary>An A1 address ("B2", "$A$1:$C$4") on this sheet; null when it is none.</summary>
        public IRange this[string address]
        {
            get
            {
                var match = AddressRegex.Match(address?.Trim() ?? "");
                if (!match.Success)
                    return null;
                int row = int.Parse(match.Groups[2].Value), column = ColumnNumber(match.Groups[1].Value);
                return match.Groups[3].Success
                    ? new IRange(_sheet, row, column, int.Parse(match.Groups[4].Value), ColumnNumber(match.Groups[3].Value))
                    : new IRange(_sheet, row, column, row, column);
            }
        }

        public string Value
        {
            get
            {
                var cell = First;
                return cell == null ? "" : cell.Formula ?? cell.Value;
            }
            set => SetAll(cell =>
            {
                var text = value ?? "";
                cell.IsText = false;
                if (text.StartsWith("=", StringComparison.Ordinal) && text.Length > 1)
                {
                    cell.Formula = text;
                    cell.Value = "";
                }
                else
                {
                    cell.Formula = null;
                    cell.Value = text;
                }
            });
        }

        /// <summary>Sets the cells to the text as it is (never a formula or a number).</summary>
        public string Text
        {
            get => First?.Value ?? "";
            set => SetAll(cell =>
            {
                cell.Formula = null;
                cell.Value = value ?? "";
                cell.IsText = true;
            });
        }

        public string NumberFormat
        {
            get => First?.NumberFormat ?? "General";
            set => SetAll(cell => cell.NumberFormat = string.IsNullOrEmpty(value) ? "General" : value);
        }

        /// <summary>The value of the first cell as the file holds it (the cached result for a formula).</summary>
        public string CalculatedValue => First?.Value;

        /// <summary>The hyperlink of the first cell: none or one.</summary>
        public IHyperLinks Hyperlinks => new IHyperLinks(First?.HyperlinkAddress == null ? new IHyperLink[0] : new[] { new IHyperLink(First.HyperlinkAddress, First.HyperlinkText) });

        public string FormulaStringValue => First?.Formula != null ? First.Value : null;

        public double FormulaNumberValue
            => First?.Formula != null && double.TryParse(First.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : double.NaN;

        public bool FormulaBoolValue
            => First?.Formula != null && (First.Value == "1" || string.Equals(First.Value, "TRUE", StringComparison.OrdinalIgnoreCase));

        public DateTime FormulaDateTime
            => !double.IsNaN(FormulaNumberValue) ? DateTime.FromOADate(FormulaNumberValue) : DateTime.MinValue;

        public IRange[] Cells
            => Enumerable.Range(Row, LastRow - Row + 1)
                .SelectMany(r => Enumerable.Range(Column, LastColumn - Column + 1).Select(c => new IRange(_sheet, r, c, r, c)))
                .ToArray();

        public IRange[] Rows => Enumerable.Range(Row, LastRow - Row + 1).Select(r => new IRange(_sheet, r, Column, r, LastColumn)).ToArray();

        public IRange[] Columns => Enumerable.Range(Column, LastColumn - Column + 1).Select(c => new IRange(_sheet, Row, c, LastRow, c)).ToArray();

        /// <summary>
        /// The row always spans a fixed 16384 columns here. XlsIO takes the last column from the
        /// workbook's version, which is 256 for the Excel 97–2003 format.
        /// </summary>
        public IRange EntireRow => new IRange(_sheet, Row, 1, LastRow, 16384);

        /// <summary>The height of the first row in points; 0 for a hidden row.</summary>
        public double RowHeight => _sheet.RowHeights.TryGetValue(Row, out var height) ? height : 15;

        /// <summary>The address with the sheet name, as "Sheet1!$A$1" or "Sheet1!$A$1:$B$2".</summary>
        public string AddressGlobal
        {
            get
            {
                var address = "$" + ColumnName(Column) + "$" + Row;
                if (LastRow != Row || LastColumn != Column)
                    address += ":$" + ColumnName(LastColumn) + "$" + LastRow;
                return _sheet.Name + "!" + address;
            }
        }

        public void Clear()
        {
            foreach (var cell in Cells)
                _sheet.Cells.Remove((cell.Row, cell.Column));
        }

        internal static int ColumnNumber(string name)
            => name.ToUpperInvariant().Aggregate(0, (number, letter) => number * 26 + letter - 'A' + 1);

        internal static string ColumnName(int number)
        {
            var name = "";
            for (; number > 0; number = (number - 1) / 26)
                name = (char)('A' + (number - 1) % 26) + name;
            return name;
        }

        private XlsCell First => _sheet.GetCell(Row, Column, false);

        private void SetAll(Action<XlsCell> set)
        {
            for (var r = Row; r <= LastRow; r++)
                for (var c = Column; c <= LastColumn; c++)
                    set(_sheet.GetCell(r, c, true));
        }
    }
}
