/*
 * Helpers for comparing Open XML Wordprocessing tables, used to decide whether an input table has
 * the same shape and labels as a configured table. EqualsTable checks the first cell, either
 * literally or against a regex taken from ImporterConverter.REGEXPATTERN. It then checks the
 * first-row cell counts and the row counts, with an allowance for a "<% repeat row %>" marker.
 * RowsEquals compares two rows cell by cell, accepting equal text, a regex cell, or a "<% ... %>"
 * placeholder template. Most index-taking helpers use ElementAt, so they throw when a row or cell
 * index is beyond the table.
 */
namespace
    Evvitor.Plugin.Document.Importer {
    using DocumentFormat.OpenXml.Wordprocessing;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    internal static class ConverterHelper {
        #region Methods

        /// <summary>
        /// Returns the text captured by the group named "REGEX"; both callers first confirm that
        /// REGEXPATTERN matches.
        /// </summary>
        private static string GetPattern(string patternString) {
            return Regex.Match(patternString, ImporterConverter.REGEXPATTERN).Groups["REGEX"].Value;
        }

        /// <summary>
        /// Copies the direct-child cells of the p-th direct-child row; ElementAt throws when the
        /// table has fewer than p+1 rows.
        /// </summary>
        private static List<TableCell> GetRow(Table table1, int p) {
            return new List<TableCell>(table1.OfType<TableRow>().ElementAt(p).OfType<TableCell>());
        }

        private static bool Matches(string input, string pattern) {
            return Regex.IsMatch(input, pattern);
        }

        #endregion Methods

        #region Internal

        /// <summary>
        /// Compares the trimmed text of one column in every row, in order; a short row throws
        /// rather than returning false.
        /// </summary>
        internal static bool ColEquals(this Table table1, Table table2, int column) {
            var rows1 = new List<DocumentFormat.OpenXml.OpenXmlElement>(table1.ChildElements.OfType<TableRow>());
            var rows2 = new List<DocumentFormat.OpenXml.OpenXmlElement>(table2.ChildElements.OfType<TableRow>());

            if (rows1.Count() != rows2.Count())
                return false;

            for (int i = 0; i < rows1.Count(); i++) {
                if (rows1[i].OfType<TableCell>().ElementAt(column).InnerText.Trim() != rows2[i].OfType<TableCell>().ElementAt(column).InnerText.Trim())
                    return false;
            }
            return true;
        }

        /// <summary>
        /// If the config's first cell holds a REGEXPATTERN marker, the captured regex must match
        /// the input's trimmed first cell; otherwise the two trimmed texts must be equal.
        /// </summary>
        internal static bool EqualsTable(Table configTable, Table inputTable) {
            if (Matches(GetRow(configTable, 0)[0].InnerText.Trim(), ImporterConverter.REGEXPATTERN)) {
                var k = GetPattern(GetRow(configTable, 0)[0].InnerText.Trim());
                if (!Regex.IsMatch(GetRow(inputTable, 0)[0].InnerText.Trim(), k))
                    return false;
            } else if (GetRow(configTable, 0)[0].InnerText.Trim() != GetRow(inputTable, 0)[0].InnerText.Trim())
                return false;

            // Example: config has 3 rows whose third row begins with "<% repeat row %>" (compared
            // untrimmed), input has 10 rows, and both first rows have 4 cells, so this returns
            // true.
            if (GetCellCount(configTable, 0) == GetCellCount(inputTable, 0))
                if ((GetRowCount(configTable) == 3 && GetRow(configTable, GetRowCount(configTable) - 1)[0].InnerText == "<% repeat row %>")
                    || (GetRowCount(inputTable) == 3 && GetRow(inputTable, 2)[0].InnerText == "<% repeat row %>")
                    || GetRowCount(configTable) == GetRowCount(inputTable))
                    return true;

            if (GetRowCount(configTable) == GetRowCount(inputTable) && GetCellCount(configTable, 0) == GetCellCount(inputTable, 0))
                return true;

            return false;
        }

        /// <summary>
        /// Returns 0 for a null table or a missing row instead of throwing, unlike the other
        /// index-taking helpers.
        /// </summary>
        internal static int GetCellCount(this Table table, int row) {
            if (table == null || table.ChildElements.Count(e => e is TableRow) <= row)
                return 0;
            return table.ChildElements.OfType<TableRow>().ElementAt(row).ChildElements.Count(e => e is TableCell);
        }

        internal static int GetCellCount(TableRow row) {
            if (row != null)
                return row.ChildElements.Count(e => e is TableCell);
            return 0;
        }

        /// <summary>
        /// Yields one cell per row in row order; a row with too few cells makes ElementAt throw.
        /// </summary>
        internal static List<DocumentFormat.OpenXml.OpenXmlElement> GetColumn(this Table table, int column) {
            var rows = table.ChildElements.OfType<TableRow>();
            var columns = new List<DocumentFormat.OpenXml.OpenXmlElement>();

            foreach (var r in rows) {
                columns.Add(r.OfType<TableCell>().ElementAt(column));
            }

            return columns;
        }

        internal static int GetRowCount(this Table table) {
            return table.ChildElements.Count(e => e is TableRow);
        }

        // compare two rows
        internal static bool RowsEquals(TableRow row1, TableRow row2) {
            // get the cells
            var cells1 = row1.ChildElements.OfType<TableCell>();
            // The cell count is compared next, so the paired loop below covers every cell even
            // though it stops when either enumerator ends.
            var cells2 = row2.ChildElements.OfType<TableCell>();

            if (cells1.Count() != cells2.Count())
                return false;

            var e2 = cells2.GetEnumerator();
            var e1 = cells1.GetEnumerator();

            // loop through all the cells
            while (e1.MoveNext() && e2.MoveNext()) {
                // compare the inner texts
                if (e1.Current.InnerText.Trim() != e2.Current.InnerText.Trim()) {
                    // check if one contains a regex pattern
                    if (!Matches(e1.Current.InnerText, ImporterConverter.REGEXPATTERN) || !Matches(e2.Current.InnerText, GetPattern(e1.Current.InnerText))) {
                        // The same regex test with the roles swapped, so a pattern may sit in
                        // either row.
                        if (!Matches(e2.Current.InnerText, ImporterConverter.REGEXPATTERN) || !Matches(e1.Current.InnerText, GetPattern(e2.Current.InnerText))) {
                            // check on contains pattern
                            bool containsPattern1, containsPattern2;

                            var cell1Text = e1.Current.InnerText;
                            if (cell1Text.Contains("<% ") && cell1Text.Contains(" %>")) {
                                // The text before the first "<% " and after the last " %>" is
                                // escaped and placed into MATCHINGPATTERN, so regex metacharacters
                                // in that text match literally. For "Total <% x %> EUR", the
                                // parts are "Total " and " EUR".
                                string pattern = string.Format(ImporterConverter.MATCHINGPATTERN, Regex.Escape(cell1Text.Substring(0, cell1Text.IndexOf("<% ", StringComparison.Ordinal))), Regex.Escape(cell1Text.Substring(cell1Text.LastIndexOf(" %>", StringComparison.Ordinal) + " %>".Length)));

                                // True when the second cell's full text fits the first cell's
                                // template, its fixed text before and after the placeholder.
                                containsPattern1 = Regex.IsMatch(e2.Current.InnerText, pattern);
                            }
                            else {
                                containsPattern1 = false;
                            }

                            // The template test in the opposite direction, with cell 2 as the
                            // template.
                            var cell2Text = e2.Current.InnerText;
                            if (cell2Text.Contains("<% ") && cell2Text.Contains(" %>")) {
                                string pattern = string.Format(ImporterConverter.MATCHINGPATTERN, Regex.Escape(cell2Text.Substring(0, cell2Text.IndexOf("<% ", StringComparison.Ordinal))), Regex.Escape(cell2Text.Substring(cell2Text.LastIndexOf(" %>", StringComparison.Ordinal) + " %>".Length)));

                                containsPattern2 = Regex.IsMatch(e1.Current.InnerText, pattern);
                            }
                            else {
                                containsPattern2 = false;
                            }

                            // A cell pair fails only when equality, both regex directions and both
                            // template directions all fail; one failing pair makes the rows
                            // unequal.
                            if (!(containsPattern1 || containsPattern2))
                                return false;
                        }
                    }
                }
            }
            return true;
        }

        // compare two rows
        internal static bool RowsEquals(this Table table1, Table table2, int row) {
            // Takes the same row index in both tables; ElementAt throws if either table is
            // shorter.
            var r1 = table1.ChildElements.OfType<TableRow>().ElementAt(row);
            var r2 = table2.ChildElements.OfType<TableRow>().ElementAt(row);
            return RowsEquals(r1, r2);
        }

        #endregion Internal
    }
}
