using Newtonsoft.Json;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.PowerPlatformApi;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Models;
using NSwag.Annotations;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.ModelBinding;

namespace Evvitor.Web.Controllers
{
	/// <summary>
	/// Summary of the Power Platform API.
	/// </summary>
	[JsonConfiguration]
	[RoutePrefix("{storagecollection}/{tenant}/_api/v1/powerplatform/elements")]
	[OpenApiTag("Power Platform Api (Version 1, Preview)", Description = "By using this API you can get data optimized for Microsoft Power Platform.", DocumentationDescription = "Documentation", DocumentationUrl = "https://docs.vendor.example/developer/rest-api/overview/powerplatform-api/")]
	[OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
	public class PowerPlatformV1Controller : ApiController
	{
		private static void SetCulture(ContextToken token, int? lcid)
		{
			var culture = lcid != null ? CultureInfo.GetCultureInfo(lcid.Value) : token.Context.DefaultDataCulture;

			// apply correct culture. if not in list, use fallback
			if (!token.Context.DataCultures.Contains(culture))
				culture = token.Context.DefaultDataCulture;

			CultureInfo.CurrentCulture = culture;
			CultureInfo.CurrentUICulture = culture;
		}

		private static bool TryGetProxy(string id, out ProxyBase proxy, ContextToken token, ContextToken orphanedToken)
		{
			proxy = token.FacetView.DataSource.GetProxy(token, id);

			if (proxy == null && orphanedToken != null)
				proxy = orphanedToken.FacetView.DataSource.GetProxy(orphanedToken, id);

			return proxy != null;
		}

		/// <summary>
		/// Creates a new element.
		/// </summary>
		/// <param name="context">The context</param>
		/// <param name="element">Localizable <see cref="ElementBase.Name"/>, the parent of this element and generic element attributes.</param>
		/// <param name="lcid">Locale identifier of the culture to load culture dependent properties in.</param>
		/// <param name="parentId">ID of the parent to create the element under, if applicable.</param>
		/// <returns>The action result.</returns>
		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK, null, Description = "OK.", Type = typeof(PowerPlatformElement))]
		[SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Element can't be created.", Type = null)]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Parent element not found.", Type = null)]
		public IHttpActionResult Create(
			[OpenApiIgnore]
			[ModelBinder(typeof(ApiContextBinder))] IContext context,
			[FromBody] PowerPlatformElement element,
			[FromUri] int? lcid = null,
			[FromUri] string parentId = null)
		{
			if (element == null)
				return BadRequest("No element was specified in the request body.");

			if (!context.RuleSet.ElementTypesByApiName.TryGetValue(element.TypeKey ?? string.Empty, out ElementType elementType))
				return BadRequest("No element type was specified in the request body.");

			var facetType = elementType.FacetType;
			var facet = context.Rules.Facets[facetType.Name];

			if (!facetType.FacetViews.TryGetValue("FullData", out FacetView fullView))
				return BadRequest($"No full view available for facet type {facetType.ApiName}.");

			var token = ContextToken.CreateContextToken(facet, context, Role.Editor, null, fullView);
			token = ContextToken.CreateContextTokenWithExtendedFilters(token, RuleSetHelper.GetPrimaryMappedEntityType(elementType, context)?.Key);

			SetCulture(token, lcid);

			var orphanedToken = ContextToken.CreateOrphanedViewContextToken(token);

			ProxyBase parent = null;

			if (!string.IsNullOrEmpty(parentId) && !TryGetProxy(parentId, out parent, token, orphanedToken))
				return NotFound();

			ProxyBase proxy = null;

			if (!TryInsertProxy(token, parent, element, elementType, out proxy))
			{
				if (!TryInsertProxy(orphanedToken, parent, element, elementType, out proxy))
					return BadRequest("The current user cannot insert a new element.");
			}

			if (parent != null && token.FacetView.DataSource.GetParentProxy(token, proxy) != parent)
			{
				if (!token.FacetView.DataSource.ChangeParent(token, proxy, parent)
					&& orphanedToken?.FacetView.DataSource.ChangeParent(orphanedToken, proxy, parent) == false)
					return BadRequest("Parent could not be set or changed.");
			}

			element.WriteToProxy(token, proxy);

			element = PowerPlatformElement.FromProxy(token, proxy);

			return Ok(element);
		}

		/// <summary>
		/// Deletes the element who's identification is matching.
		/// </summary>
		/// <param name="token">Context token.</param>
		/// <param name="id">Unique identification of the element to delete.</param>
		/// <returns>The action result.</returns>
		[Route("{id}")]
		[HttpDelete]
		[SwaggerResponse(HttpStatusCode.OK, null, Description = "Element deleted.", Type = null)]
		[SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "WebHook Service unavailable.", Type = null)]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "WebHook not found.", Type = null)]
		public IHttpActionResult Delete(
			[OpenApiIgnore]
			[ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
			string id)
		{
			if (string.IsNullOrWhiteSpace(id))
				return NotFound();

			var proxy = token.FacetView.DataSource.GetProxy(token, id);
			if (proxy == null)
			{
				token = ContextToken.CreateOrphanedViewContextToken(token);
				proxy = token.FacetView.DataSource.GetProxy(token, id);
			}

			if (proxy == null)
				return NotFound();

			if (!token.FacetView.DataSource.CanRemove(token, proxy))
				return BadRequest("Cannot remove the element");

			if (!token.FacetView.DataSource.Remove(token, proxy))
				return BadRequest("Removal not successful");

			return Ok();
		}

		/// <summary>
		/// Creates a list of functional elements.
		/// </summary>
		/// <param name="token">Context token.</param>
		/// <param name="lcid">Locale identifier of the culture to load culture dependent properties in.</param>
		/// <param name="facet">Name of the facet.</param>
		/// <param name="view">Name of the view.</param>
		/// <param name="filter">Filter of elements to creates a list of.</param>
		/// <param name="orderBy">Orders elements by a specific attribute and in descending or ascending order.</param>
		/// <param name="page">Page number.</param>
		/// <param name="pageSize">Maximum number of elements in the list. Setting to '0' disables any page limit.</param>
		/// <param name="pageSelectionKey">Key of element selected on another page to, if possible, create a list starting on the selected elements page.</param>
		/// <param name="includeNull">Include null value when true.</param>
		/// <returns>The action result.</returns>
		/// <remarks>
		/// <p>All elements are retrieved unless access restrictions is applied. Use filters etc. to retrieve only the set of elements in interest.</p>
		/// </remarks>
		[Route("")]
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, null, Description = "OK.", Type = typeof(PowerPlatformCollection<PowerPlatformElement>))]
		public IHttpActionResult Get(
			[OpenApiIgnore]
			[ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
			[FromUri] int? lcid = null,
			[FromUri] string facet = "processes",
			[FromUri] string view = "detail",
			[FromUri] string filter = null,
			[FromUri] string orderBy = null,
			[FromUri] int page = 1,
			[FromUri] int pageSize = 50,
			[FromUri] string pageSelectionKey = null,
			[FromUri] bool includeNull = false)
		{
			SetNullvalueHandling(includeNull);

			SetCulture(token, lcid);

			var viewFilter = StorageFindEntitiesUtility.GetViewFilter(token, filter);
			var orderByAttributes = OrderByAttribute.ParseAll(token, orderBy);
			var selectedEntity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, pageSelectionKey);

			var paging = pageSize != 0 && page != 0
				? new Paging
				{
					Page = page,
					PageSize = pageSize,
					SelectedEntity = selectedEntity
				}
				: null;

			var proxies = token.FacetView.DataSource.GetRootProxies(token, null, paging, orderByAttributes, viewFilter);
			var rootElements = proxies.CheckNull().Select(p => new PowerPlatformElement(token, p, includeNull));
			var basicCollection = new PowerPlatformCollection<PowerPlatformElement>(rootElements);

			return Content(HttpStatusCode.OK, basicCollection, jsonFormatter);
		}

		/// <summary>
		/// Gets a element by its identification.
		/// </summary>
		/// <param name="token">Context token.</param>
		/// <param name="id">Unique identification of the element.</param>
		/// <param name="lcid">Locale identifier of the culture to load culture dependent properties in.</param>
		/// <param name="view">Name of the view.</param>
		/// <param name="includeNull">Include null value when true.</param>
		/// <returns>The action result.</returns>
		[Route("{id}")]
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, null, Description = "OK.", Type = typeof(PowerPlatformElement))]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.", Type = typeof(PowerPlatformElement))]
		public IHttpActionResult GetById(
			[OpenApiIgnore]
			[ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
			string id,
			[FromUri] int? lcid = null,
			[FromUri] string view = null,
			[FromUri] bool includeNull = false)
		{
			SetNullvalueHandling(includeNull);
			SetCulture(token, lcid);

			var entity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, id);

			if (entity == null)
			{
				return this.NotFound();
			}

			var proxy = ProxyBase.Get(token.Context, entity);
			var element = new PowerPlatformElement(token, proxy, includeNull);

			return Content(HttpStatusCode.OK, element, jsonFormatter);
		}

		/// <summary>
		/// Changes a functional element attribute.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="id">Unique identification of the element to change attribute for.</param>
		/// <param name="attributeChange">Localizable <see cref="ElementBase.Name"/>, the parent of this element and generic element attributes.</param>
		/// <returns>The action result.</returns>
		[Route("{id}")]
		[HttpPost]
		[SwaggerResponse(HttpStatusCode.OK, null, Description = "Element attribute changed.", Type = null)]
		[SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Element unavailable.", Type = null)]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.", Type = null)]
		public IHttpActionResult SetElementAttribute(
			[OpenApiIgnore]
			[ModelBinder(typeof(ApiContextBinder))] IContext context,
			string id,
			[FromBody] PowerPlatformElementAttributeChange attributeChange)
		{
			var user = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, id);

			if (user == null)
			{
				return NotFound();
			}

			var proxy = ProxyBase.Get(context, user);

			if (proxy == null)
				return BadRequest();

			var userService = ServiceLocator.Current.GetService<IUserService>();
			var token = ContextToken.CreateDetailViewContextToken(proxy, userService, proxy.PrimaryEntityType.InheritanceHierarchy);

			var properties = token.FacetView.DataSource.GetApiProperties(token);

			SetCulture(token, attributeChange.Lcid);

			if (!properties.TryGetValue(attributeChange.Key ?? string.Empty, out FacetViewProperty facetProperty))
				return NotFound();

			facetProperty.Setter?.Invoke(proxy, token, attributeChange.Value);

			var usePowerPlatformElement = new PowerPlatformElement(token, proxy, false);

			return Ok(usePowerPlatformElement);
		}

		private JsonMediaTypeFormatter jsonFormatter;

		// Makes this request's own JSON formatter; the configuration's formatters and the shared default settings stay as they are, as other requests read them.
		private void SetNullvalueHandling(bool includeNull)
		{
			// Setting NullValueHandling = NullValueHandling.Include - if 'includeNull' is true. For example to force include null in 'BprElement.Ulid'.
			var jsonSettings = new DefaultJsonSerializerSettings
			{
				NullValueHandling = includeNull ? NullValueHandling.Include : NullValueHandling.Ignore
			};

			jsonFormatter = new JsonMediaTypeFormatter
			{
				SerializerSettings = jsonSettings
			};
		}

		private bool TryInsertProxy(ContextToken token, ProxyBase parent, PowerPlatformElement element, ElementType elementType, out ProxyBase proxy)
		{
			proxy = null;

			if (!token.FacetView.DataSource.CanInsert(token, parent, elementType.Name))
				return false;

			proxy = token.FacetView.DataSource.Insert(token, parent, elementType.Name, element.Name);

			return proxy != null;
		}
	}
}
