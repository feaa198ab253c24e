using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Evvitor.Plugin.Document.Scapi
{
    /// <summary>
    /// Delivers an RTF template the way the Scapi scanner reads it. Word spreads the code of a tag
    /// over runs, so between "&lt;%" and "%&gt;" the RTF markup (control words, groups, hidden
    /// destinations such as bookmarks, raw line breaks) is taken out of the code and written right
    /// after the tag's end, which keeps the groups of the document balanced; quotes, escaped and
    /// Unicode characters in the code become plain characters (UTF-8). Text outside tags passes
    /// unchanged. The entries of the font and color tables are collected on the way.
    /// </summary>
    internal sealed class PreParsedRtfStream : Stream
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        private readonly Stream _source;
        private readonly MemoryStream _preParsed;

        internal PreParsedRtfStream(Stream source)
        {
            _source = source;
            FontTableEntries = new List<string>();
            ColorTableEntries = new List<string>();

            string rtf;
            using (var buffer = new MemoryStream())
            {
                source.CopyTo(buffer);
                rtf = Latin1.GetString(buffer.ToArray());
            }

            ReadTable(rtf, @"{\fonttbl", FontTableEntries, ReadFontTableEntries);
            ReadTable(rtf, @"{\colortbl", ColorTableEntries, ReadColorTableEntries);
            _preParsed = new MemoryStream(PreParse(rtf));
        }

        /// <summary>The definitions of the color table, e.g. "\red0\green0\blue255"; the first one
        /// (the automatic color) is empty.</summary>
        internal List<string> ColorTableEntries { get; private set; }

        /// <summary>The entries of the font table without their braces, e.g.
        /// "\f0\froman\fcharset0 Times New Roman;".</summary>
        internal List<string> FontTableEntries { get; private set; }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => _preParsed.Length;

        public override long Position
        {
            get { return _preParsed.Position; }
            set { _preParsed.Position = value; }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count) => _preParsed.Read(buffer, offset, count);

        public override int ReadByte() => _preParsed.ReadByte();

        public override long Seek(long offset, SeekOrigin origin) => _preParsed.Seek(offset, origin);

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _source?.Dispose();
                _preParsed.Dispose();
            }
            base.Dispose(disposing);
        }

        private static byte[] PreParse(string rtf)
        {
            var output = new MemoryStream(rtf.Length);
            var raw = new StringBuilder();
            int position = 0;
            while (position < rtf.Length)
            {
                int tagStart = rtf.IndexOf("<%", position, StringComparison.Ordinal);
                if (tagStart < 0)
                {
                    raw.Append(rtf, position, rtf.Length - position);
                    break;
                }

                raw.Append(rtf, position, tagStart - position);
                WriteLatin1(output, raw.ToString());
                raw.Clear();

                var code = new StringBuilder("<%");
                var markup = new StringBuilder();
                position = ReadTag(rtf, tagStart + 2, code, markup);
                var codeBytes = Encoding.UTF8.GetBytes(code.ToString());
                output.Write(codeBytes, 0, codeBytes.Length);
                raw.Append(markup);
            }

            WriteLatin1(output, raw.ToString());
            return output.ToArray();
        }

        /// <summary>
        /// Reads the code of a tag up to and including "%>" (or to the end of the text) and returns
        /// the position after it; the markup found inside goes to <paramref name="markup" />.
        /// </summary>
        private static int ReadTag(string rtf, int position, StringBuilder code, StringBuilder markup)
        {
            int unicodeSkip = 1;
            while (position < rtf.Length)
            {
                if (code.Length >= 4 && code[code.Length - 2] == '%' && code[code.Length - 1] == '>')
                    break;

                char c = rtf[position];
                if (c == '{' && position + 2 < rtf.Length && rtf[position + 1] == '\\' && rtf[position + 2] == '*')
                {
                    // A hidden destination (bookmark, revision data ...) has no text of the tag.
                    int end = GroupEnd(rtf, position);
                    markup.Append(rtf, position, end - position);
                    position = end;
                }
                else if (c == '{' || c == '}' || c == '\r' || c == '\n')
                {
                    markup.Append(c);
                    position++;
                }
                else if (c == '\\' && position + 1 < rtf.Length)
                {
                    position = ReadControl(rtf, position, code, markup, ref unicodeSkip);
                }
                else
                {
                    code.Append(c);
                    position++;
                }
            }
            return position;
        }

        private static int ReadControl(string rtf, int position, StringBuilder code, StringBuilder markup, ref int unicodeSkip)
        {
            char next = rtf[position + 1];
            if (next == '\\' || next == '{' || next == '}')
            {
                code.Append(next);
                return position + 2;
            }
            if (next == '~')
            {
                code.Append(' ');
                return position + 2;
            }
            int hexValue;
            if (next == '\'' && position + 3 < rtf.Length
                && int.TryParse(rtf.Substring(position + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hexValue))
            {
                code.Append(DecodeByte((byte)hexValue));
                return position + 4;
            }
            if (!char.IsLetter(next))
            {
                // \- \_ \| \: and the like: formatting marks, no text of the code.
                markup.Append(rtf, position, 2);
                return position + 2;
            }

            int end = position + 1;
            while (end < rtf.Length && char.IsLetter(rtf[end]))
                end++;
            string word = rtf.Substring(position + 1, end - position - 1);
            int numberStart = end;
            if (end < rtf.Length && rtf[end] == '-')
                end++;
            while (end < rtf.Length && char.IsDigit(rtf[end]))
                end++;
            string number = rtf.Substring(numberStart, end - numberStart);
            if (end < rtf.Length && rtf[end] == ' ')
                end++;

            switch (word)
            {
                case "ldblquote":
                case "rdblquote":
                    code.Append('"');
                    break;
                case "lquote":
                case "rquote":
                    code.Append('\'');
                    break;
                case "tab":
                    code.Append(' ');
                    break;
                case "line":
                case "par":
                    // A break inside a tag separates code; the document keeps it after the tag.
                    code.Append(' ');
                    markup.Append(rtf, position, end - position);
                    break;
                case "uc":
                    int.TryParse(number, out unicodeSkip);
                    markup.Append(rtf, position, end - position);
                    break;
                case "u":
                    int value;
                    if (int.TryParse(number, out value))
                        code.Append(DecodeQuote((char)(value < 0 ? value + 65536 : value)));
                    // The characters that stand in for the Unicode one in older readers are skipped.
                    for (int i = 0; i < unicodeSkip && end < rtf.Length; i++)
                        end += rtf[end] == '\\' && end + 1 < rtf.Length && rtf[end + 1] == '\'' ? 4 : 1;
                    break;
                default:
                    markup.Append(rtf, position, end - position);
                    break;
            }
            return end;
        }

        private static char DecodeByte(byte value)
        {
            // Windows-1252 differs from Latin-1 in 0x80-0x9F; the quotes among them are code quotes.
            switch (value)
            {
                case 0x80: return '\u20AC';
                case 0x84:
                case 0x93:
                case 0x94: return '"';
                case 0x91:
                case 0x92: return '\'';
                case 0x96: return '\u2013';
                case 0x97: return '\u2014';
                default: return (char)value;
            }
        }

        private static char DecodeQuote(char c)
        {
            switch (c)
            {
                case '\u201C':
                case '\u201D':
                case '\u201E':
                    return '"';
                case '\u2018':
                case '\u2019':
                    return '\'';
                default:
                    return c;
            }
        }

        private static int GroupEnd(string rtf, int groupStart)
        {
            int depth = 0;
            for (int i = groupStart; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '\\')
                {
                    i++;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}' && --depth == 0)
                {
                    return i + 1;
                }
            }
            return rtf.Length;
        }

        private static void ReadTable(string rtf, string tableStart, List<string> entries, Action<string, List<string>> readEntries)
        {
            int start = rtf.IndexOf(tableStart, StringComparison.Ordinal);
            if (start < 0)
                return;
            int end = GroupEnd(rtf, start);
            readEntries(rtf.Substring(start + tableStart.Length, Math.Max(0, end - 1 - start - tableStart.Length)), entries);
        }

        private static void ReadFontTableEntries(string table, List<string> entries)
        {
            for (int i = 0; i < table.Length; i++)
            {
                if (table[i] == '{')
                {
                    int end = GroupEnd(table, i);
                    entries.Add(table.Substring(i + 1, Math.Max(0, end - i - 2)).Trim());
                    i = end - 1;
                }
            }
        }

        private static void ReadColorTableEntries(string table, List<string> entries)
        {
            string[] definitions = table.Split(';');
            // The text after the last ';' is no entry.
            for (int i = 0; i < definitions.Length - 1; i++)
                entries.Add(definitions[i].Trim());
        }

        private static void WriteLatin1(Stream output, string text)
        {
            var bytes = Latin1.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
