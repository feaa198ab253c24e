using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.Document.Scapi
{
    public sealed partial class Interpreter
    {
        #region rich text

        /// <summary>
        /// The width of a table written from rich text, the same text width the snippet tables use.
        /// </summary>
        private const int RichTextTableWidthTWIPS = 10625;

        /// <summary>
        /// Converts a rich text (HTML) attribute value to RTF. Text without markup is escaped as it is.
        /// Paragraphs and headings become paragraphs (headings bold), lists indented paragraphs with
        /// bullet or number, links hyperlink fields (<see cref="__externallink" />), images embedded
        /// pictures (<see cref="AppendImage" />). A table becomes table rows only at table nesting
        /// level 0 and not inside another table; otherwise each row is one paragraph with its cells
        /// separated by tabs, so the document's own tables do not collapse.
        /// </summary>
        /// <param name="html">The attribute value.</param>
        /// <param name="type">The attribute type, named in warnings about images.</param>
        /// <param name="tableNestingLevel">The table depth the value is written at.</param>
        /// <returns>The RTF.</returns>
        private string HtmlToRtf(string html, string type, int tableNestingLevel)
        {
            var result = new StringBuilder();
            var output = new Stack<StringBuilder>();
            output.Push(result);
            // One entry per open list: -1 for a bullet list, else the last number used; and whether
            // its current entry's paragraph group is still open.
            var lists = new Stack<int>();
            var openEntries = new Stack<bool>();
            // One entry per open table: whether it is written as table rows, and the cells of its
            // current row.
            var tables = new Stack<(bool asRows, List<StringBuilder> cells)>();
            var closers = new Stack<string>();
            string linkTarget = null;
            StringBuilder linkText = null;
            var preformatted = 0;
            WebClient client = null;

            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, ConformanceLevel = ConformanceLevel.Auto, IgnoreComments = true, IgnoreProcessingInstructions = true };
                using (var reader = XmlReader.Create(new StringReader(StorageUtility.ToXhtml(html)), settings))
                {
                    while (reader.Read())
                    {
                        var current = output.Peek();
                        var name = reader.LocalName.ToLowerInvariant();
                        if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA || reader.NodeType == XmlNodeType.SignificantWhitespace
                            || (reader.NodeType == XmlNodeType.Whitespace && preformatted > 0))
                        {
                            var text = preformatted > 0 ? reader.Value : Regex.Replace(reader.Value, @"\s+", " ");
                            if (linkText != null)
                            {
                                linkText.Append(text);
                            }
                            else if (text.Trim().Length > 0 || !EndsWithParagraph(current))
                            {
                                current.Append(RtfEscape(text));
                            }

                            continue;
                        }

                        if (reader.NodeType == XmlNodeType.Element && name == "img")
                        {
                            client = client ?? CreateImageClient();
                            AppendImage(linkText != null ? new StringBuilder() : current, reader, client, type);
                            continue;
                        }

                        // Inside a link only its text counts; the field takes the text as it is.
                        if (linkText != null)
                        {
                            if (reader.NodeType == XmlNodeType.EndElement && name == "a")
                            {
                                var link = __externallink(new object[] { linkTarget, linkText.ToString() });
                                current.Append(link is Pre pre ? pre.Preformatted : RtfEscape(Convert.ToString(link)));
                                linkText = null;
                            }

                            continue;
                        }

                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            var isEmpty = reader.IsEmptyElement;
                            switch (name)
                            {
                                case "br":
                                    current.Append(RtfNewline);
                                    break;

                                case "a":
                                    linkTarget = reader.GetAttribute("href");
                                    if (!isEmpty && !string.IsNullOrEmpty(linkTarget))
                                    {
                                        linkText = new StringBuilder();
                                    }

                                    break;

                                case "b":
                                case "strong":
                                case "i":
                                case "em":
                                case "u":
                                case "ins":
                                case "s":
                                case "strike":
                                case "del":
                                case "sub":
                                case "sup":
                                    if (!isEmpty)
                                    {
                                        current.Append("{" + GetCharacterFormat(name) + " ");
                                    }

                                    break;

                                case "h1":
                                case "h2":
                                case "h3":
                                case "h4":
                                case "h5":
                                case "h6":
                                    StartParagraph(current);
                                    if (!isEmpty)
                                    {
                                        current.Append("{\\b ");
                                    }

                                    break;

                                case "pre":
                                    StartParagraph(current);
                                    if (!isEmpty)
                                    {
                                        preformatted++;
                                    }

                                    break;

                                case "p":
                                case "div":
                                case "blockquote":
                                    StartParagraph(current);
                                    break;

                                case "ul":
                                case "ol":
                                    CloseListEntry(current, openEntries);
                                    if (!isEmpty)
                                    {
                                        lists.Push(name == "ul" ? -1 : 0);
                                        openEntries.Push(false);
                                    }

                                    break;

                                case "li":
                                    CloseListEntry(current, openEntries);
                                    if (!isEmpty && lists.Count > 0)
                                    {
                                        StartParagraph(current);
                                        var number = lists.Pop();
                                        lists.Push(number < 0 ? number : number + 1);
                                        var indent = StandardIndentTWIPS * lists.Count;
                                        current.AppendFormat("{{\\fi-{0}\\li{1} {2}\\tab ", StandardIndentTWIPS, indent, number < 0 ? UlListPrefix0 : (number + 1) + ".");
                                        openEntries.Pop();
                                        openEntries.Push(true);
                                    }

                                    break;

                                case "table":
                                    if (!isEmpty)
                                    {
                                        StartParagraph(current);
                                        tables.Push((tableNestingLevel == 0 && tables.Count == 0, new List<StringBuilder>()));
                                    }

                                    break;

                                case "tr":
                                    if (!isEmpty && tables.Count > 0)
                                    {
                                        tables.Peek().cells.Clear();
                                    }

                                    break;

                                case "td":
                                case "th":
                                    if (!isEmpty && tables.Count > 0)
                                    {
                                        var cell = new StringBuilder(name == "th" ? "{\\b " : string.Empty);
                                        tables.Peek().cells.Add(cell);
                                        output.Push(cell);
                                    }

                                    break;
                            }

                            if (!isEmpty)
                            {
                                closers.Push(name);
                            }
                        }
                        else if (reader.NodeType == XmlNodeType.EndElement && closers.Count > 0)
                        {
                            closers.Pop();
                            switch (name)
                            {
                                case "b":
                                case "strong":
                                case "i":
                                case "em":
                                case "u":
                                case "ins":
                                case "s":
                                case "strike":
                                case "del":
                                case "sub":
                                case "sup":
                                case "h1":
                                case "h2":
                                case "h3":
                                case "h4":
                                case "h5":
                                case "h6":
                                    current.Append("}");
                                    break;

                                case "pre":
                                    preformatted--;
                                    break;

                                case "li":
                                    CloseListEntry(current, openEntries);
                                    break;

                                case "ul":
                                case "ol":
                                    if (lists.Count > 0)
                                    {
                                        CloseListEntry(current, openEntries);
                                        lists.Pop();
                                        openEntries.Pop();
                                    }

                                    break;

                                case "td":
                                case "th":
                                    if (output.Count > 1)
                                    {
                                        var cell = output.Pop();
                                        if (name == "th")
                                        {
                                            cell.Append("}");
                                        }
                                    }

                                    break;

                                case "tr":
                                    if (tables.Count > 0 && tables.Peek().cells.Count > 0)
                                    {
                                        AppendTableRow(current, tables.Peek().asRows, tables.Peek().cells);
                                    }

                                    break;

                                case "table":
                                    if (tables.Count > 0 && tables.Pop().asRows)
                                    {
                                        // Leaves the table: the following paragraph is no table row.
                                        current.Append("\\pard ");
                                    }

                                    break;
                            }
                        }
                    }
                }
            }
            catch (XmlException exception)
            {
                // Markup the reader can't follow is written as its plain text.
                LogEvent(System.Diagnostics.TraceEventType.Warning, 0, "{0}", exception.Message + " (" + type + ")");
                return RtfEscape(html.HtmlToPlainText());
            }
            finally
            {
                client?.Dispose();
            }

            return result.ToString();
        }

        /// <summary>
        /// The client that downloads images from the web; relative sources resolve against the web
        /// application address when one is configured.
        /// </summary>
        private WebClient CreateImageClient()
        {
            var client = new WebClient { UseDefaultCredentials = true };
            var applicationUrl = _contextToken?.Context?.EvvitorWebAppUrl;
            if (Uri.IsWellFormedUriString(applicationUrl, UriKind.Absolute))
            {
                client.BaseAddress = applicationUrl;
            }

            return client;
        }

        private static string GetCharacterFormat(string element)
        {
            switch (element)
            {
                case "b":
                case "strong":
                    return "\\b";
                case "i":
                case "em":
                    return "\\i";
                case "u":
                case "ins":
                    return "\\ul";
                case "sub":
                    return "\\sub";
                case "sup":
                    return "\\super";
                default:
                    return "\\strike";
            }
        }

        private static bool EndsWithParagraph(StringBuilder builder)
        {
            var text = builder.ToString().TrimEnd();
            return text.Length == 0 || text.EndsWith("\\par", StringComparison.Ordinal) || text.EndsWith("\\par}", StringComparison.Ordinal) || text.EndsWith("\\pard", StringComparison.Ordinal);
        }

        /// <summary>
        /// Starts a new paragraph unless the text is still empty or a paragraph has just ended, so
        /// a single paragraph of text adds no paragraph mark.
        /// </summary>
        private static void StartParagraph(StringBuilder builder)
        {
            if (!EndsWithParagraph(builder))
            {
                builder.Append(RtfParagraph);
            }
        }

        private static void CloseListEntry(StringBuilder builder, Stack<bool> openEntries)
        {
            if (openEntries.Count > 0 && openEntries.Peek())
            {
                builder.Append("\\par}");
                openEntries.Pop();
                openEntries.Push(false);
            }
        }

        private static void AppendTableRow(StringBuilder builder, bool asRow, List<StringBuilder> cells)
        {
            if (!asRow)
            {
                StartParagraph(builder);
                builder.Append(string.Join("\\tab ", cells.Select(c => c.ToString())));
                builder.Append(RtfParagraph);
                return;
            }

            builder.Append("\\trowd\\trgaph108");
            for (var i = 1; i <= cells.Count; i++)
            {
                builder.Append("\\clbrdrt\\brdrs\\clbrdrl\\brdrs\\clbrdrb\\brdrs\\clbrdrr\\brdrs\\cellx" + RichTextTableWidthTWIPS / cells.Count * i);
            }

            foreach (var cell in cells)
            {
                builder.Append("\\pard\\intbl " + cell + "\\cell ");
            }

            builder.Append("\\row ");
        }

        #endregion rich text
    }
}
