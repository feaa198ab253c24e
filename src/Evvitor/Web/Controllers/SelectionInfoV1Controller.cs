/*
 * Keeps short-lived selections of element keys in the context cache and serves them back as
 * serialized elements. Posting stores the submitted model under a fresh id with an expiration read
 * from app settings, and deleting removes it. Getting resolves each stored key to an entity,
 * builds a context token for that entity's facet type and "full" view, and serializes the proxy
 * with settings taken from the query parameters. Every action first requires the current HTTP user
 * to be an EvvitorPrincipal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Models;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Web.Controllers
{
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/selectioninfo")]
    [JsonConfigurationAttribute]
    [OpenApiTag("Selection Info Api (Version 1)",
        Description = "By using this API you can store, retrieve and delete items holding information about elements of a multi selection in Evvitor.",
        AddToDocument = true)]
    [OpenApiTag("MinofenInternalApi",
        AddToDocument = false)]
    public class SelectionInfoV1Controller : ApiController
    {
        /// <summary>
        /// Reads the expiration in seconds from the SelectionInfoExpirationTime app setting. A
        /// missing or non-numeric value gives 300 seconds (5 minutes); a parsed value such as "60"
        /// is used unchanged.
        /// </summary>
        private static int GetExpirationTime()
        {
            var expirationSetting = ConfigurationManager.AppSettings["SelectionInfoExpirationTime"];
            int expiration;
            if (!int.TryParse(expirationSetting, out expiration))
            {
                return 5 * 60;
            }

            return expiration;
        }

        /// <summary>
        /// Stores an item in the selection store (the collection route); it is kept for the configured expiration time
        /// after its last use and answered with its id, under which the sibling actions read and delete it.
        /// </summary>
        /// <param name="context">Evvitor context.</param>
        /// <param name="model">The keys of the selected elements.</param>
        [Route("")]
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Invalid authorization")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(string), Description = "Success")]
        public IHttpActionResult PostSelectionInfoItem([ModelBinder(typeof(ApiContextBinder))][OpenApiIgnore] IContext context, [FromBody] SelectionInfoV1Model model)
        {
            // The user check comes before the model check, so an unauthenticated request with an
            // empty body gets 401, not 400.
            if (HttpContext.Current.User as EvvitorPrincipal == null)
            {
                return Unauthorized();
            }

            // Only the key list is required. An empty list is accepted and later reads back as an
            // empty collection.
            if (model?.SelectionKeys == null)
            {
                return BadRequest($"{nameof(model.SelectionKeys)} must not be null.");
            }

            // The "N" format gives 32 hex digits without hyphens, so the id can be used directly
            // as a URL segment.
            var id = Guid.NewGuid().ToString("N");
            // The expiration is read from configuration again on every post, so a changed setting
            // applies to newly stored items.
            context.Cache.AddOrUpdate(id, model, TimeSpan.FromSeconds(GetExpirationTime()));
            // The location is the context's web API base URL with any trailing slash trimmed plus
            // "/v1/selectioninfo/" and the id. A base ending in "/_api/" gives
            // ".../_api/v1/selectioninfo/<id>". The response body is the bare id.
            return Created(string.Concat(context.EvvitorWebApiBaseUrl.TrimEnd('/'), "/v1/selectioninfo/", id), id);
        }

        /// <summary>
        /// Deletes an item from the selection store
        /// </summary>
        /// <param name="context">Evvitor context.</param>
        /// <param name="id">Unique selection identifier.</param>
        [Route("{id:string}")]
        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Invalid authorization")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Item not found")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Success")]
        public IHttpActionResult DeleteSelectionInfoItem([ModelBinder(typeof(ApiContextBinder))][OpenApiIgnore] IContext context, string id)
        {
            // Only requests authenticated as a EvvitorPrincipal may touch the selection store.
            if (HttpContext.Current.User as EvvitorPrincipal == null)
            {
                return Unauthorized();
            }

            // Whitespace-only ids are rejected in the same way as null or empty ones.
            if (string.IsNullOrWhiteSpace(id))
            {
                return BadRequest($"{nameof(id)} must not be null.");
            }

            
            // A cache entry under this id that holds some other kind of value is reported as not
            // found, so this action removes only selection items.
            if (!context.Cache.TryGetValue(id, out var value) || !(value is SelectionInfoV1Model))
            {
                return NotFound();
            }

            // The result of TryRemove is not checked; the response is 204 once the lookup above
            // has succeeded.
            context.Cache.TryRemove(id, out _);
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Get all Elements in the selection store.
        /// </summary>
        /// <param name="context">Evvitor context.</param>
        /// <param name="id">Unique selection identifier.</param>
        /// <param name="parameters">Select</param>
        [Route("{id:string}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Invalid authorization")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Item not found")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Base.Framework.Serialization.ProxyBaseSerialization.Models.ModelCollection<Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.Element>), Description = "Success")]
        public IHttpActionResult GetElementsFromSelectionInfoItem([ModelBinder(typeof(ApiContextBinder))][OpenApiIgnore] IContext context, 
                                                                                                            string id,
                                                                                                            [FromUri] SelectionInfoV1QueryParameters parameters)
        {
            if (HttpContext.Current.User as EvvitorPrincipal == null)
            {
                return Unauthorized();
            }

            // As in delete, blank ids are refused before the cache is consulted.
            if (string.IsNullOrWhiteSpace(id))
            {
                return BadRequest($"{nameof(id)} must not be null.");
            }
            
            // The pattern variable binds the cached model whose keys the loop below walks.
            if (!context.Cache.TryGetValue(id, out var value) || !(value is SelectionInfoV1Model model))
            {
                return NotFound();
            }
            
            // Each resource flag defaults to true when parameters or Resources is absent. Once a
            // Resources list is given, only the names it contains, compared ignoring case, are
            // resolved: Resources = ["Content"] resolves content only. Expand, Lcids and Select
            // stay null when they are not supplied.
            var elementSettings = new ElementSettings
            {
                ResolveAttributes = parameters?.Resources?.Contains("attributes", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveRelated = parameters?.Resources?.Contains("related", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveChildren = parameters?.Resources?.Contains("children", StringComparer.CurrentCultureIgnoreCase) ?? true,
                ResolveContent = parameters?.Resources?.Contains("content", StringComparer.CurrentCultureIgnoreCase) ?? true,
                Expand = parameters?.Expand?.ToHashSet(StringComparer.OrdinalIgnoreCase),
                Lcids = parameters?.Lcid?.ToHashSet(),
                IncludeRootPath = parameters?.IncludeRootPath ?? false,
                Select = parameters?.Select?.ToHashSet(StringComparer.OrdinalIgnoreCase)
            };
            
            var elements = new List<Base.Framework.Serialization.ProxyBaseSerialization.Models.Element>();
            // Keys that no longer load, whose facet type cannot be mapped, or for which the data
            // source returns no proxy are skipped silently. The result can therefore be shorter
            // than the stored list, while keeping the stored order.
            foreach (var selectionKey in model.SelectionKeys)
            {
                // The action context is passed on so that each token's filters are derived from
                // this request.
                var contextToken = GetContextToken(context, selectionKey, this.ActionContext);
                if (contextToken == null) continue;

                var proxy = contextToken.FacetView.DataSource.GetProxy(contextToken, selectionKey);

                if (proxy == null)
                {
                    continue;
                }
                
                var element = Base.Framework.Serialization.ProxyBaseSerialization.Models.Element.FromProxy(contextToken, proxy, elementSettings);
                elements.Add(element);
            }

            var serializableModel = new ModelCollection<Base.Framework.Serialization.ProxyBaseSerialization.Models.Element>(elements);
       
            return Ok(serializableModel);
        }
        
        /// <summary>
        /// Builds a token per key rather than one for the whole selection, because stored keys may
        /// belong to different facet types. The view is always the facet type's "full" view. The
        /// role is Editor for users in the editor role and Viewer for everyone else.
        /// </summary>
        private ContextToken GetContextToken(IContext context, string id, System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            var principal = HttpContext.Current.User as EvvitorPrincipal;
            // Returning null here makes the caller skip the key instead of failing the whole
            // request.
            if (principal == null) return null;

            var entity = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, id);
            if (entity == null)
            {
                return null;
            }

            var proxy = ProxyBase.Get(context, entity);

            var facetTypeKey = proxy.FacetType?.ApiName;
            var facetViewKey = "full";

            // The facet type found by API name must also be present among the context's facets,
            // looked up by its Name; otherwise the key gets no token.
            if (facetTypeKey == null || !context.RuleSet.FacetTypesByApiName.TryGetValue(facetTypeKey, out var foundFacetType) 
                                    || !context.Facets.TryGetValue(foundFacetType.Name, out var foundFacet))
            {
                return null;
            }
            
            if (!foundFacetType.FacetViewsByApiName.TryGetValue(facetViewKey, out var foundFacetView)) return null;

            var role = UserUtility.IsInRole((IEntity) principal.User, Role.Editor) ? Role.Editor : Role.Viewer;
            // Filters are obtained from the current action context through
            // ApiContextTokenBinder.GetFilters and then passed through ContextUtility.GetFilters
            // with the context.
            return new ContextToken(context, role, principal.User, foundFacet, foundFacetView, ContextUtility.GetFilters(context, ApiContextTokenBinder.GetFilters(actionContext)));
        }
    }
}
