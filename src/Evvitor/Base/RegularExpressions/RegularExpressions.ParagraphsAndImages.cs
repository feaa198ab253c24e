/*
 * Four regex types each fix one pattern at construction, with a choice between an infinite match
 * timeout and one the caller gives. Two match runs of newline characters at the start or end of
 * the input. One captures the leading spaces and tabs at the input start. The last matches
 * self-closing SVG-style image elements and exposes their position, size and link as named groups.
 */
namespace Evvitor.Base.RegularExpressions
{
    public class ReplaceFormParagraphsRegex1 : global::System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Without Multiline, ^ anchors only at the input start, so only a leading run of "\n"
        /// matches; "\r" is not included.
        /// </summary>
        private const string PatternText = "^\n+";

        public ReplaceFormParagraphsRegex1()
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout)
        {
        }
        public ReplaceFormParagraphsRegex1(global::System.TimeSpan matchTimeout)
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, matchTimeout)
        {
        }
    }
    public class ReplaceFormParagraphsRegex2 : global::System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// \z anchors at the absolute end, unlike $, which could also match before a final newline.
        /// </summary>
        private const string PatternText = "\\n+\\z";

        public ReplaceFormParagraphsRegex2()
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout)
        {
        }
        public ReplaceFormParagraphsRegex2(global::System.TimeSpan matchTimeout)
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, matchTimeout)
        {
        }
    }
    public class ReplaceFormParagraphsRegex3 : global::System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// The group may be empty, so every input matches, with an empty capture when the text
        /// starts with another character.
        /// </summary>
        private const string PatternText = "^([ \t]*)";

        public ReplaceFormParagraphsRegex3()
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout)
        {
        }
        public ReplaceFormParagraphsRegex3(global::System.TimeSpan matchTimeout)
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, matchTimeout)
        {
        }
    }
    public class ReplaceInlineImagesRegex : global::System.Text.RegularExpressions.Regex
    {
        /// <summary>
        /// Attributes must appear in this exact order, spacing and quoting; numeric groups accept
        /// only digits and dots, so "-2" fails, while x="10.5" captures "10.5" as x.
        /// </summary>
        private const string PatternText = "<image x=\"(?<x>[0-9\\.]+)\" y=\"(?<y>[0-9\\.]+)\" width=\"(?<width>[0-9\\.]+)\" h" +
                "eight=\"(?<height>[0-9\\.]+)\" xlink:href=\"(?<imageUrl>[^\"]+)\"/>";

        public ReplaceInlineImagesRegex()
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout)
        {
        }
        public ReplaceInlineImagesRegex(global::System.TimeSpan matchTimeout)
            : base(PatternText, global::System.Text.RegularExpressions.RegexOptions.None, matchTimeout)
        {
        }
    }
}
