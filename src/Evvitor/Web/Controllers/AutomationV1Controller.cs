using Serilog;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;
using System.Net;
using System.Net.Http;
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
            // A null context and one that is not valid both give 400, since the null check falls
            // back to false.
            if (!(context?.IsValid ?? false))
            {
                return BadRequest("Invalid request. Context not valid.");
            }

            if (string.IsNullOrEmpty(runId))
            {
                return BadRequest("Invalid request. No runId given.");
            }

            // The run id is the origin key of the run's info task, which Run hands out, so a wrong
            // or unknown id yields no item and a 404.
            var runInformation = StorageUtility.LoadByOriginKey<IItem>(context.Storage, runId);
            if (runInformation == null)
            {
                return NotFound();
            }

            var runProxy = BusinessObjects.ProxyBase.Get(context, runInformation);
            // The facet is looked up by the run's facet type name and the lookup result is not
            // checked, so with no match the facet stays null and is passed on as null.
            context.Facets.TryGetValue(runProxy.FacetType.Name, out var facet);
            var token = ContextToken.CreateDetailViewContextToken(
                ContextToken.CreateContextToken(facet, context),
                System.Linq.Enumerable.Empty<string>());

            // Attributes and related items are resolved, but children and content are not. Values
            // are limited to the default data culture: with en-US as default, Lcids is {1033}.
            // With no default culture, Lcids is null.
            ElementSettings serializationSettings = new()

            {
                ResolveAttributes = true,
                ResolveRelated = true,
                ResolveChildren = false,
                ResolveContent = false,
                Lcids = context.DefaultDataCulture?.LCID.YieldThis().ToHashSet(),
                IncludeRootPath = false
            };

            // This answers 200 even while the run is still going, so the values may be
            // intermediate.
            return Ok(
                Element.FromProxy(
                    token, runProxy, serializationSettings));
        }

        /// <summary>
        /// Get the status of an automation run.
        /// </summary>
        /// <param name="context">Evvitor context.</param>
        /// <param name="runId">Run id.</param>
        /// <returns>HTTP response. Containing whether the run is still in progress on OK</returns>
        [HttpGet]
        [Route("{runId}/status")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.OK, null, Description = "The status of the automation task run.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request. Either the storage is not valid or there is no run id.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Resource not found. An automation task run with the given id does not exist.")]
        public IHttpActionResult GetStatus([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string runId)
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

            // The run's info task carries the in-progress flag until the automation has ended.
            var inProgress = runInformation.GetAttributeValue<bool?>(Evvitor.Base.Framework.Storage.StorageAttributes.PLUGIN_OPERATION_IN_PROGRESS) == true;
            // Finished is always the inverse of InProgress, so a run whose flag is missing or null
            // counts as finished.
            return Ok(new { RunId = runId, InProgress = inProgress, Finished = !inProgress });
        }

        /// <summary>
        /// Run an automation task.
        /// </summary>
        /// <param name="context">Evvitor context.</param>
        /// <param name="id">Origin key or AT_ID of the automation task.</param>
        /// <param name="parameters">Automation parameter additions and overrides.</param>
        /// <returns>HTTP response. Accepted with the run id and the location of its status</returns>
        [HttpPost]
        [Route("{id}")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.Accepted, null, Description = "The automation task run was started. Its status and result are found under the run id.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request. Either the storage is not valid, there is no id or the automation task cannot be run.")]
        [NSwag.Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Resource not found. An automation task with the given id does not exist.")]
        public IHttpActionResult Run([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string id, [FromBody] Models.AutomationV1.AutomationParameters parameters)
        {
            if (!(context?.IsValid ?? false))
            {
                return BadRequest("Invalid request. Context not valid.");
            }

            if (string.IsNullOrEmpty(id))
            {
                return BadRequest("Invalid request. No id given.");
            }

            // Either a failed lookup or a null entity answers 404.
            if (!context.TryGetAutomationEntity(id, out var automation) || automation == null)
            {
                return NotFound();
            }

            // A refusal to run answers 400, not 403.
            if (!context.CanRunAutomation(automation))
            {
                return BadRequest("Invalid request. The automation task cannot be run.");
            }

            // Runs in the background with an info task; the info task is the run whose status and
            // result the other two routes give. The run writes its outcome into the returned result
            // while it goes on, so only a run without info task counts as not started.
            var result = context.RunAutomation(automation, new AutomationRunOptions(automationParameters: parameters));
            // If any link in the chain is null, the run id is null and the run counts as not
            // started.
            var runId = result.Data?.TaskProxy?.PrimaryEntity?.OriginKey;
            if (runId == null)
            {
                // The run's own message is preferred when it has one.
                return BadRequest(result.Message ?? "Invalid request. The automation task could not be started.");
            }

            // The answer is 202 because the run goes on after the response is sent.
            var response = Request.CreateResponse(HttpStatusCode.Accepted, new { RunId = runId });
            // The relative location resolves against the request URI, replacing its last segment.
            // For example, POST …/automation/42 giving run id r1 points to …/automation/r1/status.
            response.Headers.Location = new System.Uri($"{runId}/status", System.UriKind.Relative);
            return ResponseMessage(response);
        }
    }
}
