using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;
using Evvitor.Base.Framework.Serialization.Distribution;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Binders.Api;

namespace Evvitor.Web.Controllers
{
    public partial class DistributionSecondaryV1Controller
    {
        /// <summary>
        /// Gives the status of a pulled distribution by its working folder id: accepted while it
        /// runs, found (with the Location of its result) when it is done; a failed run has no entry
        /// any more and is not found.
        /// </summary>
        [HttpGet]
        [Route("{workingFolderId}/status")]
        [SwaggerResponse(HttpStatusCode.Accepted, typeof(DistributionStatus), Description = "Status of the running distribution.")]
        [SwaggerResponse(HttpStatusCode.Found, typeof(DistributionStatus), Description = "Status of the finished distribution; its result at the location.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "No distribution with this working folder id.")]
        public IHttpActionResult GetStatus([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IStorageContext context, string workingFolderId)
        {
            if (context == null || string.IsNullOrEmpty(workingFolderId))
            {
                return BadRequest();
            }

            if (!_finishedPulledDistributionExports.TryGetValue(workingFolderId, out var status))
            {
                return NotFound();
            }

            if (!status.Finished)
            {
                return Content(HttpStatusCode.Accepted, status);
            }

            var response = Request.CreateResponse(HttpStatusCode.Found, status);
            response.Headers.Location = status.Links == null ? null : new System.Uri(status.Links.GetAbsoluteLinks(context).Links.First().Locator);
            return ResponseMessage(response);
        }
    }
}
