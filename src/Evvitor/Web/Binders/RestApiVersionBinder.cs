/*
 * Contains two binders for REST endpoints, and both read headers as value sources.
 * RestApiVersionBinder binds a RestApiVersion from the requested API version, the current context
 * and the signed-in principal. RestParametersBinder reuses those helpers and reads the request
 * body as JSON. It resolves the facet and view from request values, route data or a selected
 * entity, and then Bind assembles the token, paging, filter and inclusion sets into
 * RestParameters. Any failure adds a model error under the binder's own key and binds null.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Binders
{
	public class RestApiVersionBinder : ModelBinderBase
	{
		protected override bool ReadHeaders => true;

		protected static Version GetApiVersion(ControllerContext controllerContext)
		{
			// The "api-version" header takes precedence over the "apiVersion" query value. A
			// missing or unparsable value gives 1.0; for example, "2" fails Version.TryParse and
			// yields 1.0.
			string apiVersionStr = controllerContext.RequestContext.HttpContext.Request.Headers["api-version"];
			if (string.IsNullOrWhiteSpace(apiVersionStr))
			{
				apiVersionStr = controllerContext.RequestContext.HttpContext.Request.QueryString["apiVersion"];
			}

			if (!Version.TryParse(apiVersionStr, out Version apiVersion))
			{
				apiVersion = new Version(1, 0);
			}

			return apiVersion;
		}

		protected static Role GetRole(EvvitorPrincipal user)
		{
			return UserUtility.IsInRole(user.User, Role.Editor) ? Role.Editor : Role.Viewer;
		}

		private static object AddModelErrorAndReturnNull(ModelBindingContext bindingContext, string errorMessage)
		{
			bindingContext.ModelState.AddModelError("RestApiVersion", errorMessage);
			return null;
		}

		protected override object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext,
			Func<string, string> getValue, Func<string, IEnumerable<string>> getCollectionValue,
			Func<string, RouteInformation> getRouteInformation = null)
		{
			// The type must match exactly, unlike the IsAssignableFrom checks elsewhere, so
			// derived types are not bound here.
			if (!typeof(RestApiVersion).Equals(bindingContext.ModelType))
			{
				return null;
			}

			var apiVersion = GetApiVersion(controllerContext);

			if (!(controllerContext.HttpContext.User is EvvitorPrincipal user))
			{
				return AddModelErrorAndReturnNull(bindingContext, "The user can not be evaluated for the request.");
			}

			var context = this.ContextService.Current;

			if (context is null || !context.IsValid)
			{
				return AddModelErrorAndReturnNull(bindingContext, "The current IContext is not valid.");
			}

			return new RestApiVersion(apiVersion, context, user.User);
		}
	}


	public class RestParametersBinder : RestApiVersionBinder
	{
		protected override bool ReadHeaders => true;

		private static readonly System.Text.RegularExpressions.Regex _filterValueRegex = new Base.RegularExpressions.FilterValueRegex();

		/// <summary>
		/// Hides the base helper so that errors are recorded under the "RestParameters" key.
		/// </summary>
		private static object AddModelErrorAndReturnNull(ModelBindingContext bindingContext, string errorMessage)
		{
			bindingContext.ModelState.AddModelError("RestParameters", errorMessage);
			return null;
		}

		private static object Bind(ControllerContext controllerContext, Func<string, string> getValue, string inputJson, EvvitorPrincipal user, Role role, Base.Framework.Services.ContextService.IContext context, Facet facet, FacetView facetView, Version apiVersion)
		{
			// Views whose data source maps to editor mode force the Editor role, whatever the
			// user's own role.
			role = facetView.DataSource.MapToEditorMode ? Role.Editor : role;
			var filters = ContextUtility.GetFilters(context, ControllerUtility.GetFilters(controllerContext));
			// Swaps "viewer" for the effective role in lower case. Viewer re-adds "viewer", while
			// Editor ends up with "editor" instead.
			filters.Remove("viewer");
			filters.Add(role.ToString().ToLowerInvariant());
			filters.Add("RestApi");

			// The token carries the response's client-disconnect token, so later work can notice a
			// dropped client. When there is no response, CancellationToken.None is used.
			var token = new ContextToken(context, role, user.User, facet, facetView, filters, controllerContext?.HttpContext?.Response?.ClientDisconnectedToken ?? CancellationToken.None);
            // A missing or unparsable $page or $pageSize stays 0, and either one being 0 turns
            // paging off. For example, $page=2 with no $pageSize gives null paging.
            _ = long.TryParse(getValue?.Invoke("$page"), out long page);
			_ = long.TryParse(getValue?.Invoke("$pageSize"), out long pageSize);
			var pageSelectionKey = getValue?.Invoke("$pageSelectionKey");
			var pageSelectionEntity = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, pageSelectionKey);

			var paging = pageSize == 0 || page == 0 ? null : new Paging
			{
				Page = page,
				PageSize = pageSize,
				SelectedEntity = pageSelectionEntity
			};

			var filter = getValue?.Invoke("$filter");

			if (filter != null)
			{
				// Regex matches whose "v" group is a known value-type API name are replaced by
				// that value type's Name in single quotes. All other matches are left unchanged.
				filter = _filterValueRegex.Replace(filter, m =>
					token.Context.Method.ValueTypesByApiName
						.TryGetValue(m.Groups["v"].Value, out var enumValue) ? $"'{enumValue.Name}'" : m.Value);
			}

			var viewFilter = StorageFindEntitiesUtility.GetViewFilter(token, filter);

			var expandRelated = getValue?.Invoke("$expandRelated");
			var resources = getValue?.Invoke("$resources");
			var select = getValue?.Invoke("$select");
			// Comma-separated lists become sets with empty items dropped, so "a,,b" gives {a, b}.
			// An absent parameter leaves the set null.
			var relatedPropertiesToInclude = expandRelated?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.ToHashSet();
			var externalResourcePropertiesToInclude = resources?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.ToHashSet();
			var valueTypesPropertiesToInclude = select?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)?.ToHashSet();
			// A missing or non-numeric $includeChildrenDepth defaults to 1.
			if (!int.TryParse(getValue?.Invoke("$includeChildrenDepth"), out var includeChildrenDepth))
				includeChildrenDepth = 1;
			var selectedOriginKey = getValue?.Invoke("selectedOriginKey");
			return new RestParameters(token, selectedOriginKey, viewFilter, relatedPropertiesToInclude, externalResourcePropertiesToInclude, valueTypesPropertiesToInclude, paging, inputJson, apiVersion, includeChildrenDepth);
		}

		protected override object BindModel(ControllerContext controllerContext,
			ModelBindingContext bindingContext,
			Func<string, string> getValue,
			Func<string, IEnumerable<string>> getCollectionValue,
			Func<string, RouteInformation> getRouteInformation = null)
		{
			if (!typeof(RestParameters).IsAssignableFrom(bindingContext.ModelType))
			{
				return null;
			}
			var apiVersion = GetApiVersion(controllerContext);

			string json = null;
			var stream = controllerContext.RequestContext.HttpContext.Request.InputStream;

			// Rewinds to the start so the whole body is read whatever the stream's current
			// position. An empty body leaves json null.
			if (stream != null && stream.Length > 0)
			{
				stream.Seek(0, SeekOrigin.Begin);
				using (var reader = new StreamReader(stream))
				{
					json = reader.ReadToEnd();
				}
			}

			var user = controllerContext.HttpContext.User as EvvitorPrincipal;
			if (user is null)
			{
				return AddModelErrorAndReturnNull(bindingContext, $"The user {controllerContext.HttpContext.User?.Identity?.Name} is not in the requested role.");
			}

			var role = GetRole(user);
			// Stores the role's name as the "data" route value for the rest of the request.
			controllerContext.RouteData.Values["data"] = string.Format("{0}", role);
			var context = this.ContextService.Current;

			if (context is null || !context.IsValid)
			{
				return AddModelErrorAndReturnNull(bindingContext, "The current IContext is not valid.");
			}

			Facet facet = null;

			FacetView facetView = null;

			// The facet name comes from "facetName", or else from the "id" route value. If it
			// names no known facet, the facet is taken from the entity at selectedOriginKey along
			// with its default atomic view. If that also fails, binding reports an error.
			var facetName = getValue?.Invoke("facetName") ?? (string) controllerContext.RouteData.Values["id"];
			if (facetName is null ||
				!context.RuleSet.FacetTypesByApiName.TryGetValue(facetName, out var facetType) ||
				!context.Rules.Facets.TryGetValue(facetType.Name, out facet))
			{
				var selectedOriginKey = getValue?.Invoke("selectedOriginKey");
				if (StorageUtility.TryLoadByOriginKey(context.Storage, selectedOriginKey, out IEntity selectedEntity) &&
					context.Rules.TryDetermineFacet(selectedEntity, out facet))
				{
					facetView = facet.Type.DefaultAtomicFacetView;
				}
				else
				{
					return AddModelErrorAndReturnNull(bindingContext, "The requested facet " + (facetName ?? "unknown") + " does not exist.");
				}
			}

			// A preferredFacetViewKey that matches a view is used first. Otherwise facetViewKey or
			// the "render" route value is used, and a view that is named but not found is an
			// error.
			var preferredFacetViewKey = getValue?.Invoke("preferredFacetViewKey");
			if (preferredFacetViewKey is null ||
				!facet.Type.FacetViewsByApiName.TryGetValue(preferredFacetViewKey, out facetView))
			{
				var facetViewKey = getValue?.Invoke("facetViewKey") ?? (string) controllerContext.RouteData.Values["render"];
				if (facetViewKey != null &&
					!facet.Type.FacetViewsByApiName.TryGetValue(facetViewKey, out facetView))
				{
					return AddModelErrorAndReturnNull(bindingContext, "The requested facet view " + facetViewKey + " does not exist in the facet " + (facetName ?? facet.Type.ApiName) + ".");
				}
			}

			// If no view has been chosen, the facet type's ApiView is used, then its DefaultView.
			return Bind(controllerContext, getValue, json, user, role, context, facet, facetView ?? facet.Type.ApiView ?? facet.Type.DefaultView, apiVersion);
		}
	}
}
