/*
 * Builds a ContextToken for Web API actions from the signed-in principal, the current context and
 * the request values. BindModel handles only ContextToken parameters and passes them to
 * GetContextToken. GetContextToken takes the facet from the stored entity when an "id" origin key
 * is given, and otherwise from the "facet" value. It then resolves the facet view from "view",
 * which defaults to "full". GetFilters collects the route area, the non-blank route values and two
 * status markers, and the token's filters are built from that set through
 * ContextUtility.GetFilters.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;
using System.Web.Routing;

namespace Evvitor.Web.Binders.Api
{
	public class ApiContextTokenBinder : HttpModelBinderBase
	{
		protected override bool ReadParametersDefaultValues => true;

		/// <summary>
		/// Gets the filters for the action context.
		/// </summary>
		/// <param name="actionContext">The action context.</param>
		/// <returns>HashSet of filters.</returns>
		internal static HashSet<string> GetFilters(HttpActionContext actionContext)
		{
			// The set ignores case, so route values "Edit" and "edit" become a single filter.
			var filters = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			if (actionContext.ControllerContext.RouteData.Route.DataTokens.ContainsKey("area"))
			{
				filters.Add($"{actionContext.ControllerContext.RouteData.Route.DataTokens["area"]}");
			}
			// Each route value is turned into a string. A null value becomes an empty string, and
			// empty or whitespace-only values are skipped.
			foreach (var v in actionContext.ControllerContext.RequestContext.RouteData.Values.Select(v => $"{v.Value}").Where(v => !string.IsNullOrWhiteSpace(v)))
			{
				if (!filters.Contains(v))
				{
					filters.Add(v);
				}
			}

            // Any IEvvitorPrincipal on the current HTTP context counts as authenticated here.
            if (System.Web.HttpContext.Current?.User is IEvvitorPrincipal user)
			{
				filters.Add("IsAuthenticated");
			}

			// Requests handled by a Web API controller get the "RestApi" filter.
			if (actionContext.ControllerContext.Controller is System.Web.Http.ApiController)
			{
				filters.Add("RestApi");
			}

			return filters;
		}

		protected override object BindModel(HttpActionContext actionContext,
			ModelBindingContext bindingContext,
			Func<string, string> getValue,
			Func<string, IEnumerable<string>> getCollectionValue,
			Func<string, RouteInformation> getRouteInformation = null)
		{
			// For any other parameter type this binder returns null and binds nothing.
			if (!typeof(ContextToken).IsAssignableFrom(bindingContext.ModelType))
			{
				return null;
			}
			return GetContextToken(actionContext, getValue);
		}

		private ContextToken GetContextToken(HttpActionContext actionContext, Func<string, string> getValue)
		{
			// Needs the concrete EvvitorPrincipal, because user.User feeds both the role check and
			// the token. Any other principal gets no token.
			if (!(HttpContext.Current.User is EvvitorPrincipal user))
			{
				return null;
			}
			var context = this.ContextService.Current;
			var id = getValue?.Invoke("id");
			string FacetName;
			string FacetViewName;
			// Without an id, both the facet API name and the view come from the request. With an
			// id, the facet comes from the stored entity's proxy, and only the view is read from
			// the request.
			if (string.IsNullOrWhiteSpace(id))
			{
				FacetName = getValue?.Invoke("facet");
				FacetViewName = getValue?.Invoke("view");
			}
			else
			{
				var origin = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, id);
				// If the origin key loads no entity, the result is null.
				if (origin is null) return null;
				var proxy = Base.Framework.BusinessObjects.ProxyBase.Get(context, origin);
				FacetName = proxy.FacetType.ApiName;
				FacetViewName = getValue?.Invoke("view");
			}

			// The API name must map to a facet type in the rule set, and that type's Name must be
			// present in context.Facets. If either lookup fails, no token is produced.
			if (FacetName is null ||
				!context.RuleSet.FacetTypesByApiName.TryGetValue(FacetName, out var facetType) ||
				!context.Facets.TryGetValue(facetType.Name, out var facet))
			{
				return null;
			}
			// When no view is given, the "full" API name is used. For example, facet "x" with no
			// view resolves to x's "full" view.
			if (!facetType.FacetViewsByApiName.TryGetValue(FacetViewName ?? "full", out var facetView))
			{
				return null;
			}
			// Users in the Editor role get Editor, and every other user is treated as Viewer.
			var role = UserUtility.IsInRole(user.User, Base.Framework.FrameworkServices.Configuration.Rules.Role.Editor) ? Role.Editor : Role.Viewer;
			var filters = ContextUtility.GetFilters(context, GetFilters(actionContext));

			return new ContextToken(context, role, user.User, facet, facetView, filters);
		}
	}

}
