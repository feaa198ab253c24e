/*
 * Supports plugin runs. CreatePluginSelection turns a semicolon-separated list of origin keys into
 * distinct entities. ModifySettings rewrites plugin settings XML so that download and upload path
 * settings point at folders named by folderGuid under the site root. Downloads lists the files in
 * downloads/<folderGuid> as links to Download, which sends one file back as an attachment. Both
 * actions resolve the requested path and check it with IsWithinFolder, answering 404 when the path
 * leaves the downloads folder.
 */
namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    using global::Evvitor.Base.Framework;
    using global::Evvitor.Base.Framework.Configuration;
    using global::Evvitor.Base.WebUtilities;
    using global::Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
    using global::Evvitor.Web.Plugin.Base.Services;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.SessionState;

    /// <summary>
    /// ReadOnly session state lets requests read the session without taking the exclusive session
    /// lock, so parallel requests from one user are not serialized.
    /// </summary>
    [SessionState(SessionStateBehavior.ReadOnly)]
    public class PluginController : Controller
    {
        /// <summary>
        /// Each id goes through the storage's origin-key lookup, and ids that resolve to nothing
        /// are skipped. A shape is replaced by its Item, and an entity already in the list is not
        /// added again, so first-seen order is kept. Null or empty input gives an empty list.
        /// </summary>
        public static IEnumerable<IEntity> CreatePluginSelection(string idList)
        {
            List<IEntity> modelList = new List<IEntity>();

            if (!string.IsNullOrEmpty(idList))
            {
                string[] idArray = idList.Split(';');
                foreach (string id in idArray)
                {
                    var key = WebApplication.Current.StorageContext.Storage.GetPrimaryKeyByOriginKey(id);
                    var entity = key?.Load() as IEntity;
                    if (entity is IShape shape)
                    {
                        entity = shape.Item;
                    }
                    if ((entity != null) && (modelList.Contains(entity) == false))
                    {
                        modelList.Add(entity);
                    }
                }
            }

            return modelList;
        }

        /// <summary>
        /// Parses the settings XML and resolves each setting's web handling type. It then
        /// serializes the rebuilt collection back through the same builder, under a Settings root
        /// element.
        /// </summary>
        public static string ModifySettings(string settings, string folderGuid, IEventLog eventLog, HttpServerUtilityBase server)
        {
            SettingsBuilder builder = new SettingsBuilder();
            builder.FromXml(settings);
            SettingCollection sc = builder.ToSettingCollection();

            Dictionary<string, Setting> settingNames = new Dictionary<string, Setting>();
            SettingCollection newSc = new SettingCollection();

            foreach (Setting setting in sc)
            {
                SettingType.WebHandlingType handlingType = setting.GetSettingType().GetWebHandlingType(eventLog);

                // handle download path
                string directoryPath = string.Empty;
                // Download and upload paths are both rebased to a folder named by folderGuid, so
                // folderGuid abc becomes the physical path of ~/downloads/abc or ~/uploads/abc.
                // CreateDirectory does nothing if the folder already exists, so repeated calls are
                // harmless.
                if (handlingType == SettingType.WebHandlingType.DownloadPath)
                {
                    directoryPath = "downloads/" + folderGuid;
                    var path = server.MapPath("~/" + directoryPath);
                    Directory.CreateDirectory(path);
                    // The setting now holds the absolute server path rather than the relative one.
                    setting.Value = path;
                }

                // handle upload path
                else if (handlingType == SettingType.WebHandlingType.UploadPath)
                {
                    directoryPath = "uploads/" + folderGuid;
                    var path = server.MapPath("~/" + directoryPath);
                    Directory.CreateDirectory(path);
                    setting.Value = path;
                }

                if (!settingNames.ContainsKey(setting.Name))
                {
                    newSc.AddSetting(setting);
                }
            }

            SettingCollection settingCollection = newSc;
            builder.FromSettingCollection(settingCollection);
            return builder.ToXml("Settings");
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Download(string folderGuid, string id, string extension)
        {
            // Put header outlining the original content. A file without an extension is listed
            // with an empty extension and keeps its bare name.
            string fileName = string.IsNullOrEmpty(extension) ? id : string.Format("{0}.{1}", id, extension);
            // An attachment disposition makes the browser save the file under fileName instead of
            // rendering it.
            Response.AppendHeader("Content-Disposition",
                string.Format("attachment; filename={0}", fileName));
            Response.AppendHeader("Public-Extension", "http://schemas.microsoft.com/repl-2");
            // With noopen, Internet Explorer offers only to save the file, not to open it in the
            // site's context. With nosniff, browsers keep the declared MIME type instead of
            // guessing one.
            Response.AppendHeader("X-Download-Options", "noopen");
            Response.AppendHeader("X-Content-Type-Options", "nosniff");
            var filePath = Server.MapPath("~/" + "downloads");
            // GetFullPath collapses segments such as "..", so an id like ../../web resolves to a
            // path outside downloads, and the check below rejects it.
            var fullPath = Path.GetFullPath(Path.Combine(filePath, folderGuid, fileName));
            if (!IsWithinFolder(filePath, fullPath))
            {
                return HttpNotFound();
            }
            return File(fullPath, MimeTypeUtility.GetMIMEType(fileName));
        }

        /// <summary>
        /// Both paths are normalized and stripped of trailing separators. The path counts as inside
        /// when it equals the base or starts with the base plus a separator, compared
        /// case-insensitively. The separator matters: with base C:\site\downloads,
        /// C:\site\downloads2\x fails while C:\site\downloads\abc passes.
        /// </summary>
        internal static bool IsWithinFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        [OutputCache(CacheProfile = "NoCache")]
        public ActionResult Downloads(string folderGuid, string pluginName)
        {
            var dir = @"downloads/" + folderGuid;
            var dirPath = Server.MapPath("~/" + dir);
            // folderGuid comes from the request, so the resolved folder is checked against the
            // downloads folder before anything is listed.
            if (!IsWithinFolder(Server.MapPath("~/" + "downloads"), dirPath))
            {
                return HttpNotFound();
            }
            var d = new DirectoryInfo(dirPath);
            var files = d.GetFiles("*.*");
            var downloads = new List<Tuple<string, string>>();
            foreach (var file in files)
            {
                // Each link splits the file name back into id and extension for Download.
                // Substring(1) drops the leading dot, so "report.xlsx" gives id "report" and
                // extension "xlsx"; a file without an extension gets an empty one.
                var item = Tuple.Create(file.Name, Url.Action("Download", new { id = Path.GetFileNameWithoutExtension(file.Name), extension = file.Extension.Length > 0 ? file.Extension.Substring(1) : string.Empty, folderGuid }));
                downloads.Add(item);
            }

            // Each tuple pairs the file name to display with the Download URL for that file.
            return View(new PluginDownloadModel(pluginName, folderGuid, downloads));
        }

        public ActionResult PreparePluginExecution()
        {
            return View();
        }
    }
}
