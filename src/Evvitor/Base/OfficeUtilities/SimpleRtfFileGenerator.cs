using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.OfficeUtilities.WdFacade;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Evvitor.Base.OfficeUtilities
{
  /// <summary>
  /// For more information about RTF, see <see href="https://en.wikipedia.org/wiki/Rich_Text_Format"/>.
  /// </summary>
  public class SimpleRtfFileGenerator: IDisposable
  {
    #region RTF Formatting Strings

    /// <summary>
    /// Format arguments: {0} escaped text, {1} left indent, {2} first-line indent, {3} bullet font
    /// size in half-points. Doubled braces emit literal RTF group braces.
    /// </summary>
    private const string BULLETPOINTFORMAT = @"{{\pard\plain \fi{2}\li{1}\slmult1 \ls1\f1 {{\listtext\pard\plain\f2\fs{3}\'b7\tab}} {0}\par}}";
    private const string HEADERFORMAT = @"\pard\cf1\f0\fs{1} {0}\par\cf0\f1";
    /// <summary>
    /// Opens the document group, whose closing brace is written in Dispose; it defines fonts f0 to
    /// f2, colour 1 used by headers and titles, and list ls1 used by bullet points.
    /// </summary>
    private const string INITIAL = @"{\rtf1\ansi\ansicpg1252\deff0\nouicompat\deflang1031{\fonttbl{\f0\fswiss\fprq2\fcharset0 Calibri Light;}{\f1\fnil\fcharset0 Calibri;}{\f2\fnil\fcharset2 Symbol;}}{\colortbl ;\red47\green84\blue150;}{\stylesheet{ Normal;}{\s1 heading 1;}{\s2 heading 2;}}{\*\listtable{\list\listhybrid{\listlevel\levelnfc23\levelnfcn23\leveljc0\leveljcn0\levelfollow0\levelstartat1\levelspace360\levelindent0{\leveltext\'01\u-3913 ?;}{\levelnumbers;}\f2\fbias0 \fi-360\li720\lin720 }{\listname ;}\listid1874928120}}{\*\listoverridetable{\listoverride\listid1874928120\listoverridecount0\ls1}}";
    private const string LINEFORMAT = @"\pard {0}\par";
    private const string NORMALFORMAT = @"\pard\fs{1} {0}";
    private const string NORMALNEWLINEFORMAT = @"\pard\fs{1} {0}\par";
    private const string RTFPARAGRAPH = "\\par ";
    private const string TITLEFORMAT = @"\pard\cf1\f0\fs{1} {0}\par\cf0\f1";
    #endregion

    #region Private Members

    private readonly string _fileName;
    private readonly string _folderPath;
    private readonly StreamWriter _writer;
    private bool _isDisposed;
    /// <summary>
    /// Counts RTF groups left open by the writer; Dispose appends one closing brace per open group.
    /// </summary>
    private int _openBraces;
    private Stream _rtfStream;
    private string _targetExtension;

    #endregion

    #region Constructor

    /// <summary>
    /// All content is buffered in memory; nothing reaches disk until Dispose.
    /// </summary>
    public SimpleRtfFileGenerator(string folderPath, string fileName, string targetExtension)
    {
      _folderPath = folderPath;
      _fileName = fileName;
      _targetExtension = targetExtension;

      _rtfStream = new MemoryStream();
      _writer = new StreamWriter(_rtfStream);
      _writer.WriteLine(INITIAL);
      _openBraces++;
    }

    #endregion

    public class SimpleRtfTableCell
    {
      public string CellContentFormatTag { get; private set; } = string.Empty;
      public string CellEndTag { get; } = @"\cell";
      public string CellFormatTag { get; } = @"\clbrdrt\brdrs\clbrdrl\brdrs\clbrdrb\brdrs\clbrdrr\brdrs";

      public string CellTextFormatTag { get; private set; } = string.Empty;

      public string CellTextTag { get; private set; } = string.Empty;

      /// <summary>
      /// Constructor for creating a simple table cell with some attributes exposed to set, but some not.
      /// </summary>
      /// <param name="columnRightInTwips"></param>
      /// <param name="text"></param>
      /// <param name="fontSize"></param>
      /// <param name="fontStyleType"></param>
      /// <param name="paddignLeftInTwips"></param>
      /// <param name="paddingRightInTwips"></param>
      /// <param name="paddingBottomInTwips"></param>
      /// <param name="paddingTopInTwips"></param>
      public SimpleRtfTableCell(int columnRightInTwips, string text, int fontSize, FontStyleType fontStyleType, int paddignLeftInTwips = 0, int paddingRightInTwips = 0, int paddingBottomInTwips = 0, int paddingTopInTwips = 0)
      {
        InitSimpleRtfTableCell(
          columnRightInTwips,
          text,
          RowSpanType.None,
          TextFlowType.LeftToRight,
          TextAligmentType.Left,
          fontSize,
          fontStyleType,
          paddignLeftInTwips,
          paddingRightInTwips,
          paddingBottomInTwips,
          paddingTopInTwips);
      }

      /// <summary>
      /// Constructor for creating a simple table cell.
      /// </summary>
      /// <param name="columnRightInTwips"></param>
      /// <param name="text"></param>
      /// <param name="rowSpanType"></param>
      /// <param name="textFlowType"></param>
      /// <param name="textAligmentType"></param>
      /// <param name="fontSize"></param>
      /// <param name="fontStyleType"></param>
      /// <param name="paddignLeftInTwips"></param>
      /// <param name="paddingRightInTwips"></param>
      /// <param name="paddingBottomInTwips"></param>
      /// <param name="paddingTopInTwips"></param>
      public SimpleRtfTableCell(int columnRightInTwips, string text, RowSpanType rowSpanType = RowSpanType.None, TextFlowType textFlowType = TextFlowType.LeftToRight, TextAligmentType textAligmentType = TextAligmentType.Left, int fontSize = 0, FontStyleType fontStyleType = FontStyleType.Normal, int paddignLeftInTwips = 0, int paddingRightInTwips = 0, int paddingBottomInTwips = 0, int paddingTopInTwips = 0)
      {
        InitSimpleRtfTableCell(columnRightInTwips, text, rowSpanType, textFlowType, textAligmentType, fontSize, fontStyleType, paddignLeftInTwips, paddingRightInTwips, paddingBottomInTwips, paddingTopInTwips);
      }

      public string[] CellTags
      {
        get
        {
          // The insert marker is stripped here so it never appears in the written RTF.
          return new[] { CellFormatTag, CellContentFormatTag, CellTextFormatTag, CellTextTag.Replace(TEXT_INSERT_POSITION, ""), CellEndTag };
        }
      }


      /// <summary>
      /// Escapes the text first; use AppendTextRaw only for text that already contains RTF control
      /// words.
      /// </summary>
      public void AppendText(string appendText, TextAligmentType textAligmentType = TextAligmentType.Left, int fontSize = 0, FontStyleType fontStyleType = FontStyleType.Normal)
      {
        this.AppendTextRaw(SimpleRtfFileGenerator.RtfEscape(appendText), textAligmentType, fontSize, fontStyleType);
      }

      /// <summary>
      /// Each call adds its own group in front of the marker, so later appends follow earlier ones
      /// inside the cell. Unlike the constructor, fontSize is used as given in half-points, not
      /// doubled.
      /// </summary>
      public void AppendTextRaw(string appendText, TextAligmentType textAligmentType = TextAligmentType.Left, int fontSize = 0, FontStyleType fontStyleType = FontStyleType.Normal)
      {
        // Null or empty text leaves the cell unchanged.
        if (string.IsNullOrEmpty(appendText))
        {
          return;
        }

        string alignmentTag = @"\ql";
        if (textAligmentType == TextAligmentType.Centered)
        {
          alignmentTag = @"\qc";
        }
        else if (textAligmentType == TextAligmentType.Justified)
        {
          alignmentTag = @"\qj";
        }
        else if (textAligmentType == TextAligmentType.Right)
        {
          alignmentTag = @"\qr";
        }
        else if (textAligmentType == TextAligmentType.Distributed)
        {
          alignmentTag = @"\qd";
        }
        string fontSizeTag = string.Empty;
        if (fontSize > 0)
        {
          fontSizeTag = @"\fs" + fontSize.ToString();
        }
        string fontStyleTag = string.Empty;
        if (fontStyleType == FontStyleType.Bold)
        {
          fontStyleTag = @"\b";
        }
        else if (fontStyleType == FontStyleType.Italic)
        {
          fontStyleTag = @"\i";
        }
        else if (fontStyleType == FontStyleType.Underline)
        {
          fontStyleTag = @"\ul";
        }
        else if (fontStyleType == FontStyleType.BoldItalic)
        {
          fontStyleTag = @"\b\i";
        }
        else if (fontStyleType == FontStyleType.BoldUnderline)
        {
          fontStyleTag = @"\b\ul";
        }
        else if (fontStyleType == FontStyleType.ItalicUnderline)
        {
          fontStyleTag = @"\i\ul";
        }
        else if (fontStyleType == FontStyleType.BoldItalicUnderline)
        {
          fontStyleTag = @"\b\i\ul";
        }

        // The marker is re-appended after the new group so further text can be inserted later.
        CellTextTag = CellTextTag.Replace(TEXT_INSERT_POSITION, alignmentTag + @"{" + fontStyleTag + fontSizeTag + @"\intbl" + appendText + @"}" + TEXT_INSERT_POSITION);
      }


      private void InitSimpleRtfTableCell(int columnRightInTwips, string text, RowSpanType rowSpanType, TextFlowType textFlowType, TextAligmentType textAligmentType, int fontSize, FontStyleType fontStyleType, int paddignLeftInTwips, int paddingRightInTwips, int paddingBottomInTwips, int paddingTopInTwips)
      {
        // The cell right edge is an absolute position from the row start, so it must be positive
        // and each cell's value should exceed the previous cell's.
        if (columnRightInTwips <= 0)
        {
          throw new ArgumentException(@"The value must be positive and greater 0.", nameof(columnRightInTwips));
        }

        string rowSpanTag = string.Empty;
        if (rowSpanType == RowSpanType.Start)
        {
          rowSpanTag = @"\clvmgf";
        }
        else if (rowSpanType == RowSpanType.Continue)
        {
          rowSpanTag = @"\clvmrg";
        }
        string textFlowTag = string.Empty;
        if (textFlowType == TextFlowType.BottomToTop)
        {
          textFlowTag = @"\cltxbtlr";
        }
        else if (textFlowType == TextFlowType.TopToBottom)
        {
          textFlowTag = @"\cltxtbrl";
        }

        string alignmentTag = @"\ql";
        if (textAligmentType == TextAligmentType.Centered)
        {
          alignmentTag = @"\qc";
        }
        else if (textAligmentType == TextAligmentType.Justified)
        {
          alignmentTag = @"\qj";
        }
        else if (textAligmentType == TextAligmentType.Right)
        {
          alignmentTag = @"\qr";
        }
        else if (textAligmentType == TextAligmentType.Distributed)
        {
          alignmentTag = @"\qd";
        }

        string fontSizeTag = string.Empty;
        if (fontSize > 0)
        {
          // Example: fontSize 11 writes \fs22.
          fontSizeTag = @"\fs" + (fontSize * 2).ToString(); // twice is correct, because for \fs font-size is in half-points
        }

        string fontStyleTag = string.Empty;
        if (fontStyleType == FontStyleType.Bold)
        {
          fontStyleTag = @"\b";
        }
        else if (fontStyleType == FontStyleType.Italic)
        {
          fontStyleTag = @"\i";
        }
        else if (fontStyleType == FontStyleType.Underline)
        {
          fontStyleTag = @"\ul";
        }
        else if (fontStyleType == FontStyleType.BoldItalic)
        {
          fontStyleTag = @"\b\i";
        }
        else if (fontStyleType == FontStyleType.BoldUnderline)
        {
          fontStyleTag = @"\b\ul";
        }
        else if (fontStyleType == FontStyleType.ItalicUnderline)
        {
          fontStyleTag = @"\i\ul";
        }
        else if (fontStyleType == FontStyleType.BoldItalicUnderline)
        {
          fontStyleTag = @"\b\i\ul";
        }

        // Padding is written only for positive values; the fl3 flag marks each padding as twips.
        string paddingTags = string.Empty;
        if (paddignLeftInTwips > 0)
        {
          paddingTags += @"\clpadl" + paddignLeftInTwips.ToString() + @"\clpadfl3";
        }
        if (paddingRightInTwips > 0)
        {
          paddingTags += @"\clpadr" + paddingRightInTwips.ToString() + @"\clpadfr3";
        }
        if (paddingBottomInTwips > 0)
        {
          paddingTags += @"\clpadb" + paddingBottomInTwips.ToString() + @"\clpadfb3";
        }
        if (paddingTopInTwips > 0)
        {
          paddingTags += @"\clpadt" + paddingTopInTwips.ToString() + @"\clpadft3";
        }

        CellContentFormatTag = rowSpanTag + textFlowTag + paddingTags + @"\cellx" + columnRightInTwips.ToString(); //\clvmgf\cltxbtlr\clcbpat7\cltxlrtb\clpadt72\clpadfb3\cellx750\ql{\b Text |µ|\intbl}\cell
        CellTextFormatTag = alignmentTag + @"{" + fontStyleTag + fontSizeTag + @"\intbl";
        // Cell text ends with the insert marker and then the closing brace of the group opened in
        // CellTextFormatTag.
        CellTextTag = SimpleRtfFileGenerator.RtfEscape(text) + TEXT_INSERT_POSITION + @"}";

      }


      /// <summary>
      /// Placeholder inside CellTextTag where appended text is inserted; input text containing this
      /// sequence would also be treated as the marker.
      /// </summary>
      private static string TEXT_INSERT_POSITION = "|µ|";

    }

    public class SimpleRtfTableRow
    {
      readonly List<SimpleRtfTableCell> _cells = new List<SimpleRtfTableCell>();
      public string IsHeaderRowTag = string.Empty;
      public string MinRowHeightTag = string.Empty;
      public string TableRowGapHorz = @"\trgaph70";
      public string TableRowLeft = @"\trleft-70";

      /// <summary>
      /// Defaults are 70 twips of horizontal cell gap and a -70 twip left edge; a minimum height is
      /// set only when positive.
      /// </summary>
      public SimpleRtfTableRow(int minRowHeightInTwips = 0, bool isHeaderRow = false, int tableRowGapHorzInTwips = 70, int tableRowLeftInTwips = -70)
      {
        if (minRowHeightInTwips > 0)
        {
          MinRowHeightTag = @"\trrh" + minRowHeightInTwips.ToString();
        }
        if (isHeaderRow)
        {
          IsHeaderRowTag = @"\trhdr";
        }

        TableRowGapHorz = @"\trgaph" + tableRowGapHorzInTwips.ToString();
        TableRowLeft = @"\trleft" + tableRowLeftInTwips.ToString();
      }

      public List<SimpleRtfTableCell> Cells => _cells;

      public string[] RowDeclarationTags
      {
        get
        {
          // \trhdr -- table header repetition control word
          return new[] { @"\trowd \ltrrow\ts11" + TableRowGapHorz + TableRowLeft + MinRowHeightTag + IsHeaderRowTag, @"\row" };
        }
      }
    }
    public enum FontStyleType
    {
      Normal,
      Bold,
      Italic,
      Underline,
      BoldItalic,
      BoldUnderline,
      ItalicUnderline,
      BoldItalicUnderline,
    }
    public enum RowSpanType
    {
      None,
      // Start of spanning several rows
      Start,
      // Continue spanning several rows from top
      Continue,
    }
    public enum TextAligmentType
    {
      Left,
      Centered,
      Justified,
      Right,
      // Text is distributed over the whole width of the table cell.
      Distributed,
    }
    public enum TextFlowType
    {
      LeftToRight,
      BottomToTop,
      TopToBottom,
    }
    #region Private Methods

    /// <summary>
    ///   Escape .rtf formatting characters by replacing with allowed code strings and tokens.
    /// </summary>
    /// <param name="s">String to escape rtf characters</param>
    /// <returns>Returns a rtf string with escaped tab, unicode, rtf paragraphs</returns>
    private static string RtfEscape(string s)
    {
      if (string.IsNullOrEmpty(s))
      {
        return string.Empty;
      }
      // Replace escaped tabs with tab characters
      s = s.Replace(@"\t", "\t");

      // Common used formatting tags
      StringBuilder sb = new StringBuilder();
      foreach (char c in s)
      {
        // replace backslashes with two backslashes to allow placement of backslashes
        if (c == '\\')
        {
          sb.Append(@"\\");
        }

        // Place braces correctly
        else if (c == '{')
        {
          sb.Append(@"\{");
        }
        else if (c == '}')
        {
          sb.Append(@"\}");
        }

        // Replace tabs with code strings
        else if (c == '\t')
        {
          sb.Append(@"\tab ");
        }

        // Replaces characters for unicode chars with unicode
        else if (c > 255)
        {
          sb.Append(@"{\uc1 \u" + Convert.ToUInt16(c) + @"\'20}");
        }

        // Replace chars > 127 with code strings
        else if (c > 127)
        {
          // Characters 128 to 255 are written as two-digit hex escapes in the ANSI code page
          // declared in the header. Example: 'ä' (228) becomes \'E4.
          sb.Append(@"\'" + string.Format(@"{0:X2}", Convert.ToUInt16(c)));
        }
        else
        {
          sb.Append(c);
        }
      }

      // Replace closing \r\n with rtf paragraphs.
      // Must stay at end to avoid removal of slashes, added with slash replacement above.
      return sb.ToString().Replace("\r\n", RTFPARAGRAPH).Replace("\r", RTFPARAGRAPH).Replace("\n", RTFPARAGRAPH);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Closes open groups, converts if needed and writes the file; the document is only saved by
    /// calling Dispose, and a second call does nothing.
    /// </summary>
    public void Dispose()
    {
      if (_isDisposed)
      {
        return;
      }

      _isDisposed = true;

      // Must close every open group before flushing, otherwise the RTF is unterminated.
      for (int i = _openBraces; i > 0; i--)
      {
        this._writer.Write(@"}");
      }
      _writer.Flush();

      // Rewinds the buffer so conversion or copying reads from the document start.
      _rtfStream.Seek(0, SeekOrigin.Begin);
      string rtfExtension = _targetExtension;
      // Create word application
      WdApplication wordApplication = WdApplication.CreateWdApplication();

      using (MemoryStream msTarget = new MemoryStream())
      {
        // The extension comparison ignores case, so ".RTF" skips conversion.
        if (!rtfExtension.Equals(".rtf", StringComparison.OrdinalIgnoreCase))
        {
          try
          {
            wordApplication.ConvertFormat(_rtfStream, msTarget, ".rtf", rtfExtension, true);
          }
          catch (Exception e)
          {
            // The conversion of the rtf document to the target format may fail.
            LoggingUtility.LogException(e);

            // In this case we copy the rtf-stream to memory stream and set target extension to rft.
            _rtfStream.Seek(0, SeekOrigin.Begin);
            // On conversion failure the raw RTF is saved instead and the file name gets the .rtf
            // extension rather than the requested one.
            _rtfStream.CopyTo(msTarget);
            rtfExtension = ".rtf";
          }
        }
        else
        {
          _rtfStream.CopyTo(msTarget);
        }
        // Create file on disk
        if (System.IO.Directory.Exists(_folderPath))
        {
          using (FileStream fileStream = File.Create(Path.Combine(_folderPath, _fileName + rtfExtension)))
          {
            msTarget.Seek(0, SeekOrigin.Begin);
            msTarget.CopyTo(fileStream);
            fileStream.Flush();
          }
        }
        else
        {
          ServiceLocator.Current.GetService<IContextService>().Current.Behaviours.FileSystemBehaviour.AddFileToFolder(_folderPath, Evvitor.Base.Framework.Utilities.StreamUtility.ToByteArray(msTarget), _fileName + rtfExtension);
        }
      }

      // The writer is disposed before the stream it wraps.
      _writer.Dispose();
      _rtfStream.Dispose();
    }

    /// <summary>
    ///   Writes formatted .rtf bullet point
    /// </summary>
    /// <param name="text">Text of bullet point</param>
    /// <param name="indent">Indent of bullet point</param>
    /// <param name="indentOffset">Indent of bullet items</param>
    /// <param name="fontSize">Font size in half-points</param>
    public void WriteBulletPoint(string text, int indent = 720, int indentOffset = -360, int fontSize = 20)
    {
      if (_isDisposed)
      {
        return;
      }

      // Formatting of bullet point and reformat not allowed strings
      _writer.WriteLine(BULLETPOINTFORMAT, RtfEscape(text), indent, indentOffset, fontSize);
    }

    /// <summary>
    /// Write header text.
    /// </summary>
    /// <param name="text">Complete text of the header</param>
    /// <param name="fontSize">Font size in half-points</param>
    public void WriteHeader(string text, int fontSize = 28)
    {
      if (_isDisposed)
      {
        return;
      }

      _writer.WriteLine(HEADERFORMAT, RtfEscape(text), fontSize);
    }

    /// <summary>
    /// Write every entry of string collection in separate line.
    /// </summary>
    /// <param name="lines">Collection of single string.</param>
    /// <param name="fontSize">Font size in half-points</param>
    public void WriteLines(IEnumerable<string> lines, int fontSize = 20)
    {
      if (_isDisposed)
      {
        return;
      }

      // Each entry becomes its own paragraph; entries are joined with the writer's newline.
      _writer.WriteLine(NORMALFORMAT, string.Join(_writer.NewLine, lines.Select(x => string.Format(LINEFORMAT, RtfEscape(x)))), fontSize);
    }

    /// <summary>
    /// Write normal text
    /// </summary>
    /// <param name="text">Complete text for string</param>
    /// <param name="newLine">
    ///   Set if the text must get a paragraph delimiter after the text
    ///  </param>
    /// <param name="fontSize">Font size in half-points</param>
    public void WriteStandard(string text, bool newLine = true, int fontSize = 20)
    {
      if (_isDisposed)
      {
        return;
      }

      if (newLine)
      {
        // Only this variant ends the paragraph; without newLine, following output continues the
        // same paragraph.
        _writer.WriteLine(NORMALNEWLINEFORMAT, RtfEscape(text), fontSize);
      }
      else
      {
        _writer.WriteLine(NORMALFORMAT, RtfEscape(text), fontSize);
      }
    }

    /// <summary>
    /// Write simple rtf table row.
    /// </summary>
    /// <param name="row">Simple rtf table with attributes and its column cells</param>
    /// <param name="resetFormat">
    /// Set to true to reset .rtf formatting tags after this row. Useful for complex documents.
    /// </param>
    /// <param name="fontSize">Font size in half-points</param>
    public void WriteTableRow(SimpleRtfTableRow row, bool resetFormat = false, int fontSize = 20)
    {

      // RTF formatting#
      //                  _row1_start_tags_
      //                    |         |
      // In sequence for every cell:
      //      first cell block                                                          |  second cell block                                               |...
      // [content format tag][text formatting tag][text][text format end tag][cell end]|[content format tag][text formatting tag][text][text format end tag][cell end]|...

      string[] rowTags = row.RowDeclarationTags;

      StringBuilder contents = new StringBuilder();
      StringBuilder formats = new StringBuilder();

      foreach (SimpleRtfTableCell cell in row.Cells)
      {
        string[] cellStrings = cell.CellTags;
        // [content format tag][text formatting tag]
        contents.Append("\n" + cellStrings[0]);
        contents.Append("\n" + cellStrings[1]);

        // [text][text format end tag][cell end]
        for (int i = 2; i < cellStrings.Length; i++)
        {
          formats.Append("\n" + cellStrings[i]);
        }
      }

      // The tags above are built even when disposed; only the write is skipped.
      if (_isDisposed)
      {
        return;
      }

      // Header rows are detected by the \trhdr control word in the row declaration.
      if (!rowTags[0].Contains(@"\trhdr"))
      {
        _writer.WriteLine(NORMALFORMAT, "\n" + rowTags[0] + contents.ToString() + formats.ToString() + "\n" + rowTags[1] + (resetFormat ? @"\pard" : ""), fontSize);
      }
      else
      {
        // Rows with header-repetition control words repeat the row declaration after the cell contents.
        _writer.WriteLine(NORMALFORMAT, "\n" + rowTags[0] + contents.ToString() + formats.ToString() + "\n" + rowTags[0] + contents.ToString() + "\n" + rowTags[1] + (resetFormat ? @"\pard" : ""), fontSize);
      }

    }

    /// <summary>
    /// Write title text.
    /// </summary>
    /// <param name="text">Complete text of the title</param>
    /// <param name="fontSize">Font size in half-points</param>
    public void WriteTitle(string text, int fontSize = 32)
    {
      if (_isDisposed)
      {
        return;
      }

      _writer.WriteLine(TITLEFORMAT, RtfEscape(text), fontSize);
    }
    #endregion
  }
}
