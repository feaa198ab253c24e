/*
 * Exposes REST endpoints that create or update, delete, list and fetch stereotypes for a tenant,
 * each returning StereotypeModel data built by StereotypeModel.FromProxy. Custom model binders
 * supply either a ContextToken, whose facet view data source is used for creating and listing, or
 * a plain IContext, whose storage is queried directly by origin key for deleting and fetching a
 * single item. Delete only removes entities whose type hierarchy includes OTX_STEREO_TYPE, while
 * GetById can also fall back to an AT_ID search restricted to those types.
 */
#nullable enable
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Helpers;
using NSwag.Annotations;
using ContextToken = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.ContextToken;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// By using this Api controller, stereotypes can be created/updated/retrieved/deleted.
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/stereotypes")]
    [JsonConfiguration]
    [OpenApiTag("Stereotypes Api (Version 1)", Description = "By using this API you can get, create, update or delete stereotypes.", AddToDocument = true)]
    public class StereotypesV1Controller : ApiController
    {
        /// <summary>
        /// Modify or create a new stereotype
        /// </summary>
        /// <param name="token"></param>
        /// <param name="stereotypeModel">Required. The stereotype to modify or create</param>
        /// <returns></returns>
        [Route("")]
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(StereotypeModel), Description = "Stereotype successfully updated.")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(StereotypeModel), Description = "Stereotype created.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Unable to create or update stereotype.")]
        public IHttpActionResult CreateOrUpdate(
            [OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token,
            [FromBody] StereotypeModel stereotypeModel)
        {
            // On success the out stereotype is expected to be set, which the null-forgiving uses
            // below rely on; on failure the error text becomes the 400 body.
            var result = StereotypeModel.TryCreateOrUpdateStereotype(token, stereotypeModel, out var stereotype, out var error);
            if (result == false)
            {
                return BadRequest(error);
            }

            var model = StereotypeModel.FromProxy(token.Context, stereotype!);
            // A blank Id in the request means a new stereotype was made, so the answer is 201 with
            // a location; a supplied Id gives 200.
            if (string.IsNullOrWhiteSpace(stereotypeModel.Id))
            {
                // Appends the new entity's origin key to the request URI, e.g. .../v1/stereotypes
                // becomes .../v1/stereotypes/{originKey}; if any part of the chain is null, the
                // concatenation yields just "/{originKey}".
                var relativeUrl = RequestContext?.Url?.Request?.RequestUri?.AbsoluteUri + "/" + stereotype!.PrimaryEntity.OriginKey;
                return Created(relativeUrl, model);
            }

            return Ok(model);
        }

        /// <summary>
        /// Deletes an existing stereotype
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id">Required. The id of the stereotype</param>
        /// <returns></returns>
        [Route("{id:guid}")]
        [HttpDelete]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Stereotype successfully deleted.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Stereotype not found.")]
        public IHttpActionResult Delete([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] Evvitor.Base.Framework.Services.ContextService.IContext context, string id)
        {
            var item = context.Storage.LoadByOriginKey<IEntity>(id);
            // A null entity type makes the comparison null, and "!= true" turns that into a 404,
            // so only stereotype entities reach the delete.
            if (item == null || context.Method.FindEntityType(item)?.InheritanceHierarchy.Contains("OTX_STEREO_TYPE") != true)
            {
                return NotFound();
            }
            
            // Deletion goes by primary key, even though the lookup used the origin key from the
            // route.
            context.Storage.Delete(item.PrimaryKey);
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Get all stereotypes.
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        [Route("")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(ModelCollection<StereotypeModel>), Description = "OK.")]
        public IHttpActionResult Get([OpenApiIgnore][ModelBinder(typeof(ApiContextTokenBinder))] ContextToken token)
        {
            // Lists the root proxies of the facet view's data source, passing null for both
            // remaining arguments.
            var proxies = token.FacetView.DataSource.GetRootProxies(token, null, null);
            var models = proxies.CheckNull().Select(p => StereotypeModel.FromProxy(token.Context, p));
            var modelCollection = new ModelCollection<StereotypeModel>(models);
            return Ok(modelCollection);
        }

        /// <summary>
        /// Get a stereotype for the specified id.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id">Required. The id of the stereotype</param>
        /// <returns></returns>
        [Route("{id}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(StereotypeModel), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Stereotype not found.")]
        public IHttpActionResult GetById([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] Evvitor.Base.Framework.Services.ContextService.IContext context, string id)
        {
            // The correlation id is used only to tag the log message written when nothing is
            // found.
            var correlationId = ControllerHelpers.GetCorrelationId(Request);
            var item = context.Storage.LoadByOriginKey<IEntity>(id);
            // This route has no guid constraint, so an id that is not an origin key is retried as
            // an AT_ID value across every entity type inheriting from OTX_STEREO_TYPE; if that
            // type has no entry, the fallback is skipped.
            if (item == null && context.Method.InheritedEntityTypes.TryGetValue("OTX_STEREO_TYPE", out var types))
            {
                item = context.Storage.FindEntity<IItem>("AT_ID", id, PermissionType.None, types.Select(x => x.Name).ToArray());
            }
            // Besides a missing item, a missing StereoTypes facet or a missing Detail view on it
            // also ends in 404.
            if (item == null ||
                context.Rules.Facets.TryGetValue("StereoTypes", out var facet) == false ||
                facet.Type.FacetViews.TryGetValue("Detail", out var view) == false)
            {
                LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, $"StereotypesV1Controller.GetById. Correlation id: {correlationId}: No stereotypes found for {id}");
                return NotFound();
            }

            // Wraps the entity in a proxy because FromProxy builds the model from a proxy, not
            // from the raw item.
            var proxy = ProxyBase.Get(context, item);
            var model = StereotypeModel.FromProxy(context, proxy);
            return Ok(model);
        }
    }
}
