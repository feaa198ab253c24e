using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  /// <summary>
  ///   Turns the HTML of rich-text attribute values into plain text (for the plain-text value, search and messages).
  /// </summary>
  public static class HtmlUtility
  {
    private static readonly HashSet<string> BlockElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "address", "article", "blockquote", "br", "dd", "div", "dl", "dt", "footer", "h1", "h2", "h3", "h4", "h5", "h6",
      "header", "hr", "li", "ol", "p", "pre", "section", "table", "tr", "ul"
    };

    private static readonly Regex Spaces = new Regex(@"[ \t\u00A0]+", RegexOptions.Compiled);
    private static readonly Regex BlankLines = new Regex(@"\s*\n\s*", RegexOptions.Compiled);

    /// <summary>
    ///   The text of the HTML without markup, scripts and styles; entities are decoded, block elements and line breaks
    ///   start a new line, runs of white space become one space. Null or empty input is returned as it is.
    /// </summary>
    public static string HtmlToPlainText(this string html)
    {
      if (string.IsNullOrEmpty(html)) return html;

      var document = new HtmlDocument();
      document.LoadHtml(html);

      var text = new StringBuilder();
      AppendText(document.DocumentNode, text);

      var lines = BlankLines.Replace(Spaces.Replace(text.ToString(), " "), "\n");
      return lines.Trim();
    }

    private static void AppendText(HtmlNode node, StringBuilder text)
    {
      switch (node.NodeType)
      {
        case HtmlNodeType.Comment:
          return;
        case HtmlNodeType.Text:
          text.Append(WebUtility.HtmlDecode(((HtmlTextNode)node).Text).Replace('\r', ' ').Replace('\n', ' '));
          return;
      }

      if (node.Name.Equals("script", StringComparison.OrdinalIgnoreCase) || node.Name.Equals("style", StringComparison.OrdinalIgnoreCase)) return;

      var isBlock = BlockElements.Contains(node.Name);
      if (isBlock) text.Append('\n');
      foreach (var child in node.ChildNodes.ToList())
      {
        if (child.Name.Equals("td", StringComparison.OrdinalIgnoreCase) || child.Name.Equals("th", StringComparison.OrdinalIgnoreCase)) text.Append(' ');
        AppendText(child, text);
      }
      if (isBlock) text.Append('\n');
    }
  }
}
