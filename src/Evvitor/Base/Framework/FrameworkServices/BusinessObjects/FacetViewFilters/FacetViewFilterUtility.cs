using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Utilities.Search;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
    /// <summary>
    /// Specifies a general set of utility methods useful for filters related to the query engine or search.
    /// </summary>
    public static class FacetViewFilterUtility
    {
        private const string SEARCH_QUERY_TYPE = "OTX_SYSSETTING_SEARCH_QUERY";

        /// <summary>
        /// Creates a naming filter for the specified <paramref name="searchAttributes"/> and <paramref name="filterText" />
        /// and adds the specified role related filter.
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/></param>
        /// <param name="searchAttributes">The search attributes.</param>
        /// <param name="filterText">The filter text.</param>
        /// <param name="minRoleAttributeAndMappings">A tuple containing the minRole attribute name and a dictionary with (element type | has to apply) pairs for the minRole attribute.</param>
        /// <returns>
        /// The role mapping filter, combined with the naming filter if a filter text is given.
        /// </returns>
        public static ViewFilter AddNamingAndRoleFilters(ContextToken token, IEnumerable<string> searchAttributes, string filterText, Tuple<string, Dictionary<string, bool>> minRoleAttributeAndMappings)
        {
            // Only return role mapping filter when no valid token, search attributes or filter text is given
            ViewFilter filter = null;
            // Elements pass when ATX_ROLE_INACTIVE is false or unset; this filter is returned even
            // when no naming filter can be built.
            ViewAggregation roleMappingFilter = new Or(
                new ViewAttributeFilter("ATX_ROLE_INACTIVE", false),
                new ViewAttributeFilter("ATX_ROLE_INACTIVE", null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace));

            if (token == null)
            {
                return roleMappingFilter;
            }

            if (searchAttributes == null || searchAttributes.IsEmpty())
            {
                return roleMappingFilter;
            }

            // Extend by role attribute mapping if necessary
            if (minRoleAttributeAndMappings != null && minRoleAttributeAndMappings.Item2.Any())
            {
                // True means the min role attribute applies to that element type, false means it
                // does not.
                var elementTypesNoActivation = minRoleAttributeAndMappings.Item2.Where(kvp => kvp.Value == false).Select(kvp => kvp.Key);
                var elementTypesWithActivation = minRoleAttributeAndMappings.Item2.Where(kvp => kvp.Value == true).Select(kvp => kvp.Key);

                // If minRole for an attribute is not active but get values of the attribute anyway,
                // check role mapping deactivation of values of this attribute
                ViewFilter additionalRoleFilter = null;
                if (elementTypesWithActivation.Any())
                {
                    // Types without activation are let through by type alone, so the attribute
                    // check below only restricts the activated types.
                    var projectManagerAndViewerFilter = new ViewTypeFilter(elementTypesNoActivation);

                    additionalRoleFilter = new ViewAttributeFilter(minRoleAttributeAndMappings.Item1, true);
                    additionalRoleFilter = new And(additionalRoleFilter, new ViewTypeFilter(elementTypesWithActivation.ToArray()));
                    // The Or is added only when some type lacks activation; otherwise the filter
                    // is just attribute true AND activated type.
                    if (projectManagerAndViewerFilter.Types.Any())
                    {
                        additionalRoleFilter = new Or(projectManagerAndViewerFilter, additionalRoleFilter);
                    }
                    roleMappingFilter = new And(roleMappingFilter, additionalRoleFilter);
                }
            }

            // An empty or whitespace text gives no naming filter, so only the role mapping
            // filter is returned.
            if (string.IsNullOrWhiteSpace(filterText))
            {
                return roleMappingFilter;
            }

            // Append naming filter if considered search filter
            filter = CreateOrAddNamingFilters(token, searchAttributes.Select(s => new IndexAttribute { Key = s }), filterText, null);

            return new And(filter, roleMappingFilter);
        }

        /// <summary>
        /// Create or add a keyword filter for all given attributes specified by name attribute.
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/></param>
        /// <param name="attributeTypes">The attribute types.</param>
        /// <param name="value">The value to be filtered for.</param>
        /// <param name="filter">The filter.</param>
        /// <returns>
        /// Combined filter to detect all filter values.
        /// </returns>
        public static ViewFilter CreateOrAddNamingFilters(ContextToken token, IEnumerable<IndexAttribute> attributeTypes,
            string value, ViewFilter filter)
        {
            // Blank text yields null and discards any given filter rather than returning it.
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var namingFilter = SearchExpression.CompileViewFilterByUsingKeywords(token, value, attributeTypes);

            if (filter == null)
            {
                return namingFilter;
            }

            // The passed filter is kept and narrowed by the keyword match.
            return new And(namingFilter, filter);
        }

        /// <summary>
        /// Determines whether a version type is required for the commands.
        /// </summary>
        /// <param name="token">The <see cref="ContextToken"/></param>
        /// <returns>
        ///   <c>true</c> if a selection of the specified type may contain versions; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsVersionTypeRequired(ContextToken token)
        {
            return token.FacetView.DataSource is SearchDataSourceBase;
        }

        /// <summary>
        /// Checks a given <paramref name="selection" /> if data source is <see cref="SearchDataSourceBase" /> and return the filter proxy.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <returns>
        /// Returns <see cref="ProxyBase" /> if selection has a search data source.
        /// </returns>
        public static ProxyBase ValidateProxy(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return null;
            }
            if (!(selection.FacetView.DataSource is SearchDataSourceBase))
            {
                return null;
            }
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            // Only proxies whose primary entity is a stored search query setting are returned;
            // other search data sources give null.
            if (!(proxy.PrimaryEntity.Type == SEARCH_QUERY_TYPE))
            {
                return null;
            }
            return proxy;
        }
    }
}
