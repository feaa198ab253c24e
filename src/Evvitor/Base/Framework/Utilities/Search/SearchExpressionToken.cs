/*
 * Holds one search term, optionally qualified by a key, and turns it into a SQL LIKE condition or
 * into display text. The * and ? wildcards become SQL % and _, and the position of * also decides
 * a filter operator, which is computed once on first use. Only unkeyed terms can become SQL; keyed
 * ones are used only for display, where the key is shown by name or, given a context, by the
 * localized name of the attribute it resolves to.
 */
namespace Evvitor.Base.Framework.Utilities.Search {
    using System;
    using System.Globalization;
    using FrameworkServices.Configuration;
    using FrameworkServices.Configuration.Search;
    using Services.ContextService;

    internal class SearchExpressionToken : SearchExpressionTokenBase {
        #region State
        private readonly Lazy<ViewAttributeFilter.ViewAttributeFilterOperator> _op;
        #endregion
        #region Init

        internal SearchExpressionToken((string Key, string Expression) expression) {
            Expression = expression;
            // Outer double quotes are trimmed before the * positions are checked. Examples: "*ab*"
            // gives Contains, "ab*" gives StartsWith, "*ab" gives EndsWith, and "ab" gives Equals.
            // A lone "*" starts and ends with * and so gives Contains.
            _op = new Lazy<ViewAttributeFilter.ViewAttributeFilterOperator>(() => {
                string expr = Expression.Expression.Trim('"');
                if (expr.StartsWith("*") && expr.EndsWith("*")) {
                    return ViewAttributeFilter.ViewAttributeFilterOperator.Contains;
                }
                if (expr.EndsWith("*")) {
                    return ViewAttributeFilter.ViewAttributeFilterOperator.StartsWith;
                }
                if (expr.StartsWith("*")) {
                    return ViewAttributeFilter.ViewAttributeFilterOperator.EndsWith;
                }
                return ViewAttributeFilter.ViewAttributeFilterOperator.Equals;
            });
        }
        #endregion
        #region Properties
        public (string Key, string Expression) Expression { get; private set; }
        public ViewAttributeFilter.ViewAttributeFilterOperator ViewAttributeFilterOperator => _op.Value;
        #endregion
        #region Private Properties
        /// <summary>
        /// The order of replacements matters. "[" is escaped first so that the brackets added later
        /// are not escaped again. Literal _ and % are escaped before ? and * are turned into _ and
        /// %, so the user's wildcards stay active. Example: "ab_c*" in double quotes becomes
        /// 'ab[_]c%' in single quotes.
        /// </summary>
        private string SqlExpression => Expression.Expression.Replace("[", "[[]").Replace("_", "[_]").Replace("%", "[%]").Replace("'", "''").Replace('"', '\'').Replace("?", "_").Replace('*', '%');
        #endregion
        #region Public Methods

        public override string ToSql() {
            if (string.IsNullOrWhiteSpace(Expression.Key)) {
                // A quoted term becomes an N-prefixed Unicode literal. Example: "ab*" in double
                // quotes yields v.Value like N'ab%'. Any keyed term throws NotSupportedException.
                return SqlExpression.StartsWith("'", StringComparison.Ordinal) ? $"v.Value like N{SqlExpression}" : $"v.Value like {SqlExpression}";
            }
            throw new NotSupportedException();
        }

        public override string ToString() {
            String searchExpression;
            if (String.IsNullOrWhiteSpace(Expression.Key)) {
                searchExpression = Expression.Expression;
            }
            else {
                // The key "t", in any case, is shown as a type search. Any other key is shown as
                // the field it searches in.
                searchExpression = StringComparer.OrdinalIgnoreCase.Equals("t", Expression.Key) ?
                                       Expression.Expression + " (Type)" :
                                       Expression.Expression + " (in " + Expression.Key + ")";
            }
            return searchExpression;
        }

        public override string ToString(IContext context, CultureInfo culture) {
            string searchExpression;
            if (string.IsNullOrWhiteSpace(Expression.Key)) {
                searchExpression = Expression.Expression;
            }
            else if (StringComparer.OrdinalIgnoreCase.Equals("t", Expression.Key)) {
                searchExpression = Expression.Expression + " (" + Resources.ResourceManager.GetString("Type", culture) + ")";
            }
            else if (context == null) {
                searchExpression = Expression.Expression + " (" + Resources.ResourceManager.GetString("in", culture) + " " + Expression.Key + ")";
            }
            else {
                string key = Expression.Key;
                SearchConfig indexInfo = context.Configuration.Search;
                // A short index key is first mapped to its index attribute key, and the index
                // attribute map then normalizes the key. The resulting key is looked up among the
                // method's attribute types, first by key and then by API name.
                if (indexInfo != null && indexInfo.IndexAttributesByShortKey.TryGetValue(key, out IndexAttribute shortKeyAttribute)) {
                    key = shortKeyAttribute.Key;
                }
                if (indexInfo != null && indexInfo.IndexAttributes.TryGetValue(key, out IndexAttribute indexAttribute)) {
                    key = indexAttribute.Key;
                }
                string localizedHeader = key;
                if (context.Method.AttributeTypes.TryGetValue(key, out var attributeType) ||
                    context.Method.AttributeTypesByApiName.TryGetValue(key, out attributeType)) {
                    // The resolved key is passed as the fallback, so an attribute without a
                    // localized name is shown by its key.
                    localizedHeader = attributeType.GetLocalizedDisplayName(context.Storage, culture, CultureVariant.Standard, localizedHeader);
                }
                searchExpression = Expression.Expression + " (" + Resources.ResourceManager.GetString("in", culture) + " " + localizedHeader + ")";
            }
            return searchExpression;
        }
        #endregion
    }
}
