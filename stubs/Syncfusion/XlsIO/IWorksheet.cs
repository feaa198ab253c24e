// Stands in for IWorksheet of Syncfusion.XlsIO (see ExcelEngine.cs): a sheet's cells, row heights and protection.
// Formulas are kept with the result that the file holds; no formula is calculated here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syncfusion.XlsIO
{
    public class IWorksheet
    {
        private string _password;

        internal IWorksheet(IWorkbook workbook, string name, string codeName)
        {
            Workbook = workbook;
            Name = name;
            CodeName = codeName;
            Range = new IRange(this, 1, 1, 1, 1);
        }

        internal Dictionary<(int Row, int Column), XlsCell> Cells { get; } = new Dictionary<(int Row, int Column), XlsCell>();

        internal Dictionary<int, double> RowHeights { get; } = new Dictionary<int, double>();

        public IApplication Application => Workbook.Application;

        public IWorkbook Workbook { get; }

        public string Name { get; set; }

        public string CodeName { get; internal set; }

        public WorksheetVisibility Visibility { get; set; }

        public bool IsPasswordProtected { get; private set; }

        /// <summary>The access point to the cells: Range[row, column], Range[row, column, lastRow, lastColumn], Range["A1:B2"].</summary>
        public IRange Range { get; }

        public IRange UsedRange
        {
            get
            {
                var used = Cells.Where(c => !c.Value.IsEmpty).Select(c => c.Key).ToList();
                if (used.Count == 0)
                    return new IRange(this, 1, 1, 1, 1);
                return new IRange(this, used.Min(k => k.Row), used.Min(k => k.Column), used.Max(k => k.Row), used.Max(k => k.Column));
            }
        }

        /// <summary>The rows from the first row to the last used one, each over the used columns.</summary>
        public IRange[] Rows
        {
            get
            {
                var used = UsedRange;
                return Enumerable.Range(1, used.LastRow).Select(r => new IRange(this, r, 1, r, used.LastColumn)).ToArray();
            }
        }

        public bool IsSheetCalculationEnabled { get; private set; }

        public void EnableSheetCalculations() => IsSheetCalculationEnabled = true;

        public void Protect(string password, ExcelSheetProtection options)
        {
            IsPasswordProtected = true;
            _password = password;
        }

        public void Unprotect(string password)
        {
            if (_password != null && password != _password)
                throw new ArgumentException("The password is wrong.", nameof(password));
            IsPasswordProtected = false;
            _password = null;
        }

        internal void MarkProtected() => IsPasswordProtected = true;

        internal XlsCell GetCell(int row, int column, bool create)
        {
            if (Cells.TryGetValue((row, column), out var cell) || !create)
                return cell;
            cell = new XlsCell();
            Cells[(row, column)] = cell;
            return cell;
        }
    }

    /// <summary>One cell: its text (or cached formula result), formula and number format.</summary>
    internal class XlsCell
    {
        public string Value { get; set; } = "";

        public string Formula { get; set; }

        public bool IsText { get; set; }

        public string HyperlinkAddress { get; set; }

        public string HyperlinkText { get; set; }

        public string NumberFormat { get; set; } = "General";

        public bool IsEmpty => string.IsNullOrEmpty(Value) && string.IsNullOrEmpty(Formula);
    }
}
