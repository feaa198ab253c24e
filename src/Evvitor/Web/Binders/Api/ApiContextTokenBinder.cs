/*
 * Binds a ContextToken action parameter for Web API requests. It finds the facet and view either
 * from a stored entity's origin key or from explicit facet and view values, then attaches the
 * user's role and a set of filters. The base class's IModelBinder entry point calls BindModel,
 * which returns null for other model types so that binding is reported as failed. GetContextToken
 * reads the principal from HttpContext.Current and the context from the base's ContextService. It
 * returns null instead of throwing when the principal, entity, facet or view is missing.
 * GetFilters builds the filter names from route data, authentication state and controller kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities.Security;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;

namespace Evvitor.Web.Binders.Api
{
    public class ApiContextTokenBinder : HttpModelBinderBase
    {
        /// <summary>
        /// With this on, GetValue falls back to the default declared on the action parameter of the
        /// same name; for example, a parameter declared as string view = "compact" supplies
        /// "compact" when the request has no view.
        /// </summary>
        protected override bool ReadParametersDefaultValues => true;

        /// <summary>
        /// Builds a case-insensitive set from four sources: the route's "area" data token, every
        /// non-blank route value as text, "IsAuthenticated" when the current user is an
        /// IEvvitorPrincipal, and "RestApi" for ApiController controllers. For example, route
        /// values controller=Facet and action=Get from an authenticated API call give {Facet, Get,
        /// IsAuthenticated, RestApi}.
        /// </summary>
        public static HashSet<string> GetFilters(HttpActionContext actionContext)
        {
            var roles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            if (actionContext.ControllerContext.RouteData.Route.DataTokens.ContainsKey("area"))
            {
                // Formatting with "{0}" turns a null token into an empty string rather than
                // throwing.
                roles.Add(string.Format("{0}", actionContext.ControllerContext.RouteData.Route.DataTokens["area"]));
            }
            
            // Because the set ignores case, a route value such as "admin" that equals an area of
            // "Admin" is kept only once.
            foreach (var value in actionContext.ControllerContext.RequestContext.RouteData.Values.Select(x => string.Format("{0}", x.Value)).Where(v => !string.IsNullOrWhiteSpace(v)))
            {
                if (!roles.Contains(value))
                {
                    roles.Add(value);
                }
            }

            // The null-conditional makes this false when there is no current HttpContext.
            if (HttpContext.Current?.User as IEvvitorPrincipal != null)
            {
                roles.Add("IsAuthenticated");
            }

            if (actionContext.ControllerContext.Controller is System.Web.Http.ApiController)
            {
                roles.Add("RestApi");
            }

            return roles;
        }

        /// <summary>
        /// Only ContextToken or a derived type is bound; null here makes the base set Model to null
        /// and report false.
        /// </summary>
        protected override object BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext, Func<string, string> getValue, Func<string, IEnumerable<string>> getCollectionValue, Func<string, RouteInformation> getRouteInformation = null)
        {
            if (!typeof(ContextToken).IsAssignableFrom(bindingContext.ModelType))
            {
                return null;
            }

            return GetContextToken(actionContext, getValue);
        }

        protected ContextToken GetContextToken(HttpActionContext actionContext, Func<string, string> getValue)
        {
            // Only the concrete EvvitorPrincipal type qualifies here, so other principals get no
            // token.
            var principal = HttpContext.Current.User as EvvitorPrincipal;
            if (principal == null)
            {
                return null;
            }

            var context = ContextService.Current;

            // When an id is present, the facet comes from the stored entity and any "facet" value
            // is ignored; the view is read from the request in both branches.
            var id = getValue?.Invoke("id");
            string facetName;
            string viewName;
            if (string.IsNullOrWhiteSpace(id))
            {
                facetName = getValue?.Invoke("facet");
                viewName = getValue?.Invoke("view");
            }
            else
            {
                // An origin key that matches no stored entity ends binding with null.
                var entity = context.Storage.LoadByOriginKey<IEntity>(id);
                if (entity == null)
                {
                    return null;
                }

                var proxy = ProxyBase.Get(context, entity, null);
                facetName = proxy.FacetType.ApiName;
                viewName = getValue?.Invoke("view");
            }

            FacetType facetType;
            Facet facet;
            FacetView view;
            // A null facet name, as when neither id nor facet is supplied, ends binding.
            if (facetName == null)
            {
                return null;
            }

            // The facet type is looked up by its API name, but the context's facet is keyed by the
            // type's internal Name; both must exist.
            if (!context.RuleSet.FacetTypesByApiName.TryGetValue(facetName, out facetType) || !context.Facets.TryGetValue(facetType.Name, out facet))
            {
                return null;
            }

            // An absent view falls back to "full", so a facet type without a "full" view needs an
            // explicit view value.
            if (!facetType.FacetViewsByApiName.TryGetValue(viewName ?? "full", out view))
            {
                return null;
            }

            // Administrators receive a token at Administrator level; every other user is requested
            // at Viewer level.
            var requiredRole = principal.User.IsInRole(Role.Administrator) ? Role.Administrator : Role.Viewer;
            var filters = ContextUtility.GetFilters(context, GetFilters(actionContext));

            return new ContextToken(context, requiredRole, principal.User, facet, view, filters);
        }
    }
}
