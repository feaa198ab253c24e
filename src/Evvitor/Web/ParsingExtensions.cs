/*
 * Extension methods that run text through a chosen IFileParser and join the results line by line.
 * The string, StringBuilder and StringBuilder-sequence overloads all pass through a one-item or
 * converted sequence into the string-sequence overload.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Web.Configuration;
using Evvitor.Web.PluginManagement.Parser;

namespace Evvitor.Web
{
    public static class ParsingExtensions
    {
        public static string ParseAndCombine<TFileParser>(this IEnumerable<string> contents)
            where TFileParser : IFileParser, new()
        {
            var builder = new StringBuilder();
            // One parser instance is created per call and reused for every input.
            var parser = new TFileParser();

            foreach (var toParse in contents)
            {
                // Null, empty or whitespace entries are dropped and add no line to the output.
                if (!string.IsNullOrWhiteSpace(toParse))
                {
                    // The compilation section is read again for each entry. When debug is set
                    // there, the text is appended as is. Otherwise, including when the section is
                    // missing, the parser's output is appended.
                    var section = ConfigurationManager.GetSection("system.web/compilation") as CompilationSection;

                    if (section != null && section.Debug)
                        builder.AppendLine(toParse);
                    else
                        builder.AppendLine(parser.Parse(toParse));
                }
            }
            return builder.ToString();
        }

        public static string ParseAndCombine<TFileParser>(this IEnumerable<StringBuilder> contents)
            where TFileParser : IFileParser, new()
        {
            return contents.Select(s => s.ToString()).ParseAndCombine<TFileParser>();
        }

        public static string ParseAndCombine<TFileParser>(this String content)
            where TFileParser : IFileParser, new()
        {
            return content.ToEnumerable().ParseAndCombine<TFileParser>();
        }

        public static string ParseAndCombine<TFileParser>(this StringBuilder content)
            where TFileParser : IFileParser, new()
        {
            return content.ToEnumerable().ParseAndCombine<TFileParser>();
        }

        /// <summary>
        /// Wraps a single value in a lazily produced one-element sequence.
        /// </summary>
        private static IEnumerable<T> ToEnumerable<T>(this T content)
        {
            yield return content;
        }
    }
}
