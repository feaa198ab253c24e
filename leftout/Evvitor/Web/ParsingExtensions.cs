/*
 * Turns one or many pieces of text into one string, passing each piece through a parser chosen by
 * type argument unless debug compilation is on. Every overload turns its input into a sequence of
 * strings and delegates to the first one. That overload creates one parser instance and appends
 * each result as its own line.
 */
using System.Text;

namespace Evvitor.Web
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using System.Web.Configuration;
    using global::Evvitor.Base.Framework.Utilities;
    using global::Evvitor.Web.Interfaces;
    using global::Evvitor.Web.PluginMangement.Parser;
    using Evvitor.Base.RegularExpressions;

    public static class ParsingExtensions
    {
        public static string ParseAndCombine<TFileParser>(this IEnumerable<string> contents) where TFileParser : IFileParser, new()
        {
            StringBuilder result = new StringBuilder();
            TFileParser parser = new TFileParser();
            foreach (var c in contents)
            {
                // Null, empty or whitespace items are dropped entirely and leave no blank line.
                if (!string.IsNullOrWhiteSpace(c))
                {
                    // The compilation section is read again for each item. With debug set, the
                    // text is kept unparsed, so minification happens only in non-debug
                    // configurations.
                    CompilationSection configuration = ConfigurationManager.GetSection("system.web/compilation") as CompilationSection;
                    if (configuration != null && configuration.Debug)
                    {
                        result.AppendLine(c);
                    }
                    else
                    {
                        result.AppendLine(parser.Parse(c));
                    }
                }
            }

            return result.ToString();
        }

        public static string ParseAndCombine<TFileParser>(this IEnumerable<StringBuilder> contents) where TFileParser : IFileParser, new()
        {
            return ParseAndCombine<TFileParser>(contents.Select(s => s.ToString()));
        }

        public static string ParseAndCombine<TFileParser>(this string content) where TFileParser : IFileParser, new()
        {
            return ParseAndCombine<TFileParser>(content.ToEnumerable());
        }

        public static string ParseAndCombine<TFileParser>(this StringBuilder content) where TFileParser : IFileParser, new()
        {
            return ParseAndCombine<TFileParser>(content.ToEnumerable());
        }

        /// <summary>
        /// Wraps a single value into a one-element sequence for the string and StringBuilder
        /// overloads.
        /// </summary>
        private static IEnumerable<T> ToEnumerable<T>(this T content)
        {
            yield return content;
        }
    }
}
