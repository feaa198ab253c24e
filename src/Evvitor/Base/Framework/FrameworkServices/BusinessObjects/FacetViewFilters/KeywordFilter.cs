using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
    /// <summary>
    /// Represents a filter that filters elements using the AT_NAME attribute.
    /// </summary>
    public class KeywordFilter : IFacetViewFilter
    {
        private readonly IEnumerable<IndexAttribute> _attributeTypes;

        /// <summary>
        /// Instantiates a new instance of this filter with the given <paramref name="setting"/>.
        /// </summary>
        /// <param name="setting">The setting.</param>
        public KeywordFilter(FacetViewFilterSetting setting)
        {
            // "Attributes" holds a list of attribute keys; SplitValueToHashSet drops duplicates
            // before they become index attributes.
            if (!setting.TryGetValue("Attributes", out var value))
            {
                _attributeTypes = Enumerable.Empty<IndexAttribute>();
            }
            else
            {
                _attributeTypes = value.SplitValueToHashSet().Select(y => new IndexAttribute {Key = y}).ToList();
            }
        }

        /// <summary>
        /// Gets the type of this filter. 
        /// </summary>
        public FacetViewFilterType FilterType
        {
            get
            {
                var attributes = _attributeTypes;
                // With no configured attributes the filter shows as a general search box; with
                // them, as a text box limited to those attributes.
                if (!attributes.IsNotEmpty())
                {
                    return FacetViewFilterType.SearchBox;
                }

                return FacetViewFilterType.TextBox;
            }
        }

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
            return Enumerable.Empty<FacetViewFilterCandidate>();
        }

        /// <summary>
        /// Returns a new filter for a selection given the filter value in <paramref name="value"/>.
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/></param>
        /// <param name="value">The filter value.</param>
        /// <returns>The created filter.</returns>
        public ViewFilter GetViewFilter(ContextToken token, string value)
        {
            var config = token.Context.Configuration.Search;

            // Fallback order: configured attributes, then the search configuration's ordered index
            // attributes, then only AT_NAME with short key "n".
            var attributes = _attributeTypes.IsNotEmpty()
                ? _attributeTypes
                : config?.OrderedIndexAttributes ?? new IndexAttribute() { Key = "AT_NAME", ShortKey = "n" }.YieldThis();

            // Blank value gives null, so no keyword restriction is applied.
            return FacetViewFilterUtility.CreateOrAddNamingFilters(token, attributes, value, null);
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
