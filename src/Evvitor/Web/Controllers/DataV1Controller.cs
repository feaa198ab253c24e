/*
 * Exposes create, read, update and delete operations on elements over a versioned HTTP API, and
 * every action works through the data source of the facet view carried by a context token. Reads
 * and deletes get that token from a model binder. Post instead builds an editor token from the
 * bound context and the element's facet and type, plus an orphaned-view token derived from it.
 * Several lookups and inserts that fail with the primary token are retried with the orphaned one
 * through TryGetProxy, TryInsertProxy and WriteElement. Query parameters become ElementSettings,
 * which steer how proxies are serialized into Element models.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;


using System.Web.Http;
using System.Web.Http.ModelBinding;
using System.Web.Http.Results;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Web.Binders;
using Evvitor.Web.Binders.Api;
using Evvitor.Base.Framework.Services.ContextService;

using Element = Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.Element;

namespace Evvitor.Web.Controllers
{
    using Base.Framework.FrameworkServices.Services;
    using Helpers;
    using Models;

    using NSwag.Annotations;

    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/data/elements")]
    [JsonConfiguration]
    [OpenApiTag("Data Api (Version 1)", Description = "By using this API you can get, create, update and delete elements in Evvitor.", AddToDocument = true)]
    public class DataV1Controller : ApiController
    {

        /// <summary>
        /// Looks the id up with the primary token first. It falls back to the orphaned token's own
        /// data source only when nothing was found and an orphaned token exists. The out value is
        /// the first non-null proxy or null, and the result reports whether a proxy was found.
        /// </summary>
        private static bool TryGetProxy(string id, out ProxyBase proxy, ContextToken token, ContextToken orphanedToken)
        {
            // Try find it in the data source. If not there try with the orphaned view token
            proxy = token.FacetView.DataSource.GetProxy(token, id);
            if (proxy == null && orphanedToken != null)
            {
                proxy = orphanedToken.FacetView.DataSource.GetProxy(orphanedToken, id);
            }
            return proxy != null;
        }

        [Route("{id}")]
        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Element successfully deleted.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Element not found.")]
        public IHttpActionResult Delete([OpenApiIgnore, ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token, string id)
        {
            // Delete searches only the primary token's data source, so an element reachable only
            // through the orphaned view yields 404 here.
            ProxyBase proxy = token.FacetView.DataSource.GetProxy(token, id);

            if (proxy == null)
            {
                return NotFound();
            }

            // A refused removal gives 400 with no message; only a successful removal gives 204
            // with an empty body.
            if (!token.FacetView.DataSource.Remove(token, proxy)) return BadRequest();
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Returns the root elements of the current data source.
        /// </summary>
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<Element>), Description = "OK.")]
        public IHttpActionResult Get([OpenApiIgnore, ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
                                     [FromUri] DataV1QueryParameters parameters = null)
        {
            // Settings: views, attributes and relationships
            ElementSettings settings = new ElementSettings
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

            // Each Resolve flag in the settings above defaults to true when no resources list is
            // sent. Once a list is sent, only the names in it are resolved, matched
            // case-insensitively, so resources=attributes turns off related, children and content.
            // Expand, Lcids and Select stay null when absent, and IncludeRootPath defaults to
            // false.
            IEnumerable<ProxyBase> proxies = token.FacetView.DataSource.GetRootProxies(token);
            // Select is deferred, so FromProxy runs for each root proxy only when the sequence is
            // enumerated, always with the same settings.
            IEnumerable<Element> elements = proxies.CheckNull().Select(p => Element.FromProxy(token, p, settings));
            ModelCollection<Base.Framework.Serialization.ProxyBaseSerialization.Models.Element> returnModel = new ModelCollection<Element>(elements);

            return Ok(returnModel);
        }

        [Route("{id}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "Element not found.")]
        public IHttpActionResult GetById([OpenApiIgnore, ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
                                         string id,
                                         [FromUri] DataV1QueryParameters parameters = null)
        {
            // The correlation id is used only in log messages, and "n/a" is logged when the
            // request has none.
            string correlationId = ControllerHelpers.GetCorrelationId(Request) ?? "n/a";

            // A missing token is answered with 404 rather than 401, and the miss is logged.
            if (token == null)
            {
                LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, $"DataV1Controller.GetById. Correlation id: {correlationId}: No token found for {id}");
                return NotFound();
            }

            // The settings are built exactly as in Get, so the same defaults apply.
            ElementSettings settings = new ElementSettings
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

            var proxy = token.FacetView.DataSource.GetProxy(token, id);
            // When the caller names a view, the lookup is not retried through the orphaned view,
            // and a missing element is a plain 404. An empty-string view counts as named here
            // because only null is tested.
            if (proxy == null && parameters?.View != null)
            {
                LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, $"DataV1Controller.GetById. Correlation id: {correlationId}: No data found for {id}");
                return NotFound();
            }

            if (proxy == null)
            {
                // This branch is reached only when View is null, because a non-null View has
                // already returned.
                if (string.IsNullOrEmpty(parameters?.View))
                {

                    //Translate id from Personal Organisation Id to Hierarchy ID.
                    ContextToken orphanedToken = ContextToken.CreateOrphanedViewContextToken(token);
                    // The orphaned token is passed to the primary token's data source here,
                    // whereas TryGetProxy uses the orphaned token's own data source.
                    proxy = token.FacetView.DataSource.GetProxy(orphanedToken, id);
                    if (proxy == null)
                    {
                        LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, $"DataV1Controller.GetById. Correlation id: {correlationId}: No data found for {id}");
                        return NotFound();
                    }
                }
            }

            // The element is serialized with the original token even when the proxy was found
            // through the orphaned token.
            var returnModel = Element.FromProxy(token, proxy, settings);

            return Ok(returnModel);
        }

        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Element), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, typeof(Element), Description = "Parent element not found.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(Element), Description = "Element Could not be created.")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, typeof(Element), Description = "The user has no rights to perform the action.")]
        public IHttpActionResult Post([OpenApiIgnore, ModelBinder(typeof(ApiContextBinder))] IContext context,
                                      [FromBody] Element element,
                                      [FromUri] string parentId = null)
        {
            // A missing body binds to null and gets 400 with a message.
            if (element == null)
            {
                return BadRequest("No element was specified in the request body.");
            }

            string facetName = element.Properties.FacetName;
            string type = element.Properties.Type;
            // Both names are API names. The facet name is mapped to a facet type through the rule
            // set, and then to the context's facet by that type's internal Name. An unknown API
            // name and a facet type with no facet in context.Facets give the same 400.
            if (string.IsNullOrEmpty(facetName) || !context.RuleSet.FacetTypesByApiName.TryGetValue(facetName, out FacetType facetType) ||
                !context.Facets.TryGetValue(facetType.Name, out Base.Framework.FrameworkServices.BusinessObjects.Facet facet))
            {
                return BadRequest("The facet name was missing or is not valid.");
            }

            if (string.IsNullOrEmpty(type) || !context.RuleSet.ElementTypesByApiName.TryGetValue(type, out ElementType elementType))
            {
                return BadRequest("The element type name was missing or is not valid.");
            }

            var currentUser = context.Storage.CurrentUserEntity;

            // An insufficient role is reported as 400, although the action also declares a 401
            // response.
            if (!UserUtility.IsInRole(currentUser, Role.Editor))
            {
                return BadRequest("The role of the user must be at least editor.");
            }

            // The token always carries the Editor role. It uses the facet type's view named "full"
            // when one exists, otherwise the element type's default atomic view.
            var token = ContextToken.CreateContextToken(facet, context, Role.Editor, currentUser, facet.Type.FacetViewsByApiName.TryGetValue("full", out FacetView facetView) ? facetView : elementType.DefaultAtomicFacetView);
            var orphanedToken = ContextToken.CreateOrphanedViewContextToken(token);
            ProxyBase parent = null;
            // parentId is optional. When it is given, it must resolve through one of the two
            // tokens, or the request stops with 404 before anything is written. When it is absent,
            // parent stays null.
            if (!string.IsNullOrEmpty(parentId) && !TryGetProxy(parentId, out parent, token, orphanedToken))
            {
                return NotFound();
            }

            return WriteElement(element, elementType, token, orphanedToken, parent);
        }

        /// <summary>
        /// Checks CanInsert before Insert, so a refused insert returns false without calling
        /// Insert. The element type's Name is passed as both the type and the next Insert argument.
        /// Returns true only when Insert produced a proxy.
        /// </summary>
        private bool TryInsertProxy(ContextToken token, ProxyBase parent, ElementType elementType, out ProxyBase proxy)
        {
            proxy = null;

            if (!token.FacetView.DataSource.CanInsert(token, parent, elementType.Name))
            {
                return false;
            }
            proxy = token.FacetView.DataSource.Insert(token, parent, elementType.Name, elementType.Name);
            return proxy != null;
        }

        private IHttpActionResult WriteElement(Element element, ElementType elementType, ContextToken token, ContextToken orphanedToken, ProxyBase parent)
        {
            // A non-blank VersionId takes precedence over Id. For example, VersionId "v2" with Id
            // "a1" targets "v2", and both blank means a new element.
            string id = string.IsNullOrWhiteSpace(element.Properties.VersionId) ? element.Id : element.Properties.VersionId;

            ProxyBase proxy;
            // New element
            if (string.IsNullOrWhiteSpace(id))
            {
                // The orphaned token is tried only when the primary token cannot insert, and 400
                // is returned only when both fail.
                if (!TryInsertProxy(token, parent, elementType, out proxy) && !TryInsertProxy(orphanedToken, parent, elementType, out proxy))
                {
                    return BadRequest("The current user cannot insert a new element.");
                }
            }
            else
            {
                if (!TryGetProxy(id, out proxy, token, orphanedToken))
                {
                    return NotFound();
                }

                // The parent changes only when one was supplied and differs from the current
                // parent by !=. A null parent leaves the existing placement untouched.
                if (parent != null && token.FacetView.DataSource.GetParentProxy(token, proxy) != parent)
                {
                    // The orphaned token is tried only when the primary ChangeParent fails, and
                    // 400 follows only when that second call returns false. With a null
                    // orphanedToken the comparison is null == false, which is false, so processing
                    // continues.
                    if (!token.FacetView.DataSource.ChangeParent(token, proxy, parent) &&
                        orphanedToken?.FacetView.DataSource.ChangeParent(orphanedToken, proxy, parent) == false)
                    {
                        return BadRequest("Parent could not be changed.");
                    }
                }
            }

            // The posted values are written with the primary token and then read back with default
            // settings, so the response reflects the proxy's state after the write.
            element.WriteToProxy(token, proxy);
            element = Element.FromProxy(token, proxy);

            return Ok(element);
        }
    }
}
