/*
 * Reads and stores raw file bytes through a file protocol, chosen by key from the context's
 * FileProtocols settings and defaulting to "Storage". GetById resolves the protocol, fetches the
 * bytes by id and maps a null result to 404; any exception is logged and turned into 400. Post
 * checks its input in a fixed order (non-empty content, a parseable mime type, a known extension
 * for it, a supported protocol key, then the content checks), and only after all pass does it
 * store the file under a new GUID-based name. It returns the stored file's key, content type,
 * owner key and location.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using NSwag.Annotations;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.Binders.Api;
using Evvitor.Web.Models;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// Files API
    /// </summary>
    [RoutePrefix("{storagecollection}/{tenant}/_api/v1/file")]
    [JsonConfiguration]
    [OpenApiTag("File Api (Version 1)", Description = "By using this API you can get, create, update and delete files in Evvitor.", AddToDocument = true)]
    public class FileV1Controller : ApiController
    {
        /// <summary>
        /// Gets a file.
        /// </summary>
        [Route("{id}")]
        [HttpGet]
        [SwaggerResponse(HttpStatusCode.OK, typeof(FileUploadResponse), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid file or protocol key.")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "File not found.")]
        public IHttpActionResult GetById([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, string  id, [FromUri]string fileProtocolKey = "Storage")
        {
            // The try covers the protocol lookup as well as the read, so any exception from either
            // is logged and reported as the same 400 message.
            try
            {
                var providedFileProtocols = context.FileProtocols;
                // An unknown protocol key is a client error and gives 400, not 404.
                if (!(providedFileProtocols.Settings.TryGetValue(fileProtocolKey, out FileProtocolSetting fileProtocol)))
                {
                    return BadRequest("file protocol key not supported");
                }

                // A protocol instance is obtained from the setting for this context on each call.
                var file = fileProtocol.GetInstance(context).GetAsBytes(id);

                // Only a null result counts as not found.
                if (file == null)
                {
                    return NotFound();
                }

                return Ok(file);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return BadRequest("File could not be retrieved.");
            }
        }


        /// <summary>
        /// Uploads a file.
        /// </summary>
        [Route("")]
        [HttpPost]
        [SwaggerResponse(HttpStatusCode.OK, typeof(FileUploadResponse), Description = "OK.")]
        [SwaggerResponse(HttpStatusCode.BadRequest, null, Description = "Invalid file or protocol key.")]
        public IHttpActionResult Post([OpenApiIgnore][ModelBinder(typeof(ApiContextBinder))] IContext context, [RawBody]byte[] fileContent, [FromUri]string mimeType, [FromUri]string fileProtocolKey = "Storage")
        {
            var file = fileContent;
            // An empty body is rejected before the mime type or protocol is looked at.
            if (file.Length == 0)
            {
                return BadRequest("file has length equal zero");
            }

            var mimeTypeUri = mimeType;
            if (string.IsNullOrEmpty(mimeTypeUri))
            {
                return BadRequest("mime type is empty");
            }

            // The mime type must parse as a media type header value, and its MediaType part is
            // what gets stored as the content type below.
            var contentTypeHeader = new MediaTypeHeaderValue(mimeTypeUri);
            if (string.IsNullOrEmpty(contentTypeHeader.MediaType))
            {
                return BadRequest("mime type is invalid");
            }

            // The extension is looked up from the raw query value. A mime type with no known
            // extension is rejected as unsupported even when it parses.
            var fileExtension = MimeTypeUtility.FindExtension(mimeTypeUri);
            if (string.IsNullOrEmpty(fileExtension))
            {
                return BadRequest("mime type is not supported");
            }

            // The protocol key is checked only after the mime type has passed, so a request with
            // both wrong reports the mime type problem.
            var providedFileProtocols = context.FileProtocols;
            if (!(providedFileProtocols.Settings.TryGetValue(fileProtocolKey, out FileProtocolSetting fileProtocol)))
            {
                return BadRequest("file protocol key not supported");
            }

            // The upload is refused if CheckFile fails or if the content is detected as
            // executable.
            if (!FileSecurityUtility.CheckFile(file) || FileSecurityUtility.CheckIfFileIsExecutable(file))
            {
                return BadRequest("file has invalid content");
            }

            // Only the storage call is wrapped, so the validation failures above keep their
            // specific messages.
            try
            {
                // The stored name never comes from the client. It is a fresh GUID plus the
                // extension, for example "<guid>.pdf".
                var fileName = Guid.NewGuid().ToString();
                var fileProtocolFile = fileProtocol.GetInstance(context).Add(fileName + '.' + fileExtension, contentTypeHeader.MediaType, file);
                // A null result from Add and an exception from it both report the same "Upload
                // failed" message.
                if (fileProtocolFile is null)
                {
                    return BadRequest("Upload failed");
                }

                // The response echoes the protocol's values (key, content type, owner key and URI)
                // rather than the request's values.
                var fileModel = new FileUploadResponse { Id = fileProtocolFile.Key, ContentType = fileProtocolFile.ContentType, Owner = fileProtocolFile.Owner.Key, Location = fileProtocolFile.Uri };

                return Ok(fileModel);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
                return BadRequest("Upload failed");
            }
        }
    }
}
