#nullable enable
using System.Linq;
using System.Net;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.WebUtilities;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Evvitor.Web.Binders.Api;
using NSwag.Annotations;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Version 2 of the storages API: creating and listing storages as in version 1, and the
    /// creation status of a storage.
    /// </summary>
    [RoutePrefix("{storagecollection}/_admin/_api/v2/storages")]
    [JsonConfiguration]
    [OpenApiTag("Storages Api (Version 2)", Description = "By using this API you can create storages in Evvitor and follow their creation.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public class StoragesV2Controller : StoragesV1Controller
    {
        /// <summary>
        /// Get the creation status of a storage.
        /// </summary>
        /// <param name="context">Required. Context for the storage collection</param>
        /// <param name="id">Required. The id of the storage</param>
        /// <returns>Whether the storage is known and its context is created and valid.</returns>
        [Route("{id}/creationstatus")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, null, Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "No storage with this id.")]
        public IHttpActionResult GetCreationStatus([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IStorageCollectionContext? context, string id)
        {
            if (context == null || string.IsNullOrWhiteSpace(id))
            {
                return BadRequest("Invalid request.");
            }

            var metaData = StorageMetaData.Get(context).FirstOrDefault(x => x.Id == id);
            if (metaData == null)
            {
                return NotFound();
            }

            // A storage counts as created once its metadata is valid and its own context opens.
            var isCreated = metaData.IsValid && WebApplication.GetWebApplication(context.StorageCollectionId, id).StorageContext?.IsValid == true;
            return Ok(new { Id = id, IsCreated = isCreated });
        }
    }
}
