using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.BasicApi;
using Evvitor.Web.Binders.Api;
using NSwag.Annotations;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;

namespace Evvitor.Web.Controllers
{
	/// <summary>
	/// Summary of the Basic API.
	/// </summary>
	[JsonConfiguration]
	[RoutePrefix("{storagecollection}/{tenant}/_api/v1/basic/elements")]
	[OpenApiTag("Basic Api (Version 1)", Description = "By using this API you can get data in only one culture and with known common properties.")]
	[OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
	public class BasicV1Controller : ApiController
	{
		/// <summary>
		/// Resolves the request culture: the requested lcid if it is one of the context's data
		/// cultures, otherwise the default data culture. An lcid the platform doesn't know makes
		/// GetCultureInfo throw before the fallback is reached.
		/// </summary>
		private static void SetCulture(ContextToken token, int? lcid)
		{
			var culture = lcid != null ? CultureInfo.GetCultureInfo(lcid.Value) : token.Context.DefaultDataCulture;

			// apply correct culture. if not in list, use fallback
			if (!token.Context.DataCultures.Contains(culture))
				culture = token.Context.DefaultDataCulture;

			// Both cultures are set on the executing thread, so they stay in force for the rest of
			// the request; BasicElement is handed CurrentUICulture below.
			CultureInfo.CurrentCulture = culture;
			CultureInfo.CurrentUICulture = culture;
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
		/// <returns>The action result.</returns>
		/// <remarks>
		/// <p>All elements are retrieved unless access restrictions is applied. Use filters etc. to retrieve only the set of elements in interest.</p>
		/// </remarks>
		[Route("")]
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, null, Description = "OK.", Type = typeof(BasicCollection<BasicElement>))]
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
			[FromUri] string pageSelectionKey = null)
		{
			// Must run before the elements are built, since each one reads
			// CultureInfo.CurrentUICulture.
			SetCulture(token, lcid);

			var viewFilter = StorageFindEntitiesUtility.GetViewFilter(token, filter);		
			var orderByAttributes = OrderByAttribute.ParseAll(token, orderBy);
			var selectedEntity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, pageSelectionKey);

			// Paging is dropped entirely when either page or pageSize is 0, so all root elements
			// come back; e.g. page=2, pageSize=50 asks for page 2 with 50 per page.
			var paging = pageSize != 0 && page != 0
				? new Paging
				{
					Page = page,
					PageSize = pageSize,
					SelectedEntity = selectedEntity
				}
				: null;

			var proxies = token.FacetView.DataSource.GetRootProxies(token, null, paging, orderByAttributes, viewFilter);
			var rootElements = proxies.CheckNull().Select(p => new BasicElement(token, p, CultureInfo.CurrentUICulture));
			var basicCollection = new BasicCollection<BasicElement>(rootElements);

			return Ok(basicCollection);
		}

		/// <summary>
		/// Gets a element by its identification.
		/// </summary>
		/// <param name="token">Context token.</param>
		/// <param name="id">Unique identification of the element.</param>
		/// <param name="lcid">Locale identifier of the culture to load culture dependent properties in.</param>
		/// <param name="view">Name of the view.</param>
		/// <returns>The action result.</returns>
		[Route("{id:int}")]
		[HttpGet]
		[SwaggerResponse(HttpStatusCode.OK, null, Description = "OK.", Type = typeof(BasicElement))]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.", Type = typeof(BasicElement))]
		public IHttpActionResult GetById(
			[OpenApiIgnore]
			[ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
			string id,
			[FromUri] int? lcid = null,
			[FromUri] string view = null)
		{
			SetCulture(token, lcid);

			// Looks the element up in storage by its origin key rather than through the token's
			// facet view, so no view filter applies here.
			var entity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, id);
			if (entity == null)
			{
				return this.NotFound();
			}

			var proxy = ProxyBase.Get(token.Context, entity);
			var element = new BasicElement(token, proxy, CultureInfo.CurrentUICulture);

			return Ok(element);
		}
	}
}
