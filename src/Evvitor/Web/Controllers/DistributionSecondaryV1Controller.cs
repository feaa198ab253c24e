/*
 * Accepts a multipart distribution request, creates a working folder under the cache file protocol
 * and queues the import tasks from the request to run in the background, answering at once with
 * 202 and a status Location. The static dictionary keyed by working-folder id links the request
 * and the background run. Distribute adds a fresh DistributionStatus before queuing. Run then
 * writes into that status's event log and either marks it finished with links to the produced
 * files or removes it when the tasks fail. Run registers the captured user, context and role as
 * services, because it runs outside the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Automation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Serialization.Distribution;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web;
using Evvitor.Web.Binders.Api;
using Evvitor.Base.Framework.Exceptions;
using Newtonsoft.Json;
using Evvitor.Web.Models;
using Evvitor.Web.Helpers;

namespace Evvitor.Web.Controllers
{
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/distribution/secondary")]
    [JsonConfiguration]
    [OpenApiTag("Distribution Secondary Api (Version 1)", Description = "Used for Distribution in Evvitor Business Manager.", AddToDocument = true)]
    [OpenApiTag("SymbioworldInternalApi", AddToDocument = false)]
    public partial class DistributionSecondaryV1Controller : ApiController
    {
        /// <summary>
        /// One status per working-folder id, shared by every request and background run. Distribute
        /// creates each entry, and Run updates or removes it.
        /// </summary>
        private static readonly Dictionary<string, DistributionStatus> _finishedPulledDistributionExports = new Dictionary<string, DistributionStatus>();

        
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.Accepted, null, Description = "Distribution in progress. Check the resource provided in the location header to get the status of the creation process.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid request.")]
        public async System.Threading.Tasks.Task<HttpResponseMessage> Distribute([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IStorageContext context)
        {
            try
            {
                string folder = CreateWorkingFolder(context, out var folderId);

                var contentDispositionToken = this.Request.Content == null ? null : this.Request.Content.Headers.ContentDisposition;
                // The request content must carry a content disposition named exactly as the token
                // part; otherwise the request is rejected with 400 before the multipart body is
                // read.
                if (contentDispositionToken == null || contentDispositionToken.Name != "evvitor-distribution-token")
                {
                    return new HttpResponseMessage(HttpStatusCode.BadRequest) { ReasonPhrase = "Missing distribution token." };
                }

                // Buffers every multipart part in memory, so the tasks part can be chosen below by
                // its header.
                var streamProvider = await this.Request.Content.ReadAsMultipartAsync<MultipartMemoryStreamProvider>(new MultipartMemoryStreamProvider());

                // The working folder already carries its protocol ("Cache://<id>"); the token part
                // holds the connection's token, which the connection authorize service has checked.
                var fullWorkingFolderName = folder;
                var workingFolderId = folderId;

                try
                {
                    // The import tasks come in the other part, as in the primary distribution.
                    Tasks tasks = ControllerHelpers.GetTasks(await streamProvider.Contents.First(c => c.Headers.ContentDisposition.Name != "evvitor-distribution-token").ReadAsStreamAsync());
                    // User name, user entity and role are read from the request context here, so
                    // Run can register them on its background thread.
                    string userName = context.Storage.CurrentUserName;
                    IUser userEntity = context.Storage.CurrentUserEntity;
                    Role role = context.CurrentRole;

                    // The status is there from now on, so the caller finds the run while it waits to start.
                    _finishedPulledDistributionExports[workingFolderId] = new DistributionStatus { EventLog = new TaskEventLog(null) };
                    // Queuing returns without waiting; the run proceeds after this method has
                    // answered. The work item is labelled with the folder id.
                    TaskExtensions.QueueBackgroundWorkItem(
                        _ => Run(context, tasks, fullWorkingFolderName, workingFolderId, userName, userEntity, role),
                        new QueueBackgroundWorkParams($"POST: {Request.RequestUri}", userName, $"PullDistribution-{workingFolderId}", $"Idle tasks count ({TaskExtensions.GetCountIdle()})"));
                }
                catch (Exception e)
                {
                    // Any failure while reading the tasks or queuing removes the working folder
                    // first. The wrapped exception then reaches the outer catch, which answers
                    // 500.
                    context.Behaviours.FileSystemBehaviour.DeleteFolder(fullWorkingFolderName);
                    throw new BpmnSerializationException(@$"Failed to run import tasks for '{context.Name}' with message {e.Message}", e);
                }

                // The caller asks for the status at the Location after the Retry-After seconds.
                return new HttpResponseMessage(HttpStatusCode.Accepted) { Headers = { { "Location", $"{context.EvvitorWebApiBaseUrl?.TrimEnd('/') ?? ""}/v1/distribution/secondary/{workingFolderId}/status" }, { "Retry-After", "1" } }, ReasonPhrase = "Distribution in progress." };
            }
            catch (Exception exception)
            {
                // Every exception, including the wrapped one above, is logged and returned as 500
                // with its message in the reason phrase.
                exception.LogException();
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { ReasonPhrase = $"Distribution failed: {exception.Message}" };
            }
        }

        /// <summary>
        /// Background body of a distribution. The services it registers let the tasks see the
        /// requesting user, context and role. Its outcome is visible only through the shared status
        /// entry for workingFolderId.
        /// </summary>
        private static void Run(IContext context, Tasks tasks, string lastExportDownloadFolder, string workingFolderId, string currentUserName, IUser currentUserEntity, Role currentRole)
        {
            using (ThreadManager.CreateCurrentThreadContext())
            {
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(currentUserName, currentUserEntity));
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => currentRole));

                // The same TaskEventLog object held by the caller's status entry, so log entries
                // written by the tasks show there while the run is still going.
                var eventLog = _finishedPulledDistributionExports[workingFolderId].EventLog;
                var reportLog = new Evvitor.Base.Framework.FrameworkServices.Logging.ReportLog();

                // tasks.Run can replace lastExportDownloadFolder through ref with the folder
                // holding export output. A false result counts as failure.
                if (tasks.Run(context, ref lastExportDownloadFolder, (eventLog, reportLog), new AutomationRunOptions()))
                {
                    var links = new LinksValue();
                    if (!string.IsNullOrEmpty(lastExportDownloadFolder))
                    {
                        var cacheFiles = context.Behaviours.FileSystemBehaviour.GetFilesFromFolder(lastExportDownloadFolder);
                        foreach (var cacheFile in cacheFiles)
                        {
                            // Each file in that folder becomes a link carrying its owner, name and
                            // key, with a content type taken from its extension.
                            links.AddLink<IFileProtocol>(cacheFile.Owner, cacheFile.Name, cacheFile.Key, GetContentType(cacheFile.Name));
                        }
                    }

                    _finishedPulledDistributionExports[workingFolderId].Finished = true;

                    // Links is set only when at least one file was found, so a finished status may
                    // carry no links.
                    if (links.Links.IsNotEmpty())
                    {
                        _finishedPulledDistributionExports[workingFolderId].Links = links;
                    }
                }
                else
                {
                    // On failure the entry is removed, so the status id no longer resolves.
                    _finishedPulledDistributionExports.TryRemove(workingFolderId);
                }
            }
        }

        /// <summary>
        /// Reads the "Content Type" value of the extension's key under the Windows registry root
        /// HKEY_CLASSES_ROOT. For example, a ".pdf" key whose value is "application/pdf" gives that
        /// type. A missing key, a missing value or any exception (which is logged) leaves
        /// application/octet-stream.
        /// </summary>
        private static string GetContentType(string fileName)
        {
            var type = "application/octet-stream";

            try
            {
                // Lowercased, so "REPORT.PDF" is looked up as ".pdf".
                var ext = System.IO.Path.GetExtension(fileName).ToLower();
                var regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);
                if (regKey != null && regKey.GetValue("Content Type") != null)
                {
                    type = regKey.GetValue("Content Type").ToString();
                }
            }
            catch (System.Exception ex)
            {
                ex.LogException();
            }

            return type;
        }


        /// <summary>
        /// When the protocol exists and can add, folderId gets a new id even if CreateFolder then
        /// fails. In that case the method still returns null, so a non-empty id does not mean a
        /// folder exists.
        /// </summary>
        private string CreateWorkingFolder(IContext context, out string folderId)
        {
            // By default workingfolder is located in cache.
            folderId = string.Empty;

            if (context.FileProtocols.TryGetProtocol("Cache", out var cacheFileProtocol) && cacheFileProtocol.CanAdd)
            {
                folderId = Guid.NewGuid().ToString("N");
                if (cacheFileProtocol.CreateFolder(folderId))
                {
                    return @"Cache://" + folderId;
                }
            }

            return null;
        }
    }
}
