namespace Evvitor.Base.OfficeUtilities.XlFacade {
    using static System.Int32;
    using static Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility;

    using System;

    using RegularExpressions;
    using Syncfusion.XlsIO;

    /// <summary>Encapsulates a Excel Open XML worksheet object.</summary>
    public sealed class XlWorksheet {
        private readonly IWorksheet _worksheet;

        /// <summary>
        ///     Constructs a new object instance.</summary>
        /// <param name="worksheet">The worksheet instance, which the object
        ///     should wrap.</param>
        private XlWorksheet(IWorksheet worksheet) {
            // prepare
            this._worksheet = worksheet;
            // The application and workbook wrappers are built fresh on each call and own nothing.
            // Two wrappers of the same sheet do not share caches.
            this.Application = XlApplication.WeakWrap(this.IsValid ? this._worksheet.Application : null);
            this.Workbook = XlWorkbook.WeakWrap(this.IsValid ? this._worksheet.Workbook : null);
        }

        #region Methods
        private static string EscapeValue(string value) {
            // A leading quote, "=", "+" or "-" would otherwise make the engine read the text as a
            // formula or strip the prefix. The added quote forces the value to be stored as
            // literal text.
            if(value.StartsWith("'", StringComparison.Ordinal) || value.StartsWith("=", StringComparison.Ordinal) || value.StartsWith("+", StringComparison.Ordinal) || value.StartsWith("-", StringComparison.Ordinal)) {
                return "'" + value;
            }
            return value;
        }

        /// <summary>
        /// Converts a 1-based column number to bijective base-26 letters. Example: 28 gives
        /// remainder 1, quotient 1, which produces "AB". Zero or a negative number gives an empty
        /// string.
        /// </summary>
        private static string FromColumnNumber(int columnNumber) {
            string columnLetterCode = string.Empty;
            for(int quotient = columnNumber; quotient > 0; ) {
                // The minus one makes the letters run A to Z for 1 to 26, with no zero digit, so
                // 26 gives "Z" and not "A@".
                int remainder = (quotient - 1) % 26;
                quotient = (quotient - 1 - remainder) / 26;
                columnLetterCode = $"{Convert.ToChar(Convert.ToInt32('A') + remainder)}{columnLetterCode}";
            }
            return columnLetterCode;
        }
        /// <summary>
        /// Only uppercase A to Z are accepted. Any other character makes the whole result 0, and an
        /// empty string also gives 0.
        /// </summary>
        private static int ToColumnNumber(string columnLetterCode) {
            int columnNumber = 0;
            for(int i = 0; i < columnLetterCode.Length; i++) {
                int columnSegment = Convert.ToInt32(columnLetterCode[i]) - Convert.ToInt32('A') + 1;
                if(columnSegment < 1 || columnSegment > 26) {
                    columnNumber = 0;
                    break;
                }
                // Example: "AB" gives 1*26+2 = 28. Very long codes overflow int silently, because
                // the arithmetic is unchecked.
                columnNumber = (columnNumber * 26) + columnSegment;
            }
            return columnNumber;
        }
        #endregion Methods

        /// <summary>
        /// Parses an A1-style address such as "$B$12" into row 12 and column 2. Any part that
        /// cannot be parsed gives 0.
        /// </summary>
        public static void FromAddress(string address, out int rowNumber, out int columnNumber) {
            rowNumber = 0;
            columnNumber = 0;
            string rowText = string.Empty;
            string columnLetterCode = string.Empty;
            // The "$" signs are removed first so that fixed and relative addresses parse the same
            // way.
            address = address.Replace("$", "");
            for(int i = 0; i < address.Length; i++) {
                if(char.IsLetter(address[i])) {
                    columnLetterCode += address[i].ToString();
                } else {
                    // Everything after the first non-letter is taken as the row. A range like
                    // "A1:B2" therefore fails to parse, which gives row 0.
                    rowText = address.Substring(i);
                    break;
                }
            }
            _ = TryParse(rowText, out rowNumber);
            columnNumber = ToColumnNumber(columnLetterCode);
        }

        /// <summary>
        ///     Converts a row number and a column number to an Excel address
        ///     given in R1C1 notation.</summary>
        /// <param name="rowNumber">Specifies the 1-based number of a row.</param>
        /// <param name="columnNumber">Specifies the 1-based number of a column.
        ///     </param>
        /// <returns> Returns empty on error or the address.</returns>
        public static string ToAddress(int rowNumber, int columnNumber) {
            return ToAddress(rowNumber, columnNumber, false, false);
        }

        /// <summary>
        ///     Converts a row number and a column number to an Excel address
        ///     given in R1C1 notation.</summary>
        /// <param name="rowNumber">Specifies the 1-based number of a row.</param>
        /// <param name="columnNumber">Specifies the 1-based number of a column.
        ///     </param>
        /// <param name="isFixedRow">Indicates whether the row number is fixed.</param>
        /// <param name="isFixedColumn">Indicates whether the column number is fixed.</param>
        /// <returns> Returns empty on error or the address.</returns>
        public static string ToAddress(int rowNumber, int columnNumber, bool isFixedRow, bool isFixedColumn) {
            string address = string.Empty;
            // A non-positive row or column gives an empty string instead of an invalid address.
            if(rowNumber > 0 && columnNumber > 0) {
                address = address + (isFixedColumn ? "$" : "") + FromColumnNumber(columnNumber);
                address += (isFixedRow ? "$" : "") + rowNumber;
            }
            return address;
        }

        /// <summary>
        ///     Converts all line breaks to single Line Feed (LF) characters, which
        ///     is the format expected by Excels XML formats.</summary>
        /// <param name="text">The text to convert.</param>
        /// <returns>Returns the converted text.</returns>
        /// <remarks>
        ///     The conversion includes CR LF and single CR characters.</remarks>
        public static string ToXlConformingLinebreaks(string text) {
            // CR LF has to be replaced before a single CR, or each CR LF would become two LF
            // characters.
            return text.Replace("\r\n", "\n").Replace("\r", "\n");
        }

        /// <summary>
        ///     Wraps an <see cref="XlWorksheet"/> object around an Xl specific
        ///     object.</summary>
        /// <param name="obj">Specifies the XL-specific object that wraps an
        ///     application object.</param>
        /// <returns>Returns the wrapper object.</returns>
        public static XlWorksheet WeakWrap(object obj) {
            return new XlWorksheet(obj as IWorksheet);
        }

        /// <summary>
        ///     Clears the contents of a rectangular range on the worksheet.
        /// </summary>
        /// <param name="firstRowNumber">Specifies the 1-based row number of the
        ///     top-left cell.</param>
        /// <param name="rowCount">Specifies the number of rows in the range.</param>
        /// <param name="firstColumnNumber">Specifies the 1-based column number of
        ///     the top-left cell.</param>
        /// <param name="columnCount">Specifies the number of columns in the range.
        /// </param>
        public void ClearContents(int firstRowNumber, int rowCount, int firstColumnNumber, int columnCount) {
            if(this.IsValid) {
                // The last row and column are inclusive, so a count of 1 addresses a single cell.
                // A zero count gives a last index below the first index.
                this._worksheet.Range[firstRowNumber, firstColumnNumber, (firstRowNumber + rowCount) - 1, (firstColumnNumber + columnCount) - 1].Clear();
            }
        }

        /// <summary>
        ///     Gets the value of a single cell.</summary>
        /// <param name="rowNumber">Specifies the 1-based row number of a cell.
        ///     </param>
        /// <param name="columnNumber">Specifies the 1-based column number of a
        ///     cell.</param>
        /// <returns> Returns empty on error or the value.</returns>
        public string GetCellValue(int rowNumber, int columnNumber) {
            if(this.IsValid) {
                IRange target = this._worksheet.Range[rowNumber, columnNumber];
                // A null cell or value gives an empty string, which is the same result as an
                // invalid sheet.
                return (target?.Value)?.ToString() ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        ///     Gets the raw value of a formula cell.</summary>
        /// <param name="expectedResultType">Specifies the type to expect for the
        ///     result.</param>
        /// <param name="rowNumber">Specifies the 1-based row number of a cell.
        ///     </param>
        /// <param name="columnNumber">Specifies the 1-based column number of a
        ///     cell.</param>
        /// <returns> Returns empty on error or the formula decoded value. The
        ///     API recalculates the bound formula, if its cached value is invalid.
        ///     </returns>
        public string GetFormulaValue(TypeCode expectedResultType, int rowNumber, int columnNumber) {
            if(this.IsValid) {
                IRange cell = this._worksheet.Range[rowNumber, columnNumber];
                // Any type code not listed below keeps the plain cell value.
                object rawValue = cell?.Value;
                switch(expectedResultType) {
                case TypeCode.Boolean:
                    rawValue = cell?.FormulaBoolValue;
                    break;
                case TypeCode.DateTime:
                    rawValue = cell?.FormulaDateTime;
                    break;
                case TypeCode.Double:
                    rawValue = cell?.FormulaNumberValue;
                    break;
                case TypeCode.String:
                    rawValue = cell?.FormulaStringValue;
                    break;
                }
                // An empty typed result triggers sheet calculation and a read of the calculated
                // value. Calculation stays enabled for the sheet afterwards.
                if((rawValue == null) || string.IsNullOrWhiteSpace(rawValue.ToString())) {
                    this._worksheet.EnableSheetCalculations();
                    rawValue = cell?.CalculatedValue;
                }
                if(rawValue == null) {
                    return string.Empty;
                }
                return rawValue.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        ///     Gets the raw value of a formula cell.</summary>
        /// <param name="expectedResultType">Specifies the type to expect for the
        ///     result.</param>
        /// <param name="range">Specifies the range (in A1 format), including the
        ///     optional name of the worksheet.</param>
        /// <returns> Returns empty on error or the formula decoded value.
        ///     </returns>
        /// <remarks>
        ///     Note that the range reference is not allowed to refer to another
        ///     worksheet unless the reference is given explicitly.</remarks>
        public string GetFormulaValue(TypeCode expectedResultType, string range) {
            return this.GetFormulaValue(expectedResultType, range, 0, 0);
        }

        /// <summary>
        ///     Gets the raw value of a formula cell.</summary>
        /// <param name="expectedResultType">Specifies the type to expect for the
        ///     result.</param>
        /// <param name="range">Specifies the range (in A1 format), including the
        ///     optional name of the worksheet.</param>
        /// <param name="rowOffset">Specifies the number of rows between the
        ///     specified range and the actual cell.</param>
        /// <param name="columnOffset">Specifies the number of columns between the
        ///     specified range and the actual cell.</param>
        /// <returns> Returns empty on error or the formula decoded value.
        ///     </returns>
        /// <remarks>
        ///     Note that the range reference is not allowed to refer to another
        ///     worksheet unless the reference is given explicitly.</remarks>
        public string GetFormulaValue(TypeCode expectedResultType, string range, int rowOffset, int columnOffset) {
            if(this.IsValid) {
                IRange source = this._worksheet.Range[range];
                if(source != null) {
                    // The offset is applied to the top-left cell of the range, so only a single
                    // cell is read.
                    int row = source.Row + rowOffset;
                    int column = source.Column + columnOffset;
                    source = this._worksheet.Range[row, column];
                    if(source != null) {
                        object rawValue = source.Value;
                        switch(expectedResultType) {
                        case TypeCode.Boolean:
                            rawValue = source.FormulaBoolValue;
                            break;
                        case TypeCode.DateTime:
                            rawValue = source.FormulaDateTime;
                            break;
                        case TypeCode.Double:
                            rawValue = source.FormulaNumberValue;
                            break;
                        case TypeCode.String:
                            rawValue = source.FormulaStringValue;
                            break;
                        }
                        // Unlike the row-and-column overload, this path never recalculates, so a
                        // stale or empty cached result is returned as it is.
                        return (rawValue == null) ? string.Empty : rawValue.ToString();
                    }
                }
            }
            return string.Empty;
        }


        /// <summary>
        ///     Gets the raw value of a range reference.</summary>
        /// <param name="range">Specifies the range (in A1 format), including the
        ///     optional name of the worksheet.</param>
        /// <returns> Returns empty on error or the value.</returns>
        /// <remarks>
        ///     Note that the range reference is not allowed to refer to another
        ///     worksheet unless the reference is given explicitly.</remarks>
        public string GetRangeValue(string range) {
            return this.GetRangeValue(range, 0, 0);
        }

        /// <summary>
        ///     Gets the raw value of a range reference.</summary>
        /// <param name="range">Specifies the range (in A1 format), including the
        ///     optional name of the worksheet.</param>
        /// <param name="rowOffset">Specifies the number of rows between the
        ///     specified range and the actual cell.</param>
        /// <param name="columnOffset">Specifies the number of columns between the
        ///     specified range and the actual cell.</param>
        /// <returns> Returns empty on error or the value.</returns>
        /// <remarks>
        ///     Note that the range reference is not allowed to refer to another
        ///     worksheet unless the reference is given explicitly.</remarks>
        public string GetRangeValue(string range, int rowOffset, int columnOffset) {
            if(this.IsValid) {
                IRange source = this._worksheet.Range[range];
                if(source != null) {
                    // Only the top-left cell, moved by the offsets, is read, even when the range
                    // spans several cells.
                    int row = source.Row + rowOffset;
                    int column = source.Column + columnOffset;
                    source = this._worksheet.Range[row, column];
                    if(source != null) {
                        string rawValue = source.Value;
                        return (rawValue == null) ? string.Empty : rawValue.ToString();
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        ///     Gets the underlying application instance.</summary>
        public XlApplication Application { get; }

        /// <summary>
        ///     Gets the code name as per Excels coding rules.</summary>
        /// <remarks>
        ///     The programatic identity is always a slightly different identifier,
        ///     which is expected to contain spaces. The code name clean version of
        ///     the screen name only containing characters allowed in Excel
        ///     identifiers.</remarks>
        public string CodeName {
            get {
                if (!this.IsValid) {
                    return string.Empty;
                }
                return this._worksheet.CodeName;
            }
        }

        /// <summary>
        ///     Gets the index of the first used column.</summary>
        public int FirstUsedColumnNumber {
            get {
                if (!this.IsValid) {
                    return 0;
                }
                // For an empty sheet, the used-range values depend on the engine's definition of
                // an empty used range.
                return this._worksheet.UsedRange.Column;
            }
        }

        /// <summary>
        ///     Gets the index of the first used row.</summary>
        public int FirstUsedRowNumber {
            get {
                if (!this.IsValid) {
                    return 0;
                }
                return this._worksheet.UsedRange.Row;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the worksheet is protected.
        /// </summary>
        public bool IsProtected {
            get {
                if(!this.IsValid) {
                    return false;
                }
                // This reports password protection, which Unprotect checks, and not the workbook
                // cell-protection flag.
                return this._worksheet.IsPasswordProtected;
            }
        }

        /// <summary>
        ///     Gets a value indicating whether the
        ///     <see cref="XlWorksheet"/> object wraps a valid worksheet object.
        /// </summary>
        public bool IsValid {
            get {
                return this._worksheet != null;
            }
        }

        /// <summary>
        ///     Gets the programmatic name of the worksheet.</summary>
        public string Name {
            get {
                if (!this.IsValid) {
                    return string.Empty;
                }
                return this._worksheet.Name;
            }
        }

        /// <summary>
        ///     Gets the number of used columns.</summary>
        public int UsedColumnCount {
            get {
                if (!this.IsValid) {
                    return 0;
                }
                return this._worksheet.UsedRange.Columns.Length;
            }
        }

        /// <summary>
        ///     Gets the number of used rows.</summary>
        public int UsedRowCount {
            get {
                if (!this.IsValid) {
                    return 0;
                }
                return this._worksheet.UsedRange.Rows.Length;
            }
        }

        /// <summary>
        ///     Gets the containing workbook.</summary>
        public XlWorkbook Workbook { get; }

        /// <summary>
        ///     Protects the worksheet against modifications.</summary>
        /// <param name="password">The password to verify against.</param>
        public void Protect(string password) {
            if(this.IsValid) {
                // These flags are passed to the engine together with the password. The other
                // ExcelSheetProtection options are not included.
                var protection = ExcelSheetProtection.Scenarios | ExcelSheetProtection.Filtering | ExcelSheetProtection.UnLockedCells;
                this._worksheet.Protect(password, protection);
            }
        }

        /// <summary>
        ///     Sets the value of a single cell.</summary>
        /// <param name="rowNumber">Specifies the 1-based row number of a cell.
        ///     </param>
        /// <param name="columnNumber">Specifies the 1-based column number of a
        ///     cell.</param>
        /// <param name="value">Specifies the value to write into the cell.</param>
        public void SetCellValue(int rowNumber, int columnNumber, string value) {
            // ignore if invalid
            if(!this.IsValid) {
                return;
            }
            // access worksheet target
            IRange target = this._worksheet.Range[rowNumber, columnNumber];
            if(target == null) {
                return;
            }
            // process value
            string escapedValue = EscapeValue(ToXlConformingLinebreaks(value ?? string.Empty));
            // prepare
            string formatBackup = target.NumberFormat;
            // write assignment
            target.Value = escapedValue;
            // fallback if the value has changed in transit
            if (target.Value != escapedValue)
            {
                target.Text = escapedValue;
            }
            // restore
            target.NumberFormat = formatBackup;
        }

        /// <summary>
        ///     Sets the raw value of a range.</summary>
        /// <param name="range">Specifies the range (in A1 format), including the
        ///     optional name of the worksheet.</param>
        /// <param name="value">The value to write into the target.</param>
        /// <remarks>
        ///     Note that the target reference is not allowed to refer to another
        ///     worksheet unless the reference is given explicitly.</remarks>
        public void SetRangeValue(string range, string value) {
            this.SetRangeValue(range, 0, 0, value);
        }

        /// <summary>
        ///     Sets the raw value of a range.</summary>
        /// <param name="range">Specifies as offset to the specified range that
        ///     will be applied to the underlying cell resulting in the effective
        ///     target cell to process.</param>
        /// <param name="rowOffset">Specifies the number of rows between the
        ///     specified range and the actual cell.</param>
        /// <param name="columnOffset">Specifies the number of columns between the
        ///     specified range and the actual cell.</param>
        /// <param name="value">The value to write into the target.</param>
        /// <remarks>
        ///     Note that the target reference is not allowed to refer to another
        ///     worksheet unless the reference is given explicitly.</remarks>
        public void SetRangeValue(string range, int rowOffset, int columnOffset, string value) {
            if (this.IsValid) {
                IRange source = this._worksheet.Range[range];
                if (source != null)
                {
                    int row = source.Row + rowOffset;
                    int column = source.Column + columnOffset;
                    // The whole range is moved by the offsets and keeps its size, and every cell
                    // in it receives the same value.
                    int lastRow = source.LastRow + rowOffset;
                    int lastColumn = source.LastColumn + columnOffset;
                    source = this._worksheet.Range[row, column, lastRow, lastColumn];
                    if (source != null)
                    {
                        string escapedValue = EscapeValue(ToXlConformingLinebreaks(value ?? string.Empty));
                        string formatBackup = source.NumberFormat;
                        source.Value = escapedValue;
                        // Here the format is restored before the change check, while SetCellValue
                        // restores it afterwards. The Text fallback can therefore still change the
                        // format.
                        source.NumberFormat = formatBackup;
                        if (source.Value != escapedValue)
                        {
                            source.Text = escapedValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Unprotects the worksheet.</summary>
        /// <param name="password">The password to verify against.</param>
        public void Unprotect(string password) {
            if (this.IsValid && this._worksheet.IsPasswordProtected) {
                this._worksheet.Unprotect(password);
            }
        }
    }
}
