using Serilog;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using BusinessObjects = Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Automation task run.
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/automation")]
    [JsonConfiguration]
    [NSwag.Annotations.OpenApiTag("Automation API (Version 1)", Description = "By using this API you can run a Evvitor automation task and get status and results of the information task created for such a run.", AddToDocument = true)]
    [NSwag.Annotations.OpenApiTag("MinofenInternalApi", AddToDocument = false)]

    public class AutomationV1Controller : ApiController
    {
        /// <summary>
        /// Get the automation run information.
        /// </summary>
        /// <param name="context">Evvitor context.</param>
        /// <param name="runId">Run id.</param>
        /// <returns>HTTP response. Containing the result on OK</returns>
        [HttpGet]
        [Route("{runId}/result")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.Element), Description = "The results of the automation task run are returned. If the task is still running (see status in the result here or status endpoint), the results may be in an intermediate state.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request. Either the storage is not valid or there is no run id.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Resource not found. An automation task run with the given id does not exist.")]
        public IHttpActionResult GetResult([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string runId)
        {
            if (!(context?.IsValid ?? false))
            {
                return BadRequest("Invalid request. Context not valid.");
            }

            if (string.IsNullOrEmpty(runId))
            {
                return BadRequest("Invalid request. No runId given.");
            }

            var runInformation = StorageUtility.LoadByOriginKey<IItem>(context.Storage, runId);
            if (runInformation == null)
            {
                return NotFound();
            }

            var runProxy = BusinessObjects.ProxyBase.Get(context, runInformation);
            context.Facets.TryGetValue(runProxy.FacetType.Name, out var facet);
            var token = ContextToken.CreateDetailViewContextToken(
                ContextToken.CreateContextToken(facet, context),
                System.Linq.Enumerable.Empty<string>());

            ElementSettings serializationSettings = new()

            {
                ResolveAttributes = true,
                ResolveRelated = true,
                ResolveChildren = false,
                ResolveContent = false,
                Lcids = context.DefaultDataCulture?.LCID.YieldThis().ToHashSet(),
                IncludeRootPath = false
            };

            return Ok(
                Element.FromProxy(
                    token, runProxy, serializationSettings));
        }
    }
}
