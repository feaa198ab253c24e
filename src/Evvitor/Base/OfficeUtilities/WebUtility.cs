using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.RegularExpressions;
using System;
using System.Linq;

namespace Evvitor.Base.OfficeUtilities
{
  /// <summary>
  /// Provides useful extension methods to deals with transformation of html, css and markdown code.
  /// </summary>
  public static class WebUtility
    {
    /// <summary>
    /// Remove html from string.
    /// </summary>
    /// <param name="text">String with unwanted html.</param>
    /// <returns>String without any html.</returns>
    public static string RemoveHtml(string text)
      {
      // Null input yields an empty string rather than an exception.
      if (text == null)
        {
        return string.Empty;
        }

      RemoveHtmlRegex regex = new RemoveHtmlRegex();
      // Entities are decoded after tags are removed, so decoded angle brackets are not stripped
      // again; &amp; is decoded last so "&amp;lt;" gives "&lt;" rather than "<".
      return regex.Replace(text, string.Empty).Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
      }

    /// <summary>
    /// Remove markdown from string.
    /// </summary>
    /// <param name="text">String with unwanted markdown.</param>
    /// <returns>String without any markdown.</returns>
    public static string RemoveMarkdown(string text)
      {
      // Markdown is converted to HTML first and that HTML is then stripped, so the result is plain
      // text.
      text = TransformMarkdown(text);

      return RemoveHtml(text);
      }

    public static string TransformMarkdown(string text)
      {
      return MarkdownUtility.TransformMarkdown(text);
      }

    public static string TransformMarkdown(string text, bool ignoreImages, bool isHtmlMode)
      {
      return MarkdownUtility.TransformMarkdown(text, ignoreImages, isHtmlMode);
      }

    public static string TransformMarkdown(string text, bool ignoreLinks, bool ignoreImages, bool isHtmlMode)
      {
      return MarkdownUtility.TransformMarkdown(text, ignoreLinks, ignoreImages, isHtmlMode);
      }
    }
}
