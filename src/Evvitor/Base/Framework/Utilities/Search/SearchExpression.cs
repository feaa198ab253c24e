/*
 * Turns a free-text search string into a list of search tokens (term, AND, OR, keyword), then into
 * SQL text, display text or a ViewFilter tree. Compile and CompileByUsingKeywords both protect
 * quoted text with control-character markers, split the text into terms, and build a list that
 * alternates term and operator tokens. CompileByUsingKeywords falls back to Compile when it cannot
 * use the keyword form. The two CompileViewFilter methods feed that list to Split with
 * SearchOrToken, AND-combine each resulting group and OR-combine the groups. TryFindAttributeType
 * resolves each term's prefix to an attribute type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.Utilities.Search
{
    public class SearchExpression
    {
        /// <summary>
        /// Token list built by the factories; both of them produce a sequence that starts with a
        /// term token and alternates term and operator tokens, or an empty list when no terms
        /// remain.
        /// </summary>
        private readonly List<SearchTokenBase> _result;

        private SearchExpression(List<SearchTokenBase> result)
        {
            this._result = result;
        }

        public static SearchExpression Compile(string searchExpression, bool prependWildcard = false)
        {
            ReplaceTextUnderDoubleQuotesRegex replaceTextUnderDoubleQuotesRegex = new ReplaceTextUnderDoubleQuotesRegex();
            ReplaceSpaceExpressionRegex regexSpace = new ReplaceSpaceExpressionRegex();
            ReplaceQuoteExpressionRegex regexQuote = new ReplaceQuoteExpressionRegex();
            ReplaceDoubleQuotesExpressionRegex regexDoubleQuotes = new ReplaceDoubleQuotesExpressionRegex();

            // Inside each match of the quoted-text regex, regexSpace matches become "\0" and the
            // two quote regexes' matches become "\x01". The tokenizer later turns "\0" back into a
            // space and strips "\x01", and a term containing "\x01" gets no added wildcards.
            string modified = replaceTextUnderDoubleQuotesRegex.Replace(
                searchExpression,
                m => regexDoubleQuotes.Replace(
                    regexQuote.Replace(
                        regexSpace.Replace(m.Value, "\0"),
                        "\x01"),
                    "\x01"));

            SplitCompileRegex splitCompileRegex = new SplitCompileRegex();
            // Empty pieces from the split are dropped, so empty or all-separator input yields no
            // terms and an empty SearchExpression.
            var searchTerms = splitCompileRegex.Split(modified).Where(t => t.Length > 0).ToArray();

            var result = new List<SearchTokenBase>();
            SearchTokenBase previousToken = null;

            // Same logic as Tokenize, with prependWildcard captured. For example, "name:foo" gives
            // ("name", "\"foo*\"") when prependWildcard is false and ("name", "\"*foo*\"") when
            // true. "a:b:c" gives prefix "a" and value "b:c", while ":x" is not split because the
            // colon is at index 0.
            var tokenizer = new Func<string, (string, string)>(token =>
            {
                string attributeType = null;
                if (!token.StartsWith("\x01") && token.IndexOf(':') > 0)
                {
                    var colon = token.Split(':');
                    attributeType = colon[0];
                    token = string.Join(":", colon.Skip(1));
                }

                // Embedded double quotes are doubled, so ab"c becomes "ab""c*". The trailing
                // wildcard is skipped when the term already ends with "*".
                return (attributeType, "\"" + (token.StartsWith("*") || token.Contains("\x01") || !prependWildcard ? "" : "*")
                                             + token.Replace("\"", "\"\"").Replace("\0", " ").Replace("\x01", "")
                                             + (token.EndsWith("*") || token.Contains("\x01") ? "" : "*") + "\"");
            });

            // Stays true unless an explicit AND or OR token was added. Together with the counter,
            // it decides whether the whole input is re-compiled as a single phrase.
            var isEmpty = true;
            // Counts only terms joined by an implicit AND, so the first term is not counted. "a b
            // c" counts 2, and "a b c d" counts 3.
            var numberOfExpressionToken = 0;

            for (var index = 0; index < searchTerms.Length; index++)
            {
                var searchTerm = searchTerms[index];
                // Leading wildcards are removed so a term never starts with "*". For example,
                // "**foo" becomes "foo" and "\"*foo" becomes "\"foo". Any prepended wildcard is
                // added back only by the tokenizer.
                while (searchTerm.StartsWith("\"*", StringComparison.Ordinal))
                    searchTerm = "\"" + searchTerm.Substring(2);
                while (searchTerm.StartsWith("*", StringComparison.Ordinal))
                    searchTerm = searchTerm.Substring(1);

                // The first term, and any term right after an operator, is always read as a term,
                // even if it is spelled AND or OR. This keeps the list alternating: "AND b" yields
                // the term "AND", an implicit AND and "b".
                if (previousToken == null || previousToken is SearchOrToken || previousToken is SearchAndToken)
                {
                    previousToken = Add(result, new SearchExpressionToken(tokenizer(searchTerm)));
                }
                else if (IsToken(searchTerm, "AND", Resources.AND, "+"))
                {
                    // An operator in last position is dropped, so "a OR" compiles like "a".
                    if (index < searchTerms.Length - 1)
                    {
                        previousToken = Add(result, new SearchAndToken());

                        isEmpty = false;
                    }

                    continue;
                }
                else if (IsToken(searchTerm, "OR", Resources.OR, "|"))
                {
                    if (index < searchTerms.Length - 1)
                    {
                        previousToken = Add(result, new SearchOrToken());

                        isEmpty = false;
                    }

                    continue;
                }
                else
                {
                    // Two terms with no operator between them are joined by an implicit AND.
                    Add(result, new SearchAndToken());

                    numberOfExpressionToken++;
                    previousToken = Add(result, new SearchExpressionToken(tokenizer(searchTerm)));
                }
            }

            // Three or more implicitly joined terms with no explicit operator make the whole input
            // one wrapped phrase. For example, "a b c d" is compiled again as "\"*a b c d*\"".
            if (isEmpty && numberOfExpressionToken > 2)
            {
                return Compile("\"*" + searchExpression + "*\"", prependWildcard);
            }

            return new SearchExpression(result);
        }

        public static SearchExpression CompileByUsingKeywords(IContext context, string searchExpression)
        {
            // Once set, this makes the method return Compile(searchExpression, false) instead of
            // the keyword form.
            bool fallbackRequired = false;

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            searchExpression = searchExpression.Trim();

            if (!fallbackRequired)
            {
                // When the whole input is exactly one quoted phrase, meaning two quote characters
                // with one at each end, it always takes the Compile path, with leading "\"*" runs
                // reduced to "\"".
                if (searchExpression.Count(x => x == '"') == 2 && searchExpression.StartsWith("\"") && searchExpression.EndsWith("\""))
                {
                    while (searchExpression.StartsWith("\"*", StringComparison.Ordinal))
                        searchExpression = "\"" + searchExpression.Substring(2);
                    fallbackRequired = true;
                }
            }

            ReplaceTextUnderDoubleQuotesRegex replaceTextUnderDoubleQuotesRegex = new ReplaceTextUnderDoubleQuotesRegex();
            ReplaceSpaceExpressionRegex regexSpace = new ReplaceSpaceExpressionRegex();
            ReplaceQuoteExpressionRegex regexQuote = new ReplaceQuoteExpressionRegex();
            ReplaceDoubleQuotesExpressionRegex regexDoubleQuotes = new ReplaceDoubleQuotesExpressionRegex();

            string modified = replaceTextUnderDoubleQuotesRegex.Replace(
                searchExpression,
                m => regexDoubleQuotes.Replace(
                    regexQuote.Replace(
                        regexSpace.Replace(m.Value, "\0"),
                        "\x01"),
                    "\x01"));

            SplitCompileRegex splitCompileRegex = new SplitCompileRegex();
            var searchTerms = splitCompileRegex.Split(modified).Where(t => t.Length > 0).ToArray();

            var result = new List<SearchTokenBase>();
            SearchTokenBase previousToken = null;
            // Unlike the flag in Compile, this is set to true by any explicit OR that is not in
            // last position, and that forces the fallback.
            var isEmpty = false;

            // One Tokenize result per term, in input order. A non-null Item1 means the term had an
            // attribute prefix.
            var attributes = new List<(string, string)>();
            for (var index = 0; index < searchTerms.Length; index++)
            {
                var searchTerm = searchTerms[index];
                while (searchTerm.StartsWith("\"*", StringComparison.Ordinal))
                    searchTerm = "\"" + searchTerm.Substring(2);
                while (searchTerm.StartsWith("*", StringComparison.Ordinal))
                    searchTerm = searchTerm.Substring(1);

                if (previousToken == null || previousToken is SearchOrToken || previousToken is SearchAndToken)
                {
                    // Tokenize is called with false, so terms get no leading wildcard here.
                    previousToken = Add(result, new SearchExpressionToken(Tokenize(searchTerm, false)));
                    attributes.Add(Tokenize(searchTerm, false));
                }
                else if (IsToken(searchTerm, "AND", Resources.AND, "+"))
                {
                    if (index < searchTerms.Length - 1)
                    {
                        previousToken = Add(result, new SearchAndToken());
                    }

                    continue;
                }
                else if (IsToken(searchTerm, "OR", Resources.OR, "|"))
                {
                    if (index < searchTerms.Length - 1)
                    {
                        previousToken = Add(result, new SearchOrToken());

                        isEmpty = true;
                    }

                    continue;
                }
                else
                {
                    Add(result, new SearchAndToken());
                    previousToken = Add(result, new SearchExpressionToken(Tokenize(searchTerm, false)));
                    attributes.Add(Tokenize(searchTerm, false));
                }
            }

            if (!fallbackRequired && isEmpty) 
                fallbackRequired = true;
            if (!fallbackRequired)
            {
                // The keyword form needs at least one term without a prefix. With no terms at all,
                // or only prefixed terms, the method falls back.
                if (attributes.IsEmpty() || attributes.All(x => x.Item1 != null)) 
                    fallbackRequired = true;
            }

            // The fallback uses the trimmed, possibly quote-stripped expression and never prepends
            // wildcards.
            if (fallbackRequired)
                return Compile(searchExpression, false);

            if (!fallbackRequired)
            {
                // The operator list built by the loop is discarded. In this branch the only
                // operators left are the explicit and implicit ANDs, so the rebuilt list loses
                // nothing.
                result.Clear();
                // Prefixed terms become term tokens joined by AND, followed by one AND and one
                // keyword token for all unprefixed terms. For example, "name:foo bar baz" gives
                // name "foo*" AND keyword [bar, baz].
                var typedTokens = attributes.Where(x => x.Item1 != null).ToArray();
                for (var index = 0; index < typedTokens.Length; index++)
                {
                    if (index > 0)
                        Add(result, new SearchAndToken());

                    Add(result, new SearchExpressionToken(typedTokens[index]));
                }

                // A keyword token with no typed terms before it gets no leading AND.
                if (result.IsNotEmpty())
                    Add(result, new SearchAndToken());
                // Keywords lose the quote and wildcard decoration added by Tokenize, since the keyword
                // filter takes bare words.
                Add(result, new SearchKeywordToken(context, attributes.Except(typedTokens).Select(x => x.Item2.Trim('"', '*')).ToArray()));
            }

            return new SearchExpression(result);
        }

        public static ViewFilter CompileViewFilter(ContextToken contextToken, string searchExpression, IEnumerable<IndexAttribute> attributeTypes,
            bool prependWildcard = false)
        {
            if (string.IsNullOrWhiteSpace(searchExpression))
                return null;

            // ToDictionary throws if attributeTypes repeats a key, or if it repeats a non-blank
            // short key in the next statement. These lookups are exact dictionary lookups, so they
            // are case-sensitive.
            var allowedAttributeTypes = attributeTypes.ToDictionary(a => a.Key, a => contextToken.Context.Method.AttributeTypes[a.Key]);

            var allowedAttributeTypesByShortKey = attributeTypes
                .Where(a => !string.IsNullOrWhiteSpace(a.ShortKey))
                .ToDictionary(a => a.ShortKey, a => allowedAttributeTypes[a.Key]);

            SearchExpression searchExpressionCompiled = Compile(searchExpression, prependWildcard);

            // Each group returned by Split is AND-combined into one filter, and the groups are
            // OR-combined.
            IEnumerable<IEnumerable<SearchTokenBase>> splittedSearchTokens = searchExpressionCompiled._result.Split<SearchTokenBase, SearchOrToken>();

            // The lambda's parameter type selects the SearchExpressionToken overload of
            // CombineSearchTokensToViewFilter.
            return Or.Combine(splittedSearchTokens.Select(x => CombineSearchTokensToViewFilter(x, (SearchExpressionToken token) =>
            {
                var value = token.Expression.Item2.Trim('"', '*');
                // A "t" prefix, in any case, names an element type. If no element type matches the
                // value, the term falls through and "t" is tried as an attribute type.
                if (StringComparer.InvariantCultureIgnoreCase.Equals("t", token.Expression.Item1) &&
                    contextToken.Context.Rules.TryFindElementType(value, out ElementType elementType))
                {
                    return new ViewTypeFilter(new[] { elementType.PrimaryMapping.EntityTypeString });
                }

                if (TryFindAttributeType(contextToken, allowedAttributeTypes, allowedAttributeTypesByShortKey, token.Expression.Item1,
                    out IAttributeType attributeType))
                {
                    return new ViewAttributeFilter(attributeType.Name, value, token.ViewAttributeFilterOperator);
                 }

                // A term with no prefix, or with a prefix that matches no allowed attribute, is
                // searched in every allowed attribute. For example, "zz:bar" ORs a "bar" filter
                // over all attributeTypes.
                return Or.Combine(attributeTypes.Select(a =>
                    new ViewAttributeFilter(a.Key, value, token.ViewAttributeFilterOperator)));
            })));
        }

        public static ViewFilter CompileViewFilterByUsingKeywords(ContextToken contextToken, string searchExpression,
            IEnumerable<IndexAttribute> attributeTypes)
        {
            if (string.IsNullOrWhiteSpace(searchExpression))
                return null;

            var allowedAttributeTypes = attributeTypes.ToDictionary(a => a.Key, a => contextToken.Context.Method.AttributeTypes[a.Key]);

            var allowedAttributeTypesByShortKey = attributeTypes
                .Where(a => !string.IsNullOrWhiteSpace(a.ShortKey))
                .ToDictionary(a => a.ShortKey, a => allowedAttributeTypes[a.Key]);

            SearchExpression searchExpressionCompiled = CompileByUsingKeywords(contextToken.Context, searchExpression);

            IEnumerable<IEnumerable<SearchTokenBase>> splittedSearchTokens = searchExpressionCompiled._result.Split<SearchTokenBase, SearchOrToken>();

            // The lambda's parameter type selects the SearchExpressionTokenBase overload, so
            // keyword tokens reach the factory.
            return Or.Combine(splittedSearchTokens.Select(x => CombineSearchTokensToViewFilter(x, (SearchExpressionTokenBase searchExpressionToken) =>
            {
                var k = searchExpressionToken as SearchKeywordToken;
                if (k != null)
                {
                    return GetViewAttributeKeywordFilter(contextToken, allowedAttributeTypes, k);
                }

                var token = searchExpressionToken as SearchExpressionToken;
                if (token == null)
                {
                    throw new NotSupportedException("Other types of SearchExpressionTokenBase are currently not supported.");
                }

                var value = token.Expression.Item2.Trim('"', '*');
                if (StringComparer.InvariantCultureIgnoreCase.Equals("t", token.Expression.Item1) &&
                    contextToken.Context.Rules.TryFindElementType(value, out ElementType elementType))
                {
                    return new ViewTypeFilter(new[] { elementType.PrimaryMapping.EntityTypeString });
                }

                if (TryFindAttributeType(contextToken, allowedAttributeTypes, allowedAttributeTypesByShortKey, token.Expression.Item1,
                    out IAttributeType attributeType))
                {
                    return new ViewAttributeFilter(attributeType.Name, value, token.ViewAttributeFilterOperator);
                }

                return Or.Combine(attributeTypes.Select(a =>
                    new ViewAttributeFilter(a.Key, value, token.ViewAttributeFilterOperator)));
            })));
        }

        private static ViewFilter CombineSearchTokensToViewFilter(IEnumerable<SearchTokenBase> searchTokens, Func<SearchExpressionToken, ViewFilter> viewAttributeFilterFactory)
        {
            // Only term tokens are passed to the factory, and operator tokens in the group are
            // ignored. A group with no term token throws.
            var searchExpressionTokens = searchTokens.OfType<SearchExpressionToken>();
            if (searchExpressionTokens.IsEmpty())
            {
                throw new InvalidOperationException("Empty token not supported");
            }

            return And.Combine(searchExpressionTokens.Select(x => viewAttributeFilterFactory(x)));
        }

        private static ViewFilter CombineSearchTokensToViewFilter(IEnumerable<SearchTokenBase> searchTokens, Func<SearchExpressionTokenBase, ViewFilter> viewAttributeFilterFactoryByToken)
        {
            // Unlike the overload above, this one also passes keyword tokens through.
            var searchExpressionTokens = searchTokens.OfType<SearchExpressionTokenBase>();
            if (searchExpressionTokens.IsEmpty())
            {
                throw new InvalidOperationException("Empty token not supported");
            }

            return And.Combine(searchExpressionTokens.Select(x => viewAttributeFilterFactoryByToken(x)));
        }

        private static ViewFilter GetViewAttributeKeywordFilter(ContextToken contextToken, Dictionary<string, IAttributeType> allowedAttributeTypes, SearchKeywordToken searchKeywordToken)
        {
            // One stopword set per data culture is kept in the context and created on first use.
            // Only single-line text, multi-line text and HTML attributes are searched for the
            // keywords.
            return ViewAttributeKeywordFilter.Create(
                contextToken.Context.Stopwords.GetOrAdd(ExternalServices.GetDataCulture(), c => new StopwordSet(c)),
                allowedAttributeTypes
                    .Values.Where(x => x.DataType.In(AttributeDataType.MultiLineText, AttributeDataType.SingleLineText, AttributeDataType.Html))
                    .Select(x => x.Key),
                searchKeywordToken.Words);
        }

        /// <summary>
        /// Returns the added token so callers can store it as previousToken in the same expression.
        /// </summary>
        private static SearchTokenBase Add(List<SearchTokenBase> result, SearchTokenBase token)
        {
            result.Add(token);

            return token;
        }

        /// <summary>
        /// Compares the term ordinally and ignoring case against each candidate. The callers pass
        /// the English word, the Resources text and a symbol, so "and", "+" and the localized word
        /// all match.
        /// </summary>
        private static bool IsToken(string token, params string[] validTokens)
        {
            foreach (var validToken in validTokens)
            {
                if (token.Equals(validToken, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public string ToSql()
        {
            // Joins each token's SQL with single spaces, in list order.
            return string.Join(" ", _result.Select(e => e.ToSql()));
        }

        public string ToString(IContext context, CultureInfo culture)
        {
            // The culture is compared by reference to CultureInfo.InvariantCulture. Any other
            // instance takes the per-token localized path below.
            if (culture == CultureInfo.InvariantCulture)
            {
                return ToString();
            }

            return string.Join(" ", _result.Select(t => t.ToString(context, culture)));
        }

        public override string ToString()
        {
            return string.Join(" ", _result);
        }

        /// <summary>
        /// The value is always wrapped in double quotes. A leading "*" is added only when
        /// prependWildcardForToken is true and a trailing "*" only when the token doesn't already
        /// end with "*". Neither is added when the token contains "\x01". A token starting with
        /// "\x01" keeps its colons and never gets a prefix.
        /// </summary>
        internal static (string, string) Tokenize(string token, bool prependWildcardForToken)
        {
            string attributeType = null;
            if (!token.StartsWith("\x01") && token.IndexOf(':') > 0)
            {
                var colon = token.Split(':');
                attributeType = colon[0];
                token = String.Join(":", colon.Skip(1));
            }

            return (attributeType, "\"" + (token.StartsWith("*") || token.Contains("\x01") || !prependWildcardForToken ? "" : "*")
                                         + token.Replace("\"", "\"\"").Replace("\0", " ").Replace("\x01", "")
                                         + (token.EndsWith("*") || token.Contains("\x01") ? "" : "*") + "\"");
        }

        private static bool TryFindAttributeType(
            ContextToken contextToken,
            Dictionary<string, IAttributeType> attributeTypes,
            Dictionary<string, IAttributeType> attributeTypesByShortKey,
            string type,
            out IAttributeType attributeType)
        {
            attributeType = null;

            if (string.IsNullOrWhiteSpace(type))
                return false;

            // Tries the exact key first, then the short key. After that it tries a
            // case-insensitive match on the API name or the standard localized display name,
            // returning the first value that matches.
            if (attributeTypes.TryGetValue(type, out attributeType) || attributeTypesByShortKey.TryGetValue(type, out attributeType))
            {
                return true;
            }

            return attributeTypes.Values.TryGetFirst(x =>
                        (x.TryGetApiName(contextToken.Context.Storage, out string apiName) && StringComparer.OrdinalIgnoreCase.Equals(apiName, type)) ||
                        StringComparer.OrdinalIgnoreCase.Equals(x.GetLocalizedDisplayName(contextToken.Context.Storage, null, CultureVariant.Standard, null), type),
                    out attributeType);
        }
    }
}
