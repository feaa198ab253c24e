/*
 * Serves and accepts files through file protocols taken from the request context. Downloads look
 * up a protocol, load the file's metadata and bytes, and return them inline, as an attachment, or
 * through GetLargeFile when they are over 10^9 bytes. WebPackage opens a stored zip and returns
 * one entry by path. UploadFile checks that the target attribute can be written, then screens each
 * posted file: zip entries go through the extension whitelist and the executable check, and the
 * upload itself goes through the executable check. It then stores the file and records it as a
 * link on the attribute, all inside one transaction scope. Failures come back as serialized
 * OperationResult JSON, apart from WebPackage's 404 cases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.UI;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Resources = Evvitor.Base.Resources;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    /// <summary>
    /// Most actions take the context as a validatedContext parameter together with the
    /// CheckCurrentContext filter; UploadFile reads it from selection.Token instead.
    /// </summary>
    public class FileController : Controller
    {
        /// <summary>
        /// Extensions, with their leading dot, accepted for entries inside uploaded zip archives,
        /// compared case-insensitively; in this controller only the archive scan reads this list.
        /// </summary>
        private static readonly List<string> whiteList = new List<string> { ".htm", ".html", ".xhtml", ".js", ".css", ".jpg", ".jpeg", ".png", ".svg", ".gif", ".ico", ".ttf", ".otf", ".fnt", ".pdf", ".json", ".xml", ".txt", ".doc", ".docx", ".dot", ".dotx", ".xls", ".xlsx", ".xlt", ".xltx", ".ppt", ".pptx", ".pot", ".potx", ".pps", ".ppsx" };
        /// <summary>
        /// Threshold in bytes (10^9, decimal, not 2^30) above which GetFile hands the response to
        /// GetLargeFile.
        /// </summary>
        private const int LARGE_FILE_LIMIT = 1000000000; // 1 GB

        /// <summary>
        /// Determines whether the specified file name is excutable.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="content">The content of the stream of the file.</param>
        /// <param name="forbiddenFile">The forbiddenFile if the method returns true.</param>
        /// <returns>
        ///   <c>true</c> if the specified content is excutable; otherwise, <c>false</c>.
        /// </returns>
        private static bool CheckIfFileIsExecutable(string fileName, Stream content, out string forbiddenFile)
        {
            // An out parameter must be assigned on every path, so it starts empty and stays empty
            // when the content passes.
            forbiddenFile = string.Empty;

            if (FileSecurityUtility.CheckIfFileIsExecutable(content))
            {
                // Only the stream content is examined; the name is kept just so the caller can
                // report which file failed.
                forbiddenFile = fileName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updatings the zip archive.
        /// </summary>
        /// <param name="requestFile"> </param>
        /// <param name="forbiddenFile">The forbiddenFile if the method returns false.</param>
        /// <returns></returns>
        private static bool UpdatingZipArchive(HttpPostedFileBase requestFile, out string forbiddenFile)
        {
            var goodFile = true;
            forbiddenFile = string.Empty;
            // The whole upload is buffered in memory, sized by the length the request declares.
            byte[] byteArray = new byte[requestFile.ContentLength];
            requestFile.InputStream.Read(byteArray, 0, requestFile.ContentLength);

            var memStream = new MemoryStream();
            memStream.Write(byteArray, 0, byteArray.Length);

            // Update mode needs a seekable, writable stream, which the MemoryStream copy provides;
            // entries are only read here.
            using (var archive = new ZipArchive(memStream, ZipArchiveMode.Update))
            {
                foreach (var entry in archive.Entries)
                {
                    // An entry fails when the whitelist helper returns true (extension not
                    // allowed) or its content looks executable, and the first failure ends the
                    // scan. For example, setup.exe is rejected on its extension without being
                    // opened, while a.pdf goes on to the content check.
                    if (WhiteListItemsCheckingFromArchive(entry) || CheckIfFileIsExecutable(entry.ToString(), entry.Open(), out forbiddenFile))
                    {
                        // Set again here because the whitelist branch never assigns it;
                        // ZipArchiveEntry.ToString gives the entry's path within the archive.
                        forbiddenFile = entry.ToString();
                        goodFile = false;
                        break;
                    }
                }

                // The upload is rewound so the later checks in UploadFile read it from the first
                // byte; this also runs after a break.
                requestFile.InputStream.Seek(0, SeekOrigin.Begin);
                return goodFile;
            }
        }

        /// <summary>
        /// Items which are not in the white list.
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        private static bool WhiteListItemsCheckingFromArchive(ZipArchiveEntry entry)
        {
            // A return of true means the entry is rejected.
            var extension = Path.GetExtension(entry.FullName);
            // thumbs.db is let through by its name even though .db is not on the list.
            if (entry.Name.Equals("thumbs.db", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Entries with no extension also pass, including folder entries whose path ends in a
            // slash. For example, docs/readme passes, report.PDF passes because the match ignores
            // case, and tool.exe returns true.
            if (whiteList.Any(i => extension.Equals(i, StringComparison.OrdinalIgnoreCase)) || string.IsNullOrEmpty(extension))
            {
                return false;
            }

            return true;
        }

        [OutputCache(CacheProfile = "NoCache")]
        [Interfaces.Filters.CheckCurrentContext]
        public ActionResult Files(string id, Evvitor.Base.Framework.Services.ContextService.IContext validatedContext)
        {
            IFileProtocol fileProtocol;
            if (validatedContext.FileProtocols.TryGetProtocol(id, out fileProtocol))
            {
                // An empty sequence is passed to TryGet as the default for the GetAllFiles call,
                // and the result is marked Success.
                var result = new OperationDataResult<IEnumerable<IFileProtocolFile>>(fileProtocol.TryGet(f => f.GetAllFiles(), Enumerable.Empty<IFileProtocolFile>()), OperationResultType.Success);
                return result.SerializeToJson(Role.Administrator);
            }

            return new OperationResult(OperationResultType.Error).SerializeToJson(Role.Administrator);
        }

        [OutputCache(CacheProfile = "NoCache")]
        [Interfaces.Filters.CheckCurrentContext]
        public ActionResult GetFile(string id, string render, string extension, Evvitor.Base.Framework.Services.ContextService.IContext validatedContext)
        {
            // render selects the file service; when it is empty, the extension argument is used as
            // the service key.
            if (string.IsNullOrEmpty(render))
            {
                render = extension;
            }

            FileProtocolSetting setting;
            if (validatedContext.FileProtocols.Settings.TryGetValue(render, out setting))
            {
                var provider = setting.GetInstance();
                // There are two lookups: GetFile gives the name, content type and key, then
                // GetAsBytes loads the content by that key. Either lookup coming back null gives
                // the same not-found error.
                var file = provider.GetFile(id);

                if (file == null)
                {
                    return new OperationResult(OperationResultType.Error).AppendFormat(Resources.The_file_with_key_0_could_not_be_found_in_the_file_service, id).SerializeToJson(Role.Administrator);
                }

                // The MIME type comes from the file name, with the stored content type passed
                // along; isInline decides between display and download.
                var contentType = MimeTypeUtility.GetMIMEType(file.Name, out bool isInline, file.ContentType);

                var fileAsBytes = provider.GetAsBytes(file.Key);

                if (fileAsBytes == null)
                {
                    return new OperationResult(OperationResultType.Error).AppendFormat(Resources.The_file_with_key_0_could_not_be_found_in_the_file_service, id).SerializeToJson(Role.Administrator);
                }

                // The bytes are already fully loaded at this point; the large-file branch changes
                // only how the response is written.
                if (fileAsBytes.Length > LARGE_FILE_LIMIT)
                {
                    return GetLargeFile(file, contentType, fileAsBytes);
                }

                if (isInline)
                {
                    // With no download name there is no attachment disposition; the three-argument
                    // overload below sends the name as an attachment.
                    return File(fileAsBytes, contentType);
                }

                return File(fileAsBytes, contentType, file.Name);
            }

            return new OperationResult(OperationResultType.Error).AppendFormat(Resources.The_file_service_with_key_0_could_not_be_found, render).SerializeToJson(Role.Administrator);
        }

        [HttpPost]
        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult UploadFile(FacetViewSelection selection, string attributeName, string locator, string fileProtocol, string title, string oldLocator, string oldFileProtocol, string oldTitle, HttpPostedFileWrapper file = null)
        {
            var result = new OperationResult();
            var context = selection.Token.Context;
            var ds = selection.FacetView.DataSource;
            var proxy = ds.GetProxy(selection);
            if (proxy == null)
            {
                return result.SetType(OperationResultType.Error).SetMessage(Resources.OpResult_ActionCouldNotBePerformed).SerializeToJson(Role.Administrator);
            }

            // If the attribute has a property definition, only its read-only flags decide.
            // Otherwise the data source's read-only state and whether the primary entity can hold
            // the attribute decide.
            var property = ds.GetProperty(ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, proxy), attributeName);

            if (property != null)
            {
                // The upload is refused only when read-only is both set and enforced.
                if (property.IsReadOnlyEnforced && property.IsReadOnly)
                {
                    return result.SetType(OperationResultType.Error).SetMessage(Resources.OpResult_ActionCouldNotBePerformed).SerializeToJson(Role.Administrator);
                }
            }
            else if (ds.IsReadOnly(selection.Token, proxy) || !proxy.PrimaryEntity.IsAttributePossible(attributeName))
            {
                return result.SetType(OperationResultType.Error).SetMessage(Resources.OpResult_ActionCouldNotBePerformed).SerializeToJson(Role.Administrator);
            }

            context.FileProtocols.TryGetProtocol(fileProtocol, out IFileProtocol provider);
            context.FileProtocols.TryGetProtocol(oldFileProtocol, out IFileProtocol oldProvider);
            if (provider == null)
            {
                return result.SetType(OperationResultType.Error).SerializeToJson(selection.Token, Role.Administrator);
            }

            IFileProtocolFile mediaFile = null;
            try
            {
                // Only a protocol that can add files takes the upload path; every other path ends
                // in the error result at the end of the method.
                if (provider.CanAdd)
                {
                    // The caller's title is saved here because title is overwritten for each file.
                    var tempTitle = title;
                    var linkData = new List<LinkData>();
                    // Every store and link change for the request runs in one scope. Commit is
                    // reached only after every posted file has passed, and any early return leaves
                    // the scope without calling it.
                    using (var scope = new TransactionScope(context.Storage))
                    {
                        // This iterates Request.Files rather than the bound file parameter, so
                        // every posted file is handled.
                        for (var index = 0; index < Request.Files.Count; index++)
                        {
                            var forbiddenFile = string.Empty;
                            var requestFile = Request.Files[index];

                            // One file failing this check rejects the whole request.
                            if (!FileSecurityUtility.CheckFile(requestFile.InputStream))
                            {
                                return result.SetType(OperationResultType.Error).SetMessage(string.Format(Resources.OpResult_ForbiddenFile, requestFile.FileName)).SerializeToJson(Role.Administrator);
                            }

                            // A file counts as a zip when it has either zip content type or a .zip
                            // extension in any case.
                            var isZipArchive = requestFile.ContentType == "application/x-zip-compressed" || requestFile.ContentType == "application/zip" || string.Equals(Path.GetExtension(requestFile.FileName), ".zip", StringComparison.OrdinalIgnoreCase);
                            // && binds tighter than ||. A zip that fails the archive scan is
                            // rejected at once; otherwise the executable check runs on the upload
                            // itself, zip or not.
                            if (isZipArchive && !UpdatingZipArchive(requestFile, out forbiddenFile) || CheckIfFileIsExecutable(requestFile.FileName, requestFile.InputStream, out forbiddenFile))
                            {
                                return result.SetType(OperationResultType.Error).SetMessage(string.Format(Resources.OpResult_ForbiddenFile, forbiddenFile)).SerializeToJson(Role.Administrator);
                            }

                            // A null result skips the link handling for this file, and the loop
                            // carries on.
                            mediaFile = provider.Add(requestFile.FileName, requestFile.ContentType, requestFile.InputStream);
                            // For example, with no title, report.pdf gets the title report. With
                            // title Q1 and two files a.pdf and b.pdf, they become Q1 (a) and Q1
                            // (b). With one file, the given title is kept.
                            if (string.IsNullOrEmpty(tempTitle))
                            {
                                title = Path.GetFileNameWithoutExtension(requestFile.FileName);
                            }
                            else if (Request.Files.Count > 1)
                            {
                                title = tempTitle + " (" + Path.GetFileNameWithoutExtension(requestFile.FileName) + ")";
                            }

                            if (mediaFile != null)
                            {
                                // Starts from an empty LinksValue when the attribute holds none.
                                var links = proxy.GetAttributeValue(attributeName) as LinksValue ?? new LinksValue();

                                // Any non-empty old value means an existing link is replaced, and
                                // empty old values act as wildcards in the match. For example,
                                // oldLocator k1 alone picks the first link whose Locator is k1.
                                if (!string.IsNullOrEmpty(oldLocator) || !string.IsNullOrEmpty(oldFileProtocol) || !string.IsNullOrEmpty(oldTitle))
                                {
                                    var link = links.Links.FirstOrDefault(x => (string.IsNullOrEmpty(oldLocator) || oldLocator.Equals(x.Locator))
                                            && (string.IsNullOrEmpty(oldFileProtocol) || oldFileProtocol.Equals(x.FileProtocolKey))
                                            && (string.IsNullOrEmpty(oldTitle) || oldTitle.Equals(x.Title)));

                                    // The matched link gets the new title, the stored file's key
                                    // as its locator, and the new protocol key.
                                    links.UpdateLink(link, x =>
                                    {
                                        x.Title = title;
                                        x.Locator = mediaFile.Key;
                                        x.FileProtocolKey = fileProtocol;
                                        return x;
                                    });
                                }
                                else
                                {
                                    links.AddLink(provider, title, mediaFile.Key, mediaFile.ContentType);
                                }

                                proxy.SetAttributeValue(attributeName, links);
                                // The stored file's storage record is found by its origin key so
                                // that permissions can be redirected to it.
                                var fileMasterPrimaryKey = Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility.LoadByOriginKey<IFile>(proxy.Context.Storage, mediaFile.Key);

                                // The file gets a permission redirect to each master of the edited
                                // entity, or to the entity itself when it has none
                                // (DefaultIfEmpty).
                                if (fileMasterPrimaryKey != null)
                                    foreach (var referencedByMaster in context.Storage.GetPermissionRedirectMasters(proxy.PrimaryEntity.PrimaryKey).DefaultIfEmpty(proxy.PrimaryEntity.PrimaryKey))
                                        context.Storage.AddPermissionRedirect(fileMasterPrimaryKey.PrimaryKey, referencedByMaster);

                                // These are collected for the success response, so the client gets
                                // each new title, key and protocol.
                                linkData.Add(new LinkData(title, mediaFile.Key, fileProtocol));
                            }
                        }

                        scope.Commit();
                    }

                    return result.SetType(OperationResultType.Success).SerializeToJson(linkData, selection.Token);
                }

                if (provider != null && !string.IsNullOrWhiteSpace(locator))
                {
                    mediaFile = provider.GetFile(locator);
                }
            }
            catch (Exception e)
            {
                // Any exception from the checks, the archive read or storage is reported as a
                // forbidden-file error that carries the exception message.
                return result.SetType(OperationResultType.Error).SetMessage(string.Format(Resources.OpResult_ForbiddenFile, e.Message)).SerializeToJson(Role.Administrator);
            }

            return result.SetType(OperationResultType.Error).SerializeToJson(selection.Token, Role.Administrator);
        }

        /// <summary>
        /// Responses are cached for 86400 seconds (one day) on both server and client.
        /// </summary>
        [OutputCache(Duration = 86400, Location = OutputCacheLocation.ServerAndClient)]
        [Interfaces.Filters.CheckCurrentContext]
        public ActionResult WebPackage(string id, string render, string path, Evvitor.Base.Framework.Services.ContextService.IContext validatedContext)
        {
            FileProtocolSetting setting;
            if (!validatedContext.FileProtocols.Settings.TryGetValue(render, out setting))
            {
                return new OperationResult(OperationResultType.Error).AppendFormat(Resources.The_file_service_with_key_0_could_not_be_found, render).SerializeToJson(Role.Administrator);
            }

            var provider = setting.GetInstance();
            var file = provider.GetFile(id);

            if (file == null)
            {
                return new OperationResult(OperationResultType.Error).AppendFormat(Resources.The_file_with_key_0_could_not_be_found_in_the_file_service, id).SerializeToJson(Role.Administrator);
            }

            // The archive owns this stream and disposes it together with itself.
            var stream = provider.GetAsStream(file.Key);

            try
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                {
                    // A missing path gives 404 only after the archive has opened; an unreadable
                    // package also ends in 404, through the catch.
                    if (string.IsNullOrEmpty(path))
                    {
                        return HttpNotFound();
                    }

                    foreach (var entry in archive.Entries)
                    {
                        using (var entryStream = entry.Open())
                        {
                            // The first folder of the entry path is dropped before comparing. For
                            // example, site/css/app.css is matched by path css/app.css, while an
                            // entry with no slash is compared whole.
                            var fullName = entry.FullName.Contains('/') ? entry.FullName.Substring(entry.FullName.IndexOf('/') + 1) : entry.FullName;

                            // The comparison is ordinal and case-sensitive, and the first matching
                            // entry wins.
                            if (fullName.ToString().Equals(path))
                            {
                                return File(entryStream.ToByteArray(), MimeTypeUtility.GetMIMEType(entry.FullName));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                return HttpNotFound();
            }

            // Reached when no entry matched; it reuses the service-not-found message with the
            // render key.
            return new OperationResult(OperationResultType.Error).AppendFormat(Resources.The_file_service_with_key_0_could_not_be_found, render).SerializeToJson(Role.Administrator);
        }

        /// <summary>
        /// Gets a very large file as a fileStreamResult. This result is wrapped with a try catch so if the file is
        ///
        ///  unreadable an error result is returned rather than crashing the application
        ///
        /// </summary>
        ///
        /// <param name="file">   The file. </param>
        /// <param name="contentType">   Type of the content. </param>
        /// <param name="fileAsBytes">    The file as bytes. </param>
        ///
        /// <returns>   An ActionResult. </returns>
        private ActionResult GetLargeFile(IFileProtocolFile file, string contentType, byte[] fileAsBytes)
        {
            try
            {
                // Allow the file to be read in a streaming fashion
                Response.Clear();
                // With buffering off, output goes to the client as it is written instead of being
                // held until the response completes.
                Response.Buffer = false;
                Response.BufferOutput = false;
                // Forces a download under the stored name, whatever the inline decision in GetFile
                // was.
                Response.AddHeader("Content-Disposition", $"attachment; filename={file.Name}");
                var memStream = new MemoryStream(fileAsBytes);
                return new FileStreamResult(memStream, contentType);
            }
            catch (Exception)
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed).SerializeToJson(Role.Administrator);
            }
        }

        /// <summary>
        /// Holds the title, locator and protocol key of one stored upload, returned in UploadFile's
        /// success result; the setters are internal.
        /// </summary>
        public class LinkData
        {
            public LinkData(string title, string locator, string fileProtocol)
            {
                Title = title;
                Locator = locator;
                FileProtocol = fileProtocol;
            }

            public string FileProtocol { get; internal set; }

            public string Locator { get; internal set; }
            
            public string Title { get; internal set; }
        }
    }
}
