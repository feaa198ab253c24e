/*
 * Accepts a multipart POST whose parts, other than the distribution token part, carry an
 * XML-serialized Tasks set, and runs those tasks on a queued background work item under the
 * caller's user, user entity and role. A fresh run id keys a static status dictionary shared by
 * Distribute, the background Run and GetStatus. Distribute must create the entry before queuing,
 * because Run reads it by indexer. Run marks the entry finished on success or removes it on
 * failure, so a run id that later returns NotFound means the run failed.
 */
#nullable disable
namespace Evvitor.Web.Controllers
{
  using Binders.Api;
  using Base.Framework;
  using Base.Framework.BusinessObjects;
  using Base.Framework.FrameworkServices;
  using Base.Framework.FrameworkServices.BusinessObjects;
  using Base.Framework.FrameworkServices.Configuration.Automation;
  using Base.Framework.FrameworkServices.Configuration.Rules;
  using Base.Framework.FrameworkServices.Logging;
  using Base.Framework.FrameworkServices.Services;
  using Base.Framework.FrameworkServices.Utilities;
  using Base.Framework.Serialization.Distribution;
  using Base.Framework.Services;
  using Base.Framework.Services.ContextService;
  using Base.Framework.Utilities;
  using Base.WebUtilities;
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Linq;
  using System.Net;
  using System.Net.Http;
  using System.Threading.Tasks;
  using System.Web;
  using System.Web.Http;
  using System.Web.Http.ModelBinding;

  [RoutePrefix("{storagecollection}/{tenant}/_api/v1/distribution/primary")]
  [JsonConfiguration]
  [NSwag.Annotations.OpenApiTag("Distribution Primary Api (Version 1)", Description = "Used for Distribution in Evvitor Business Manager.", AddToDocument = true)]
  [NSwag.Annotations.OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
  public class DistributionPrimaryV1Controller : ApiController
  {
    [HttpPost]
    [NSwag.Annotations.SwaggerResponse(HttpStatusCode.Accepted, null, Description = "Distribution in progress. Check the resource provided in the location header to get the status of the creation process.")]
    [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
    public async Task<System.Net.Http.HttpResponseMessage> Distribute([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IStorageContext context)
    {
      // Parts named "evvitor-distribution-token" are skipped, and the body returns on the first
      // remaining part, so only that one part is deserialized and any later parts are ignored.
      foreach (var content in (await Request.Content.ReadAsMultipartAsync(new System.Net.Http.MultipartMemoryStreamProvider()).ConfigureAwait(false)).Contents.Where(c => c.Headers.ContentDisposition.Name != "evvitor-distribution-token"))
      {
        var tasks = default(Tasks);

        using (var stream = await content.ReadAsStreamAsync().ConfigureAwait(false))
        {
          // The XML root must match Tasks or XmlSerializer throws, which surfaces as an error
          // response rather than the BadRequest below.
          tasks = (Tasks)new System.Xml.Serialization.XmlSerializer(typeof(Tasks)).Deserialize(System.Xml.XmlReader.Create(stream));
        }

        if (tasks == null)
        {
          return Request.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest, $"Unknown inputs");
        }

        // --- Add new task to queue ---
        var userName = context.CurrentUserName;
        // User name, user entity and role are captured here on the request thread, because the
        // queued item runs after the request and gets them only through the fixed services set up
        // in Run.
        var userEntity = context.CurrentUserEntity;
        var role = context.CurrentRole;
        // The id is a GUID string; it keys the status dictionary and forms the "{runId}/status"
        // Location path.
        var runId = ""+Guid.NewGuid();
        // The status is there from now on, so the caller finds the run while it waits to start.
        _distributionStatus[runId] = new DistributionStatus() { EventLog = new TaskEventLog(null) };
        TaskExtensions.QueueBackgroundWorkItem(
          (cancellationToken) =>
          {
            Run(context, tasks, userName, userEntity, role, runId);
          },
          new QueueBackgroundWorkParams($"POST: {Request.RequestUri}", userName, "Download and export published snapshot", $"Idle tasks count ({TaskExtensions.GetCountIdle()})"));

        // Accepted only means queued; the run may still fail, so callers poll the status resource.
        var response = Request.CreateResponse(HttpStatusCode.Accepted, $"Request was accepted. No guaranty that tasks will run (check status).\nYou may start to monitor the status on \"{runId}/status\"");
        // Relative to the distribute request: its status route ({runId}/status) beside it.
        response.Headers.Location = new Uri($"{runId}/status", UriKind.Relative);
        // The caller asks for the status at the Location after the Retry-After seconds.
        response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1));

        return response;
      }

      // Reached when the multipart body holds nothing besides the token part.
      return Request.CreateResponse(System.Net.HttpStatusCode.BadRequest, $"No distribution snapshot.");
    }

    /// <summary>
    /// Gives the status of a distribution run; an unknown run id (also a failed run, whose entry is
    /// removed) is not found.
    /// </summary>
    [HttpGet]
    [Route("{runId}/status")]
    [NSwag.Annotations.SwaggerResponse(HttpStatusCode.OK, typeof(DistributionStatus), Description = "Status of the distribution run.")]
    [NSwag.Annotations.SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
    [NSwag.Annotations.SwaggerResponse(HttpStatusCode.NotFound, null, Description = "No distribution run with this id.")]
    public IHttpActionResult GetStatus([NSwag.Annotations.OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IStorageContext context, string runId)
    {
      if (context == null || string.IsNullOrEmpty(runId))
      {
        return BadRequest();
      }

      if (!_distributionStatus.TryGetValue(runId, out var status))
      {
        return NotFound();
      }

      return Ok(status);
    }

    /// <summary>
    /// Static so entries outlive the per-request controller instance; successful runs stay in it
    /// with Finished set, failed ones are removed.
    /// </summary>
    private static readonly Dictionary<string, DistributionStatus> _distributionStatus = new Dictionary<string, DistributionStatus>();

    static void Run(IContext context, Tasks tasks, string currentUserName, IUser currentUserEntity, Role currentRole, string runId)
    {

      // The service registrations and the task run happen inside a thread context created for this
      // background thread and disposed when the run returns.
      using (ThreadManager.CreateCurrentThreadContext())
      {
        // The request that started the run is gone on this thread, so fixed services hand the task
        // run the captured user, entity and role.
        ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(currentUserName, currentUserEntity));
        ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => currentRole));

        // The entry was made with the request, so progress is visible through its event log while
        // the run is in progress.
        var eventLog = _distributionStatus[runId].EventLog;

        var reportLog = new ReportLog();

        var message = string.Empty;
        // The event log and report log go in as a pair, and the event log is the same one
        // GetStatus returns while the run is in progress. The message filled in by ref is not read
        // afterwards.
        if (tasks.Run(context, ref message, (eventLog, reportLog), new AutomationRunOptions(true, true), null, null, null))
        {
          _distributionStatus[runId].Finished = true;
          return;
        }

        // After removal, GetStatus returns NotFound for this id, the same as for an id that never
        // existed.
        _ = DictionaryUtility.TryRemove(_distributionStatus, runId);
      }
    }
  }
}
