/*
 * Serves reporting data for the elements of one facet type, either as a page of them or as a
 * single element looked up by origin key. Both actions check the bound context token against the
 * requested facet type, switch it to that facet type's "reporting" view, build a Paging and hand
 * off to GetResultAsync. GetResultAsync maps the image-handling string onto its enum and fills the
 * result options. Only when the context has a release behaviour does it read entities, inside a
 * read-only scope and a guarded load-referenced-entities scope, and convert each one into a
 * reporting element.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Configuration;
using System.Web.Http;
using Description = System.ComponentModel.DescriptionAttribute;
using System.Web.Http.ModelBinding;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Models;

using NSwag.Annotations;
using Evvitor.Base.Framework.Services;
using Evvitor.Web.Binders;
using Evvitor.Web.Binders.Api;
using System.Collections.Concurrent;
using System.Web;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Base.Serialization.Bpml;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Services;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Both actions share this prefix, so the paged list is served at the prefix itself and a
    /// single element at prefix/{id}.
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/reporting")]
    [JsonConfigurationAttribute]
    [OpenApiTag(
        name: "Reporting Api (Version 1)",
        Description = "By using this API you can get reporting-related data of elements in Evvitor, including variants.",
        DocumentationDescription = "Documentation",
        DocumentationUrl = "https://docs.example/developer/rest-api/overview/reporting-api/",
        AddToDocument = true)]
    [OpenApiTag(
        name: "MinofenInternalApi",
        AddToDocument = false)]
    public class ReportingV1Controller : ApiController
    {
        /// <summary>
        /// Returns one page of reporting data. The facet query value must name, by API name, the
        /// same facet type the token is bound to; any other value is answered with 400.
        /// </summary>
        [Route("")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.ReportingV1.Result), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid selection data.")]
        public async Task<IHttpActionResult> GetAsync([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token
                                      , [FromUri] string facet
                                      , [FromUri] int page
                                      , [FromUri] int pageSize = 100
                                      , [FromUri] bool lastVersionsOnly = false
                                      , [FromUri] bool masterVariantOnly = false
                                      , [FromUri] string imageFileHandling = "default")
        {
            // Without a context token there is no rule set or storage to read from, so the request
            // is refused before any lookup.
            if (token == null)
            {
                return BadRequest();
            }

            FacetType ft;
            // The facet type is looked up by API name but then compared with the token's own facet
            // type. Naming a different facet that does exist still gives 400.
            if (facet == null || !token.Context.RuleSet.FacetTypesByApiName.TryGetValue(facet, out ft)
                            || ft == null || ft != token.Facet.Type)
            {
                return BadRequest();
            }

            FacetView fv;
            // A facet type that has no view registered under the API name "reporting" is answered
            // with 500 rather than 400, because the request itself named a valid facet.
            if (!ft.FacetViewsByApiName.TryGetValue("reporting", out fv) || fv == null)
            {
                return InternalServerError();
            }

            // The token must be rebound to the reporting view, because GetResultAsync reads the
            // data source and the view API name from token.FacetView.
            token = ContextToken.CreateFacetViewContextToken(token, fv.Key);

            // Out-of-range values are clamped, not rejected: page 0 or -3 becomes 1, pageSize 0
            // becomes 1, pageSize 5000 becomes 1000, and 250 stays 250.
            var paging = new Paging
            {
                Page = page < 1 ? 1 : page,
                PageSize = pageSize < 1 ? 1 : Math.Min(pageSize, 1000)
            };

            // Get data
            var result = await GetResultAsync(token, paging, null, lastVersionsOnly, masterVariantOnly, imageFileHandling.ToLower());

            return Ok(result);
        }

        /// <summary>
        /// Returns reporting data for the single element whose origin key is id, wrapped in the
        /// same Result shape that the paged list uses.
        /// </summary>
        [Route("{id}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.ReportingV1.Result), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Unknown ID.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid selection data.")]
        public async Task<IHttpActionResult> GetByIdAsync([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token
                                          , string id
                                          , [FromUri] bool lastVersionsOnly = false
                                          , [FromUri] bool masterVariantOnly = false
                                          , [FromUri] string imageFileHandling = "default")
        {
            if (token == null)
            {
                return BadRequest();
            }

            if (id == null)
            {
                return BadRequest();
            }

            // An unknown origin key gives 404, while an entity that exists but belongs to another
            // facet type gives 400 below.
            var entity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, id);
            if (entity == null)
            {
                return NotFound();
            }

            var proxy = ProxyBase.Get(token.Context, entity);
            // If the proxy is null, the null-conditional side is null and so differs from the
            // token's facet type name, which also leads to 400.
            if (proxy?.FacetType.Name != token.Facet.Type.Name)
            {
                return BadRequest();
            }

            FacetView fv;
            if (!token.Facet.Type.FacetViewsByApiName.TryGetValue("reporting", out fv) || fv == null)
            {
                return InternalServerError();
            }

            token = ContextToken.CreateFacetViewContextToken(token, fv.Key);

            // A one-item page. GetResultAsync sets the total count to 1 itself on this path.
            var paging = new Paging
            {
                Page = 1,
                PageSize = 1
            };

            var result = await GetResultAsync(token, paging, proxy, lastVersionsOnly, masterVariantOnly, imageFileHandling.ToLower());

            return Ok(result);
        }

        /// <summary>
        /// Opens the storage's load-referenced-entities scope only when the activated feature ids
        /// contain "EnableDirectLoadingOfRelationsInReportingApi". Otherwise the backing scope is
        /// null, and disposing this wrapper does nothing.
        /// </summary>
        private sealed class GuardedLoadReferencedEntitiesScope : IDisposable
        {
            private IDisposable _backingScope;

            public GuardedLoadReferencedEntitiesScope(
                ContextToken token,
                bool lastVersionsOnly)
            {
                // With lastVersionsOnly, only relations are preloaded; otherwise the referenced
                // entities are loaded as well.
                var loadReferencesDepth = lastVersionsOnly ? LoadReferencesDepth.RelationsOnly : LoadReferencesDepth.RelationsAndReferencedEntities;

                // The feature ids are read from storage each time a scope is constructed, so a
                // change in activated features takes effect on the next request.
                var setIds = StorageFindEntitiesUtility.GetActivatedFeatureIds(token.Context.Storage);
                var isDirectLoadingOfRelationsFeatureActive = setIds.Contains("EnableDirectLoadingOfRelationsInReportingApi");

                _backingScope = isDirectLoadingOfRelationsFeatureActive ? token.Context.Storage.CreateLoadReferencedEntitiesScope(loadReferencesDepth) : null;
            }

            #region IDisposable Support

            /// <summary>
            /// Makes repeated Dispose calls harmless, so the backing scope is disposed at most
            /// once.
            /// </summary>
            private bool disposedValue;

            private void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        _backingScope?.Dispose();
                        _backingScope = null;
                    }

                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            #endregion IDisposable Support
        }

        /// <summary>
        /// Builds the reporting result from token.FacetView. A non-null proxy selects the
        /// single-element path; otherwise the view's data source is queried with paging, and
        /// paging.TotalCount is then copied into the result.
        /// </summary>
        private static async Task<Models.ReportingV1.Result> GetResultAsync(ContextToken token
                                        , Paging paging
                                        , ProxyBase proxy = null
                                        , bool lastVersionsOnly = false
                                        , bool masterVariantOnly = false
                                        , string imageFileHandling = "default")
        {
            if (token == null)
            {
                throw new ArgumentNullException("token");
            }

            if (paging == null)
            {
                throw new ArgumentNullException("paging");
            }
            
            ImageFileHandling imageFileHandlingEnum;
            // Expects the lowercased string from the actions. Any unknown value, such as "inline",
            // falls back to Default instead of failing the request.
            switch(imageFileHandling) 
            {
                case "default" :
                    imageFileHandlingEnum = ImageFileHandling.Default;
                    break;
                case "embedded" :
                    imageFileHandlingEnum = ImageFileHandling.Embedded;
                    break;
                case "imagecache" :
                    imageFileHandlingEnum = ImageFileHandling.Imagecache;
                    break;
                default:
                    imageFileHandlingEnum = ImageFileHandling.Default;
                    break;
            }

            var result = new Models.ReportingV1.Result(paging)
            {
                Facet = token.Facet.Type.ApiName,
                View = token.FacetView.ApiName,
                Options = new Models.ReportingV1.Options
                {
                    ExpandContentElements = true,
                    ExpandRelatedElements = false,
                    LastVersionsOnly = lastVersionsOnly,
                    MasterVariantOnly = masterVariantOnly,
                    HierarchyToken = token.Facet.Type.FacetViews.ContainsKey("ReportTree") ? ContextToken.CreateFacetViewContextToken(token, "ReportTree") : null,
                    ImageFileHandling = imageFileHandlingEnum,
                },
            };

            var rcb = token.Context.Behaviours.ReleaseBehaviour;
            // Without a release behaviour, the result is returned with only facet, view and
            // options set; no values or total count are filled in.
            if (rcb == null)
            {
                return result;
            }

            // Each proxy's primary entity is replaced by its element container when the release
            // behaviour returns one, and then duplicates by origin key are dropped. Several
            // entities sharing one container therefore yield one element. The Select chain runs
            // only in the ToList below, so conversion happens while both scopes are open.
            using (token.Context.CreateReadOnlyScope())
            using (new GuardedLoadReferencedEntitiesScope(token, lastVersionsOnly))
            {
                // Fetch data
                var entities = proxy == null ?
                        token.FacetView.DataSource.GetProxies(token, null, paging)
                                                .Select(p => p.PrimaryEntity)
                                                .Select(e => rcb.GetElementContainer(e) ?? e)
                                                .DistinctBy(e => e.OriginKey)
                        : StorageUtility.YieldThis(proxy.PrimaryEntity);
                if (proxy == null)
                {
                    // On the list path, the total count is read from the paging object after it
                    // has been handed to the data source.
                    result.Paging.TotalCount = paging.TotalCount;
                }
                else
                {
                    // The single-element path always reports exactly one item.
                    result.Paging.TotalCount = 1;
                }

                // Export data
                result.Values = entities.Select(e => new Models.ReportingV1.Element(e, token, result.Options)).ToList();
            }

            // The work above is synchronous; wrapping the result in a completed task only
            // satisfies the async signature.
            return await Task.FromResult(result);
        }
    }
}
