/*
 * Web API controller that reads, lists, creates, updates and deletes elements through the data
 * source of a facet view, with a binder supplying the ContextToken or IContext for each request.
 * Reads and writes first look in the token's own view and, in most paths, fall back to a view
 * derived with ContextToken.CreateOrphanedViewContextToken. Post checks the facet and element type
 * API names and the user's role, builds an editor token, resolves the optional parent, and then
 * hands off to WriteElement. WriteElement either inserts a new proxy or finds an existing one,
 * reparents it if needed, writes the body into it and returns a fresh read of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;
using Evvitor.Web.Models;
using Element = Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.Element;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Allow to operate on Evvitor data.
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v2/data/elements")]
    [JsonConfiguration]
    [OpenApiTag("Data Api (Version 2)", Description = "By using this API you can get data with pagination, and you can create, update and delete elements in Evvitor.", AddToDocument = true)]
    public class DataV2Controller : ApiController
    {
        /// <summary>
        /// Gets data about an atomic element.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="id">The element id.</param>
        /// <param name="parameters">Query parameters.</param>
        /// <response code="200">OK.</response>
        /// <response code="404">Element not found.</response>
        [Route("{id}"), HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "Element not found.")]
        [SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods", Justification = "The binder makes the context token argument always correct, no need to validate it for null.")]
        public IHttpActionResult GetById([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id, [FromUri] DataV2QueryParameters parameters = null)
        {
            // The correlation id is used only in the log messages below, and "n/a" stands in when
            // the request carries none.
            var correlationId = ControllerHelpers.GetCorrelationId(Request) ?? "n/a";
            // A missing token is logged and answered with 404 rather than being dereferenced
            // further down.
            if (token is null)
            {
                LoggingUtility.LogInformation(global::Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, $"DataV2Controller.GetById. Correlation id: {correlationId}: No token found for {id}");
                return NotFound();
            }

            // Each Resolve flag is true when no Resources list is sent; otherwise it is true only
            // if the list names it, ignoring case. For example, Resources = ["Attributes"] gives
            // ResolveAttributes true and the other three false. Expand and Select become
            // case-insensitive sets, and Lcids stays null when no Lcid is given.
            var settings = new ElementSettings
            {
                ResolveAttributes = parameters?.Resources?.Contains("attributes", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveRelated = parameters?.Resources?.Contains("related", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveChildren = parameters?.Resources?.Contains("children", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveContent = parameters?.Resources?.Contains("content", StringComparer.CurrentCultureIgnoreCase) ?? true,
                Expand = parameters?.Expand?.ToHashSet(StringComparer.OrdinalIgnoreCase),
                Lcids = parameters?.Lcid?.ToHashSet(),
                IncludeRootPath = parameters?.IncludeRootPath ?? false,
                Select = parameters?.Select?.ToHashSet(StringComparer.OrdinalIgnoreCase),
            };

            // The first lookup uses the token's own view; a null result means the id is not
            // visible there.
            var proxy = token.FacetView.DataSource.GetProxy(token, id);

            // If no proxy was found and a view were specified, the entity is not present in the view and we should return not found.
            if (proxy is null && parameters?.View is not null)
            {
                LoggingUtility.LogInformation(global::Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, $"DataV2Controller.GetById. Correlation id: {correlationId}: No data found for {id}");
                return NotFound();
            }

            // If no proxy was found and no view were specified, check if the entity exists in the orphanded view.
            if (proxy is null)
            {
                if (parameters?.View is null)
                {
                    // The retry goes through the original token's data source but passes the
                    // orphaned-view token, so an element outside the default view can still be
                    // returned.
                    ContextToken orphanedToken = ContextToken.CreateOrphanedViewContextToken(token);
                    proxy = token.FacetView.DataSource.GetProxy(orphanedToken, id);
                    if (proxy is null)
                    {
                        LoggingUtility.LogInformation(global::Evvitor.Base.Framework.FrameworkServices.ExternalServices.SystemEventLog, 0, $"DataV2Controller.GetById. Correlation id: {correlationId}: No data found for {id}");
                        return NotFound();
                    }
                }
            }

            // The settings built above are applied only at this point, when the proxy is turned
            // into the response model.
            var element = Element.FromProxy(token, proxy, settings);
            return Ok(element);
        }

        /// <summary>
        /// Looks up the id in the token's view first, then, only if that fails and an orphaned
        /// token is given, in the orphaned token's own data source. It returns true when either
        /// lookup finds a proxy, and is used both for the parent id in Post and for existing
        /// elements in WriteElement.
        /// </summary>
        private static bool TryGetProxy(string id, out ProxyBase proxy, ContextToken token, ContextToken orphanedToken)
        {
            proxy = token.FacetView.DataSource.GetProxy(token, id);

            if (proxy is null && orphanedToken is not null)
            {
                proxy = orphanedToken.FacetView.DataSource.GetProxy(orphanedToken, id);
            }

            return proxy is not null;
        }

        /// <summary>
        /// Deletes an atomic element.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="id">The element id.</param>
        /// <response code="204">Element successfully deleted.</response>
        /// <response code="404">Element not found.</response>
        [Route("{id}"), HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Element successfully deleted.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.")]
        [SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods", Justification = "The binder makes the context token argument always correct, no need to validate it for null.")]
        public IHttpActionResult Delete([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id)
        {
            // Delete looks only in the token's view, with no orphaned-view fallback, so elements
            // outside that view return 404.
            var proxy = token.FacetView.DataSource.GetProxy(token, id);
            if (proxy is null)
            {
                return NotFound();
            }

            // A false result from Remove becomes 400, and a successful removal becomes 204 with no
            // body.
            return !token.FacetView.DataSource.Remove(token, proxy) ? (IHttpActionResult)BadRequest() : StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns a list of data filtered by the data view.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="parameters">Query parameters.</param>
        /// <response code="200">OK.</response>
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<Element>), Description = "OK.")]
        [SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods", Justification = "The binder makes the context token argument always correct, no need to validate it for null.")]
        public IHttpActionResult Get(
            [OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
            [FromUri] DataV2QueryParameters parameters = null)
        {
            // The UI culture is reset to the context's default data culture on each call, before
            // any Lcid override.
            CultureInfo.CurrentUICulture = token.Context.DefaultDataCulture;

            // Only the first Lcid is used, and 0 means keep the default. For example, Lcid =
            // [1031, 1033] sets culture 1031, while [0] leaves the default in place.
            if (parameters?.Lcid is not null && LinqUtility.IsNotEmpty(parameters.Lcid) && parameters.Lcid.First() != 0)
            {
                CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(parameters.Lcid.First());
            }

            // filters can contain names of things, but the api expects api names, which is different to the names of evvitor entities.
            // so we replace all the "values" in the filter with the name of the value.
            // example: parameters.filter is `method IN ('oss+type+new')`. the value "oss+type+new" will be replaced by "OSS Types".
            var filter = parameters?.Filter;
            // Each regex match's "v" group is looked up as a value-type API name. A known name is
            // replaced by the type's Name in single quotes, and an unknown one leaves the whole
            // match text unchanged.
            if (filter != null)
            {
                filter = _filterValueRegex.Replace(filter, match =>
                {
                    return token.Context.Method.ValueTypesByApiName.TryGetValue(match.Groups["v"].Value, out var vt) ? "'" + vt.Name + "'" : match.Value;
                });
            }

            // The view filter is built from the rewritten filter, so it sees entity names instead
            // of API names.
            var viewFilter = StorageFindEntitiesUtility.GetViewFilter(token, filter);

            // A null OrderBy is passed straight to ParseAll.
            var orderBy = OrderByAttribute.ParseAll(token, parameters?.OrderBy);

            // The entity loaded from PageSelectionKey is used only as SelectedEntity inside the
            // paging object below.
            var selected = token.Context.Storage.LoadByOriginKey<IEntity>(parameters?.PageSelectionKey);

            // Paging is built only when both Page and PageSize are nonzero. For example, Page = 2
            // with PageSize = 0 gives null, so GetRootProxies receives no paging.
            var paging = parameters is not null && parameters.PageSize != 0 && parameters.Page != 0
                ? new Paging
                {
                    Page = parameters.Page,
                    PageSize = parameters.PageSize,
                    SelectedEntity = selected,
                }
                : null;

            var settings = new ElementSettings
            {
                ResolveAttributes = parameters?.Resources?.Contains("attributes", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveRelated = parameters?.Resources?.Contains("related", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveChildren = parameters?.Resources?.Contains("children", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveContent = parameters?.Resources?.Contains("content", StringComparer.CurrentCultureIgnoreCase) ?? true,
                Expand = parameters?.Expand?.ToHashSet(StringComparer.OrdinalIgnoreCase),
                Lcids = parameters?.Lcid?.ToHashSet(),
                IncludeRootPath = parameters?.IncludeRootPath ?? false,
                Select = parameters?.Select?.ToHashSet(StringComparer.OrdinalIgnoreCase),
            };

            // Passing the default proxy asks for root-level proxies, filtered by the view filter
            // and ordered by orderBy.
            var proxies = token.FacetView.DataSource.GetRootProxies(token, proxy: default, paging, orderBy, viewFilter);

            // Every root proxy is converted with the same resource, expand, select and language
            // settings that GetById uses.
            var elements = LinqUtility.CheckNull(proxies)
                .Select(p => Element.FromProxy(token, p, settings));

            var rootModel = new ModelCollection<Element>(elements);
            return Ok(rootModel);
        }

        /// <summary>
        /// Creates a new  atomic element
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="element">The content in the request body.</param>
        /// <param name="parentId">The parent id in the query string.</param>
        /// <response code="200">OK.</response>
        /// <response code="400">Element Could not be created.</response>
        /// <response code="401">The user has no rights to perform the action.</response>
        /// <response code="404">Parent element not found.</response>
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "Parent element not found.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Element), Description = "Element Could not be created.")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(Element), Description = "The user has no rights to perform the action.")]
        [SuppressMessage("Microsoft.Design", "CA1062: Validate arguments of public methods", Justification = "The binder makes the context argument always correct, no need to validate it for null.")]
        public IHttpActionResult Post(
            [OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context,
            [FromBody] Element element,
            [FromUri] string parentId = null)
        {
            // A missing or unparseable body is rejected before any property of the element is
            // read.
            if (element is null)
            {
                return BadRequest("No element was specified in the request body.");
            }

            var facetName = element.Properties.FacetName;
            var elementType = element.Properties.Type;

            // verify sanity
            if (string.IsNullOrEmpty(facetName) || !context.RuleSet.FacetTypesByApiName.TryGetValue(facetName, out var facetType) || !context.Facets.TryGetValue(facetType.Name, out var parentFacet))
            {
                // The facet is resolved in three steps: API name to facet type, then the type's
                // Name to a facet instance. A miss at any step gives 400.
                return BadRequest("The facet name was missing or is not valid.");
            }

            // The element type is looked up by API name, and the matching ElementType object is
            // what drives insertion later.
            if (string.IsNullOrEmpty(elementType) || !context.RuleSet.ElementTypesByApiName.TryGetValue(elementType, out var elementTypeByApiName))
            {
                return BadRequest("The element type name was missing or is not valid.");
            }

            // only editors can insert stuff
            var currentUser = context.Storage.CurrentUserEntity;
            // Users who are not in the Editor role get 400 with this message.
            if (!currentUser.IsInRole(Role.Editor))
            {
                return BadRequest("The role of the user must be at least editor.");
            }

            // (view = view of the facet, regular Role, currentUser)
            var token = ContextToken.CreateContextToken(parentFacet, context, Role.Editor, currentUser, parentFacet.Type.FacetViewsByApiName.TryGetValue("full", out var facetView) ? facetView : elementTypeByApiName.DefaultAtomicFacetView);

            // orphaned token
            var orphanedToken = ContextToken.CreateOrphanedViewContextToken(token);

            // The token uses the facet type's "full" view when one exists, otherwise the element
            // type's default atomic facet view. The orphaned token derived from it serves as the
            // fallback for both lookups and inserts.
            ProxyBase parentProxy = null;
            // The parent is resolved only when parentId is non-empty. An id found in neither view
            // gives 404, and an empty id leaves parentProxy null.
            if (!string.IsNullOrEmpty(parentId) && !TryGetProxy(parentId, out parentProxy, token, orphanedToken))
            {
                return NotFound();
            }

            return WriteElement(element, elementTypeByApiName, token, orphanedToken, parentProxy);
        }

        /// <summary>
        /// Checks CanInsert first and returns false without inserting when it is refused. Insert is
        /// given the element type Name twice, and the method reports success only when a non-null
        /// proxy comes back.
        /// </summary>
        private bool TryInsertProxy(ContextToken token, ProxyBase parent, ElementType elementType, out ProxyBase proxy)
        {
            proxy = null;
            if (!token.FacetView.DataSource.CanInsert(token, parent, elementType.Name))
            {
                return false;
            }

            proxy = token.FacetView.DataSource.Insert(token, parent, elementType.Name, elementType.Name);
            return proxy is not null;
        }

        private IHttpActionResult WriteElement(Element element, ElementType elementType, ContextToken token, ContextToken orphanedToken, ProxyBase parent)
        {
            // VersionId takes precedence over Id, and a blank value counts as missing. For
            // example, VersionId "" with Id "abc" gives "abc", while both blank means a new
            // element is inserted.
            var correlationId = string.IsNullOrWhiteSpace(element.Properties.VersionId) ? element.Id : element.Properties.VersionId;
            ProxyBase proxy;
            if (string.IsNullOrWhiteSpace(correlationId))
            {
                // new element, no correlation id. try to insert it
                if (!TryInsertProxy(token, parent, elementType, out proxy) && !TryInsertProxy(orphanedToken, parent, elementType, out proxy))
                {
                    // The insert is tried with the request token first and with the orphaned token
                    // only if that fails. This 400 is returned only when both attempts fail.
                    return BadRequest($"The current user cannot insert a new element.");
                }
            }
            else
            {
                // existing element, check for correlation id
                if (!TryGetProxy(correlationId, out proxy, token, orphanedToken))
                {
                    // Existing elements are found with the same view-then-orphaned lookup that
                    // Post uses for parents.
                    return NotFound();
                }

                // reparent if necessary
                if (parent is not null && token.FacetView.DataSource.GetParentProxy(token, proxy) != parent && !token.FacetView.DataSource.ChangeParent(token, proxy, parent))
                {
                    // try to reparent via orphanded view
                    if (orphanedToken?.FacetView.DataSource.ChangeParent(orphanedToken, proxy, parent) == false)
                    {
                        // Reparenting runs only when a parent is given, the current parent differs
                        // by reference, and ChangeParent through the main token fails. Only an
                        // explicit false from the orphaned attempt yields 400, because a null
                        // orphanedToken makes the condition null, not false.
                        return BadRequest($"Parent could not be changed.");
                    }
                }
            }

            // The body is written into the proxy and then read back with Element.FromProxy using
            // default settings, so the response reflects what the proxy holds after the write.
            element.WriteToProxy(token, proxy);
            element = Element.FromProxy(token, proxy);
            return Ok(element);
        }

        /// <summary>
        /// A single static regex instance is shared by all requests, and Get relies on its named
        /// group "v".
        /// </summary>
        private static Regex _filterValueRegex = new FilterValueRegex();
    }
}
