/*
 * Resolves a FacetView from the "baseFacet" and "baseFacetView" request values. The facet is
 * looked up by name in the current context's rules, and the view by key in that facet's type. Null
 * is returned when the context is missing or invalid, or when the facet name is blank or unknown.
 */
using System;
using System.Web.Mvc;

using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;

namespace Evvitor.Web.Binders
{
    /// <summary>
    /// Represents a class binding get-parameters to a BaseFacetView values.
    /// </summary>
    public class BaseFacetViewBinder : ModelBinderBase
    {
        protected override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, System.Collections.Generic.IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null)
        {
            if (!typeof(FacetView).IsAssignableFrom(bindingContext.ModelType) && "baseFacetView".Equals(bindingContext.ModelName))
            {
                return null;
            }

            // Evaluates the context.
            IContext context = ContextService.Current;

            if (context == null || !context.IsValid)
            {
                return null;
            }

            Facet facet = null;
            FacetView facetView = null;

            string baseFacet = getValue?.Invoke("baseFacet");
            string baseFacetView = getValue?.Invoke("baseFacetView");

            if (string.IsNullOrWhiteSpace(baseFacet) || !context.Rules.Facets.TryGetValue(baseFacet, out facet))
            {
                return null;
            }

            // A blank or unknown view key is not an error. For example, baseFacet=Orders with
            // baseFacetView=Missing yields the Orders facet's DefaultFacetView; this is the
            // facet's own default, not the facet type's DefaultView used in BindersUtility.
            if (string.IsNullOrWhiteSpace(baseFacetView) || !facet.Type.FacetViews.TryGetValue(baseFacetView, out facetView))
            {
                facetView = facet.DefaultFacetView;
            }

            return facetView;
        }
    }
}
