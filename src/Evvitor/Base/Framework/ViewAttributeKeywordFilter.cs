using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using HtmlUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.HtmlUtility;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Represents a filter by attributes and keywords.
    /// </summary>
    /// <seealso cref="ViewFilter" />
    public class ViewAttributeKeywordFilter : ViewFilter
    {
        /// <summary>
        /// The special characters.
        /// </summary>
        private static readonly char[] SPECIAL_CHARACTERS = "=<>|/_-,.;:+*#'´`?\\][}{!\"§$% &()\u00A0".ToArray();

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewAttributeKeywordFilter"/> class.
        /// </summary>
        /// <param name="words">The words.</param>
        private ViewAttributeKeywordFilter(StopwordSet stopwords, IEnumerable<string> keys, IEnumerable<string> words)
        {
            Keys = keys;

            // Each word is split on the special characters and spaces; "foo-bar" gives "foo" and
            // "bar". Duplicates are removed before stopwords.
            words = words.SelectMany(x => ReplaceSpecialCharacters(x).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).Distinct();
            Words = stopwords?.ExcludeStopwords(words) ?? words;
        }

        /// <summary>
        /// Gets all keys of this filter.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public override IEnumerable<string> AllKeys => SaveKeys;
        /// <summary>
        /// Gets the keys.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public IEnumerable<string> Keys { get; }

        /// <summary>
        /// Gets the save key.
        /// </summary>
        /// <value>
        /// The save key.
        /// </value>
        public IEnumerable<string> SaveKeys => Keys.Select(k => "[" + k?.Replace("[", string.Empty).Replace("]", string.Empty) + "]");

        /// <summary>
        /// Gets the words.
        /// </summary>
        /// <value>
        /// The words.
        /// </value>
        public IEnumerable<string> Words { get; }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="keys">The keys.</param>
        /// <param name="words">The words.</param>
        /// <returns></returns>
        public static ViewAttributeKeywordFilter Create(StopwordSet stopwords, IEnumerable<string> keys, IEnumerable<string> words)
        {
            var filter = new ViewAttributeKeywordFilter(stopwords, keys, words);

            // Returns null instead of a filter that can never narrow anything, which happens when
            // no words are left after splitting and stopword removal, or when no keys are given.
            return filter.Words.IsEmpty() ? null : filter.Keys.IsEmpty() ? null : filter;
        }

        /// <summary>
        /// Checks an entity with the filter.
        /// </summary>
        /// <param name="entity">The entity.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>
        /// True if the entity matches.
        /// </returns>
        public override bool IsMatch(IEntity entity, CultureInfo culture)
        {
            if (entity == null)
            {
                return false;
            }
            if (culture == null)
            {
                culture = CultureInfo.InvariantCulture;
            }

            // Every word must be found in at least one key; across keys this acts as AND over
            // words and OR over attributes.
            return Words.All(w => Keys.Any(a =>
            {
                // Attribute text is normalised the same way as the search words: markup removed,
                // special characters turned into single spaces.
                var s = $"{entity.GetAttributeValue(a, culture) ?? entity.GetAttributeValue(a, CultureInfo.InvariantCulture)}";
                s = HtmlUtility.HtmlToPlainText(s);
                s = ReplaceSpecialCharacters(s);

                // A word matches only at the start of a token, so "bar" matches "foo bar" and
                // "barn" but not "foobar".
                return s.StartsWith(w, StringComparison.OrdinalIgnoreCase) || s.Contains(" " + w, StringComparison.OrdinalIgnoreCase);
            }));
        }

        /// <summary>
        /// Resolves the system values.
        /// </summary>
        /// <param name="contextToken">The context token.</param>
        internal override void ResolveSystemValues(IContextToken contextToken)
        {
        }

        /// <summary>
        /// Replaces the special characters.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        internal static string ReplaceSpecialCharacters(string value) => string.Join(" ", value.Split(SPECIAL_CHARACTERS, StringSplitOptions.RemoveEmptyEntries));
    }
}
