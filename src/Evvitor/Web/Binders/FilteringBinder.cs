/*
 * Builds a ViewFilter from two request values. "filtering" holds attribute equality pairs checked
 * against the context's method; "facetViewFiltering" holds key:value entries handled by the filter
 * settings of the selected facet view. The facet view comes from
 * BindersUtility.GetFacetViewSelection, so facet-view filters apply only when a selection
 * resolves. When both parts produce filters, they are combined in an And.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Helpers;

namespace Evvitor.Web.Binders
{
    public class FilteringBinder : ModelBinderBase
    {
        /// <summary>
        /// Keeps only entries whose key names a filter setting of the selected view. Each value is
        /// URL-decoded and handed, with the selection's token, to that setting's filter instance.
        /// Null results are dropped: a single filter is returned as is, several are wrapped in an
        /// And, and unknown keys alone yield null.
        /// </summary>
        private static ViewFilter GetFacetViewFilters(FacetViewSelection selection, Dictionary<string, string> values)
        {
            if (selection == null || selection.FacetView.FacetViewFilterSet == null)
            {
                return null;
            }

            var actions = values
                .Select(kvp => new { Key = kvp.Key, Value = HttpUtility.UrlDecode(kvp.Value), FacetViewFilter = selection.FacetView.FacetViewFilterSet.Types.TryGetValue(kvp.Key, out FacetViewFilterSetting filter) ? filter : null })
                .Where(x => x.FacetViewFilter != null);

            if (!actions.OneOrEmpty())
            {
                IEnumerable<ViewFilter> filters = actions.Select(f =>
                {
                    return f.FacetViewFilter.GetInstance(null).GetViewFilter(selection.Token, f.Value);
                })
                .ExcludeNullValues();

                if (filters.OneOrEmpty())
                {
                    return filters.FirstOrDefault();
                }
                else
                {
                    return new And(filters);
                }
            }
            else
            {
                var firstFacetViewFilter = actions.FirstOrDefault();
                ViewFilter retVal = firstFacetViewFilter?.FacetViewFilter.GetInstance(null).GetViewFilter(selection.Token, firstFacetViewFilter.Value);
                return retVal == null ? null : retVal;
            }
        }

        protected override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null)
        {
            if (!typeof(ViewFilter).IsAssignableFrom(bindingContext.ModelType))
            {
                return null;
            }

            // Evaluates the context.
            IContext context = ContextService.Current;

            if (context == null || !context.IsValid)
            {
                return null;
            }

            // Evaluates the filtering.
            string filtering = getValue?.Invoke("filtering");
            string facetViewFiltering = getValue?.Invoke("facetViewFiltering");

            // Nothing is bound unless at least one of the two values is non-blank.
            if (string.IsNullOrWhiteSpace(filtering) && string.IsNullOrWhiteSpace(facetViewFiltering))
            {
                return null;
            }

            // Parses the facet view filters.
            Dictionary<string, string> facetViewFilters = facetViewFiltering?
                            .Split(';')
                            .Select(f => f.Split(':'))
                            .Where(s => s.Length >= 2)
                            .AsEnumerable()
                            .ToDictionary(s => s[0], s => string.Join(":", s.Skip(1))) ?? new Dictionary<string, string>();

            // facetViewFilters splits each entry on its first colon only, so "date:10:30;x" maps
            // date to "10:30" and drops "x". A repeated key makes ToDictionary throw. The
            // selection below may be null, which GetFacetViewFilters turns into no facet-view
            // filter.
            FacetViewSelection selection = controllerContext.GetFacetViewSelection(ContextService, getValue, getCollectionValue, getRouteInformation);

            // Parses if there's any standard filtering.
            if (!string.IsNullOrWhiteSpace(filtering))
            {
                // Parses the filtering.
                var attributeFilters = filtering
                    .Split(';')
                    .Select(s => s.Split(','))
                    .Where(s => s.Length == 2)
                    .Select(s =>
                    {
                        // For example, "Status,Open;Owner,me" gives two equality filters, each
                        // value converted from its web UI form using the attribute's type. Pairs
                        // without exactly one comma are dropped.
                        string key = s[0];
                        string val = s[1];

                        // Ensures the attributeType could be retrieved.
                        if (!MethodHelper.TryGetAttributeType(context.Method, key, out IAttributeType attributeType))
                        {
                            // Attributes unknown to the context's method yield null, which
                            // ExcludeNullValues removes before the And is built.
                            return null;
                        }

                        return new ViewAttributeFilter(key, ControllerHelpers.ConvertFromWebUIValue(val, attributeType), ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
                    });

                // Whenever "filtering" is non-blank, the result is an And, even if every attribute
                // filter and the facet-view filter came out null.
                return new And(attributeFilters.Append<ViewFilter>(GetFacetViewFilters(selection, facetViewFilters)).ExcludeNullValues());
            }

            return GetFacetViewFilters(selection, facetViewFilters);
        }
    }
}
