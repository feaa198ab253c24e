/*
 * Serves read-only facet metadata over HTTP, as a list of facets and as a single facet looked up
 * by its API name, both read from the request context's rule set. Each action first rejects a
 * missing or invalid context, then builds FacetInfo objects whose display names come from one
 * localized lookup per data culture of the context. The list action can narrow results to one
 * facet kind and sorts them by API name. The nested classes define the query filter and the
 * response shape.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Facets API
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/facets")]
    [JsonConfiguration]
    [OpenApiTag("Facets Api (Version 1)", Description = "By using this API you can get information about facets in Evvitor.", AddToDocument = true)]
    public class FacetsV1Controller : ApiController
    {
        #region Action Methods

        /// <summary>
        /// Retrieve all available facets.
        /// </summary>
        [HttpGet]
        [Route("")]
        [SwaggerResponse(HttpStatusCode.OK, null, Description = "All facets will be returned, optionally filtered by the specified kind. The operation was successful.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
        public IHttpActionResult Get([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, [FromUri]GetFacetsFilter filter)
        {
            // A null context and a context whose IsValid is false both end here, because the
            // null-conditional yields null and null != true.
            if (context?.IsValid != true)
            {
                return BadRequest("Invalid request. Context not valid.");
            }

            // With no query string the filter binds to null or has no kind, so kindFilter is null
            // and every facet kind passes.
            var kindFilter = filter?.Kind;

            // Entries with blank API names are skipped, and the kind is compared only when a
            // filter value was given. Display names hold one entry per data culture, keyed by
            // LCID, so cultures 1031 and 1033 give two LocalizedValue items; ToDictionary requires
            // the cultures' LCIDs to be distinct.
            var result = context.RuleSet.FacetTypesByApiName
                .Where(x => !string.IsNullOrWhiteSpace(x.Key) && (!kindFilter.HasValue || x.Value.Kind == kindFilter.Value))
                .OrderBy(x => x.Key)
                .Select(x => new FacetInfo
                {
                    Name = x.Key,
                    DisplayNames = context.DataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(x.Value, context.Storage, c)).Select(y => new LocalizedValue { Lcid = y.Key, Value = y.Value }).ToArray(),
                    DefaultView = x.Value.ApiView?.ApiName,
                    Kind = x.Value.Kind
                })
                .ToArray();

            // When nothing matches, an empty array is returned with status 200 rather than
            // NotFound.
            return Ok(result);
        }

        /// <summary>
        /// Retrieve information about single facet.
        /// </summary>
        /// <param name="id">Facet identifier.</param>
        [HttpGet]
        [Route("{id}")]
        [SwaggerResponse(HttpStatusCode.OK, null, Description = "Information about requested facet will be returned. The operation was successful.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
        public IHttpActionResult GetById([OpenApiIgnore] [ModelBinder(typeof(ApiContextBinder))] IContext context, string id)
        {
            // The same context check as the list action runs before the id is looked at.
            if (context?.IsValid != true)
            {
                return BadRequest("Invalid request. Context not valid.");
            }

            // A blank or whitespace id is rejected before the lookup, so it yields 400 rather than
            // 404.
            if (string.IsNullOrWhiteSpace(id))
            {
                return BadRequest("Facet identifier missing.");
            }

            // The lookup uses the rule set dictionary's own key comparison. An unknown API name
            // gives 404.
            if (!context.RuleSet.FacetTypesByApiName.TryGetValue(id, out FacetType facetType))
            {
                return NotFound();
            }

            // Name comes from the facet's ApiName, not from the requested id. DefaultView stays
            // null when the facet has no ApiView.
            var result = new FacetInfo
            {
                Name = facetType.ApiName,
                DisplayNames = context.DataCultures.ToDictionary(c => c.LCID, c => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(facetType, context.Storage, c)).Select(x => new LocalizedValue { Lcid = x.Key, Value = x.Value }).ToArray(),
                DefaultView = facetType.ApiView?.ApiName,
                Kind = facetType.Kind
            };

            return Ok(result);
        }
        #endregion

        /// <summary>
        /// Filter structure for get facets API.
        /// </summary>
        public class GetFacetsFilter
        {
            /// <summary>
            /// Facet kind to filter by.
            /// </summary>
            public FacetTypeKind? Kind { get; set; }
        }

        /// <summary>
        /// Facet API info.
        /// </summary>
        public class FacetInfo
        {
            /// <summary>
            /// Default view.
            /// </summary>
            public string DefaultView { get; set; }
            /// <summary>
            /// Display names.
            /// </summary>
            public LocalizedValue[] DisplayNames { get; set; }

            /// <summary>
            /// Kind.
            /// </summary>
            public FacetTypeKind Kind { get; set; }

            /// <summary>
            /// Name.
            /// </summary>
            public string Name { get; set; }
        }

        /// <summary>
        /// Internal.
        /// </summary>
        public class LocalizedValue
        {
            /// <summary>
            /// Internal.
            /// </summary>
            public int Lcid { get; set; }

            /// <summary>
            /// Internal.
            /// </summary>
            public string Value { get; set; }
        }
    }
}
