using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace Evvitor.Web.Binders.Api
{
    /// <summary>
    /// Binds a FacetViewSelection for the API: the token as ApiContextTokenBinder binds it, with the
    /// context key standing in for the id, so the facet comes from the selected element; the data
    /// source has the last word on the selection. Any lookup that fails yields null.
    /// </summary>
    public class ApiFacetViewSelectionBinder : ApiContextTokenBinder
    {
        protected override object BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null)
        {
            if (!typeof(FacetViewSelection).IsAssignableFrom(bindingContext.ModelType))
            {
                return null;
            }

            var contextKey = getValue("contextKey") ?? getValue("id");
            var token = GetContextToken(actionContext, p => p == "id" ? contextKey : getValue(p));
            if (token == null)
            {
                return null;
            }

            var selection = new FacetViewSelection(token, contextKey, getValue("selectionKey"), getValue("variantKey"), getValue("versionKey"),
                                                   getCollectionValue("selectionKeys"), getRouteInformation?.Invoke("routeData"));
            return token.FacetView.DataSource.ValidateSelection(selection);
        }
    }
}
