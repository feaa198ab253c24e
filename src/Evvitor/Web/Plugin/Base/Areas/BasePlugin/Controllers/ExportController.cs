/*
 * Serves the export workflow in two requests. ExpandSelection parses a selection from the request
 * parameters and optional body, writes it out as an XML download whose entries point back at
 * GetRawFileContent, and stores the selection's containment test and cultures on
 * WebApplication.Current for later requests to read. GetRawFileContent then streams a file by
 * path, but only after GetExportFilePath confirms that the path resolves inside the export
 * subfolder.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers {
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Web.Http;
    using System.Web.Mvc;
    using System.Web.SessionState;

    using Evvitor.Base.WebUtilities;
    using Evvitor.Base.WebUtilities.Selection;

    [SessionState(SessionStateBehavior.ReadOnly)]
    public class ExportController : Controller {
        #region Public Methods and Operators

        [OutputCache(Duration = 0)]
        public ActionResult ExpandSelection() {
            try {
                var memStream = new MemoryStream();
                var writer = new StreamWriter(memStream);

                if (WebApplication.Current.StorageContext.IsValid) {
                    // An empty body is passed as null, so ReadSelection works from Request.Params
                    // alone.
                    var rawStream = Request.TotalBytes > 0 ? Request.InputStream : null;
                    var requestSelection = Selection.ReadSelection(Request.Params, rawStream, true);
                    // The {path} placeholder in the template makes each written request link to
                    // GetRawFileContent below.
                    requestSelection.WriteSelectionRequests(writer, "BasePlugin/Export/GetRawFileContent?path={path}", WebApplication.ExportSubFolderName);

                    // This state is shared application-wide, not per response, so it outlives this
                    // request.
                    WebApplication.Current.SelectionContainment = new SelectionContainment(requestSelection.IsInSelection);
                    WebApplication.Current.SelectedCultures = new System.Collections.Generic.List<System.Globalization.CultureInfo>(requestSelection.Cultures);
                }
                else {
                    // This is thrown inside the try, so the catch below logs it and replaces it
                    // with status 500.
                    throw new HttpResponseException(HttpStatusCode.BadRequest);
                }

                // Flush moves the writer's buffered text into memStream, and the rewind makes File
                // send it from the first byte; without these steps the download could be empty or
                // cut short.
                writer.Flush();
                memStream.Seek(0, SeekOrigin.Begin);
                return this.File(memStream, "text/xml", "selection.xml");
            }
            catch (Exception e) {
                WebApplication.Current.EventLog.LogEvent(this.GetType(), TraceEventType.Warning, 0, "{0}", e.Message);
                WebApplication.Current.EventLog.LogEvent(this.GetType(), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
                throw new HttpResponseException(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Any exception, including the NotFound raised by the path check, is logged and surfaces
        /// as status 500.
        /// </summary>
        public ActionResult GetRawFileContent(string path) {
            try {
                var serverPath = this.GetExportFilePath(path);

                return this.File(serverPath, "application/octet-stream");
            }
            catch (Exception e) {
                WebApplication.Current.EventLog.LogEvent(this.GetType(), TraceEventType.Warning, 0, "{0}", e.Message);
                WebApplication.Current.EventLog.LogEvent(this.GetType(), TraceEventType.Verbose, 0, "{0}", e.StackTrace);
                throw new HttpResponseException(HttpStatusCode.InternalServerError);
            }
        }
        #endregion

        private string GetExportFilePath(string path) {
            var baseFolder = Path.GetFullPath(this.Server.MapPath("~/" + WebApplication.ExportSubFolderName));
            var fullPath = Path.GetFullPath(this.Server.MapPath(path));
            // The trailing separator stops a sibling folder sharing the name's start from
            // matching, e.g. base D:\web\out gives prefix D:\web\out\, so D:\web\outer\a.zip is
            // rejected.
            var prefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;

            // Both sides have been passed through GetFullPath, so segments like ".." are resolved
            // before the case-insensitive comparison.
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            return fullPath;
        }
    }
}
