using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Represents a filter for rule views.
    /// </summary>
    public abstract class ViewFilter
    {
        /// <summary>
        /// The get keyword message.
        /// </summary>
        private const string GET_KEYWORD_MESSAGE = "There are multiple keyword filters in the query, but only one was expected and its only allowed this instance is a keyword filter or in the top-level AND filter.";

        /// <summary>
        /// Gets all keys of this filter.
        /// </summary>
        /// <value>
        /// The keys.
        /// </value>
        public abstract IEnumerable<string> AllKeys { get; }

        public abstract bool IsMatch(IEntity entity, CultureInfo culture);

        /// <summary>
        /// Resolves the system values.
        /// </summary>
        /// <param name="contextToken">The context token.</param>
        internal abstract void ResolveSystemValues(IContextToken contextToken);

        /// <summary>
        /// Gets the keyword filter.
        /// </summary>
        /// <returns></returns>
        public ViewAttributeKeywordFilter GetKeywordFilter()
        {
            // A keyword filter is accepted only in a top-level filter or in nested And filters;
            // inside an Or it always throws.
            switch (this)
            {
                case And and:
                    return CheckFilter(and.YieldThis());
                case Or or:
                    // An Or may not contain keyword filters at any depth, so this returns nothing
                    // or throws.
                    CheckNoKeywordFilter(or.YieldThis());
                    return default(ViewAttributeKeywordFilter);
                case ViewAttributeKeywordFilter k:
                    return k;
                default:
                    return default(ViewAttributeKeywordFilter);
            }
        }

        /// <summary>
        /// Throws if contains keyword filter.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">There are keyword filters in the query, but it's not allowed.</exception>
        public void ThrowIfContainsKeywordFilter()
        {
            if (GetKeywordFilter() != null)
            {
                throw new InvalidOperationException("There are keyword filters in the query, but it's not allowed.");
            }
        }

        /// <summary>
        /// Checks the filter.
        /// </summary>
        /// <param name="aggregations">The aggregations.</param>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException">There are multiple keyword filters in the query, but only one was expected and its only allowed this instance is a keyword filter or in the top-level AND filter.</exception>
        private ViewAttributeKeywordFilter CheckFilter(IEnumerable<ViewAggregation> aggregations)
        {
            // Recursion ends when there are no nested aggregations left.
            if (aggregations.IsEmpty())
            {
                return default(ViewAttributeKeywordFilter);
            }

            var andOnes = aggregations.OfType<And>();
            // Non-And aggregations at this level are checked to have no keyword filter anywhere
            // below.
            var others = aggregations.Except(andOnes);
            var keywords = andOnes.SelectMany(x => x.Filters.OfType<ViewAttributeKeywordFilter>());
            if (keywords.IsEmpty())
            {
                CheckNoKeywordFilter(others);
                // Only when this And level has no keyword filter does the search go down into its
                // nested aggregations.
                return CheckFilter(andOnes.SelectMany(x => x.Filters.OfType<ViewAggregation>()));
            }

            // Exactly one keyword filter at the first And level that has any is returned; two or
            // more throw.
            if (keywords.One())
            {
                return keywords.Single();
            }

            throw new InvalidOperationException(GET_KEYWORD_MESSAGE);
        }

        /// <summary>
        /// Checks no keyword filter.
        /// </summary>
        /// <param name="aggregations">The aggregations.</param>
        /// <exception cref="System.InvalidOperationException">There are multiple keyword filters in the query, but only one was expected and its only allowed this instance is a keyword filter or in the top-level AND filter.</exception>
        private void CheckNoKeywordFilter(IEnumerable<ViewAggregation> aggregations)
        {
            if (aggregations.IsEmpty())
            {
                return;
            }

            var keywords = aggregations.SelectMany(x => x.Filters.OfType<ViewAttributeKeywordFilter>());
            if (keywords.IsNotEmpty())
            {
                throw new InvalidOperationException(GET_KEYWORD_MESSAGE);
            }

            // Descends through all nested aggregations so a keyword filter deep inside an Or is
            // found too.
            CheckNoKeywordFilter(aggregations.SelectMany(x => x.Filters.OfType<ViewAggregation>()));
        }
    }
}
