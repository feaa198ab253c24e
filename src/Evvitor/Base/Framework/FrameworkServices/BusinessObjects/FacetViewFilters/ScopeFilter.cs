using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
    /// <summary>
    /// Represents a filter that checks if an element is in all OR ANY scope and materializes the filter in a <see cref="ViewFilter" />.
    /// </summary>
    internal class ScopeFilter : IFacetViewFilter
    {
        private readonly FacetViewFilterSetting _setting;

        public ScopeFilter(FacetViewFilterSetting setting)
        {
            _setting = setting;
        }

        /// <summary>
        /// Gets the type of this filter. 
        /// </summary>
        /// <value>The type of this filter.</value>
        public FacetViewFilterType FilterType => FacetViewFilterType.CheckBox;

        /// <summary>
        /// Returns a sequence of candidates for a query given the specified selection.
        /// </summary>
        /// <param name="selection">Specification of the query.</param>
        /// <param name="filterText">The text to filter by.</param>
        /// <returns>The sequence of candidates.</returns>
        public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, string filterText)
        {
            return Enumerable.Empty<FacetViewFilterCandidate>();
        }

        /// <summary>
        /// Gets the suggestions for the specified selection.
        /// </summary>
        /// <param name="selection">Specification of the query.</param>
        /// <returns>The candidates.</returns>
        public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
        {
            return GetCandidates(selection, null);
        }

        /// <summary>
        /// Returns a new filter for a selection given the filter value in <paramref name="value"/>.
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/></param>
        /// <param name="value">The filter value.</param>
        /// <returns>The created filter.</returns>
        public ViewFilter GetViewFilter(ContextToken token, string value)
        {
            if (token == null)
            {
                return null;
            }

            // A null value means nothing was chosen, so "InitiallyEnabled" supplies the default;
            // an explicit empty string skips the default and yields no filter.
            if (value == null && _setting.TryGetValue("InitiallyEnabled", out var x))
            {
                value = x.Value;
            }

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Only "true" or "false" (any case) are accepted; other text disables the filter
            // rather than failing.
            if (!bool.TryParse(value, out var initiallyEnabled))
            {
                return null;
            }

            if (!initiallyEnabled)
            {
                return null;
            }

            // When enabled, the restriction comes from the token's personalized filter.
            return token.GetPersonalizedFilter();
        }

        /// <summary>
        /// Is the filter applicable?
        /// </summary>
        /// <param name="token">The token to use when checking the applicability.</param>
        /// <returns>true if the filter applicable; false otherwise.</returns>
        public bool IsApplicable(ContextToken token)
        {
            return true;
        }
    }
}
