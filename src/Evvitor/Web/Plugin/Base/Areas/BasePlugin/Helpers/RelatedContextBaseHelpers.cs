/*
 * Extension methods that work out which facet views a RelatedContextBase can offer, each wrapped
 * as an AvailableView for the UI. The context overload returns an empty sequence on a null context
 * and otherwise defers to the token overload, which prefers the token's context. The facet comes
 * from rcb.Facet, or else from the entity type of the first ordered related filter. Dialog facet
 * views configured on rcb win if there are any; otherwise one named FacetView is used; otherwise
 * all ordered views of the facet type are listed, minus combined, orphan and "Consolidate" views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Web.LocalizationHelpers;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Helpers
{
    public static class RelatedContextBaseHelpers
    {
        public static IEnumerable<AvailableView> GetAvailableViews(this RelatedContextBase rcb, IContext context
            , ProxyBase proxy)
        {
            // A null context gives an empty sequence instead of an exception, so callers can
            // always enumerate the result.
            if (context == null)
            {
                return Enumerable.Empty<AvailableView>();
            }

            return GetAvailableViews(rcb, null, proxy, context);
        }

        public static IEnumerable<AvailableView> GetAvailableViews(this RelatedContextBase rcb, ContextToken token, ProxyBase proxy
                                                                   , IContext context = null)
        {
            Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet facet;

            // The token's context wins; the context parameter is only used when token is null or
            // carries no context.
            context = token?.Context ?? context;

            if (context == null)
            {
                return Enumerable.Empty<AvailableView>();
            }

            // The fallback runs both when no facet is named and when the named facet is not in the
            // rules.
            if (rcb.Facet == null || !context.Rules.Facets.TryGetValue(rcb.Facet, out facet))
            {
                //when nothing particular specified, try to find out from the filter
                var firstFilterKey = string.Empty;
                // With no ordered related filters, the empty key is passed on unchanged.
                if (rcb.OrderedRelatedFilters?.IsNotEmpty() ?? false)
                {
                    firstFilterKey = rcb.OrderedRelatedFilters.First().Key;
                }

                facet = context.Rules.DetermineFacetByEntityType(firstFilterKey);
            }

            if (facet == null)
            {
                return Enumerable.Empty<AvailableView>();
            }

            // Once dialog facet views exist, they alone decide the result, and the FacetView and
            // default-list branches are skipped even if no entry matches.
            var dialogFacetViews = rcb.GetDialogFacetViews(context, proxy);

            if (dialogFacetViews.IsNotEmpty())
            {
                var result = new List<AvailableView>();
                foreach (var dfv in dialogFacetViews)
                {
                    // An entry without its own Facet is looked up in the resolved facet's type. An
                    // entry naming a facet is looked up in that facet's type instead. Keys that
                    // are not found are skipped without error.
                    if (string.IsNullOrEmpty(dfv.Value.Facet))
                    {
                        if (facet.Type.FacetViews.ContainsKey(dfv.Key)) { 
                            result.Add(new AvailableView(facet.Type.FacetViews[dfv.Key])
                            {
                              MultiSelection = dfv.Value.MultiSelection ,
                              FacetType = facet.Type.Name
                            }
                    );
                     }
                    }
                    else
                    {
                        Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Facet f2;
                        // This lookup uses context.Facets, not the context.Rules.Facets used
                        // above.
                        if (context.Facets.TryGetValue(dfv.Value.Facet, out f2))
                        {
                            if (f2.Type.FacetViews.ContainsKey(dfv.Key))
                            {
                                result.Add(new AvailableView(f2.Type.FacetViews[dfv.Key])
                                           {
                                               MultiSelection = dfv.Value.MultiSelection
                                               , FacetType = f2.Type.Name
                                           });
                            }
                        }       
                    }
                }
                return result;
            }

            FacetView dialogFacetView;
            // An unknown or blank FacetView key falls through to the full filtered list instead of
            // returning empty.
            if (!string.IsNullOrWhiteSpace(rcb.FacetView) && facet.Type.FacetViews.TryGetValue(rcb.FacetView, out dialogFacetView))
            {
                return new[] {
                        new AvailableView(dialogFacetView) { FacetType = facet.Type.Name }
                    };
            }

            // The query is lazy, so filtering and wrapping happen when the caller enumerates it.
            return facet.Type.OrderedFacetViews.Where(FilterFacetView).Select(fv =>
                new AvailableView(fv) {FacetType = facet.Type.Name});
        }

        /// <summary>
        /// Drops combined views, the facet type's orphans view, and any key starting with
        /// "Consolidate" in any casing, for example "consolidateItems".
        /// </summary>
        private static bool FilterFacetView(FacetView fv)
            => !(fv is CombinedFacetView)
                && !fv.Key.Equals(fv.FacetType.OrphansViewName)
                && !fv.Key.StartsWith("Consolidate", StringComparison.InvariantCultureIgnoreCase);

        /// <summary>
        /// Reads base type, title and key from the wrapped FacetView on each access. Callers set
        /// FacetType and MultiSelection, and only the dialog branch sets MultiSelection.
        /// </summary>
        public class AvailableView
        {
            private readonly FacetView _facetView;

            public AvailableView(FacetView facetView)
            {
                _facetView = facetView;
            }

            public string BaseType => _facetView.Type.ToString().ToLower();

            public string FacetType { get; set; }

            public RelatedContextBase.MultiSelection MultiSelection { get; set; }

            /// <summary>
            /// The title is localized again on every read, so it follows the current culture.
            /// </summary>
            public string Title => _facetView.TextKey.Localize();
            public string Type => _facetView.Key;
        }
    }
}
