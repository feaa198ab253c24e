/*
 * Serves client resources: generated square badge images, the compiled client script, CSS and Java
 * script bundles, embedded font files, diagram editor resources, resources embedded in plugin
 * assemblies and the readme view. Every action is output-cached for 86400 seconds (one day) on
 * both server and client. The compilationId parameter is never read in the bodies; it only
 * separates cache entries so that a new compilation gets fresh URLs. The bundled files come from
 * WebApplication.Current.GetClientProcessor(), and the font files come from statically imported
 * Evvitor.Base.Resources members.
 */
using System;
using System.Drawing;
using System.Web.Mvc;
using System.Web.SessionState;
using static Evvitor.Base.Resources;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.PluginManagement;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Web.Models;

namespace Evvitor.Web.Controllers
{
    [SessionState(SessionStateBehavior.ReadOnly)]
    public class ResourcesController : Controller, IPublicController
    {
        /// <summary>
        /// Passed to ColorTranslator.FromHtml unchanged as a named color, while any other render
        /// value is treated as hex digits.
        /// </summary>
        private const string HTML_TRANSPARENT = "transparent";

        /// <summary>
        /// Cache entries are keyed by id and size only, so render does not separate them.
        /// </summary>
        [HttpGet]
        [OutputCache(Duration = 86400, VaryByParam = "id;size", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult AutoImage(string id, string render, int size = 31)
        {
            // For example, render "ff0000" becomes "#ff0000", while a blank value or "transparent"
            // stays "transparent".
            var realRender = string.IsNullOrWhiteSpace(render) || HTML_TRANSPARENT == render
                ? HTML_TRANSPARENT : $"#{render}";
            // Draws a square of size pixels (31 by default) filled with the color, with id
            // centered in white 13-pixel Arial on top.
            using (var bitmap = new Bitmap(size, size))
            {
                using (StringFormat strForm = new StringFormat())
                {
                    strForm.Alignment = StringAlignment.Center;
                    strForm.LineAlignment = StringAlignment.Center;
                    var gfx = Graphics.FromImage(bitmap);
                    gfx.FillRectangle(new SolidBrush(ColorTranslator.FromHtml(realRender)), 0, 0, size, size);
                    gfx.DrawString(id, new Font("Arial", 13, FontStyle.Regular, GraphicsUnit.Pixel), Brushes.White,
                        new RectangleF(0, 0, size, size), strForm);
                    var imgconv = new ImageConverter();
                    // ImageConverter turns the bitmap into a byte array, which is returned with
                    // the image/png content type.
                    var imgbyte = (byte[])imgconv.ConvertTo(bitmap, typeof(byte[]));
                    return File(imgbyte, "image/png");
                }
            }
        }

        [HttpGet]
        [Compression]
        [OutputCache(Duration = 86400, VaryByParam = "compilationId", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult Client(string compilationId)
        {
            // Returns the processor's current client script whatever compilationId is given.
            return File(WebApplication.Current.GetClientProcessor().ClientFile, "text/javascript");
        }

        [HttpGet]
        [Compression]
        [OutputCache(Duration = 86400, VaryByParam = "id;compilationId", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult CssFile(string id, string compilationId)
        {
            // Known font file names are matched case-insensitively and served from embedded
            // resources before the numeric CSS path is tried, because Fonts routes its requests
            // through this method.
            if ("ui-grid.eot".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(ui_grid_eot, "application/vnd.ms-fontobject");
            }
            if ("ui-grid.svg".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(ui_grid_svg, "application/image/svg+xml");
            }
            if ("ui-grid.ttf".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(ui_grid_ttf, "application/font-ttf");
            }
            if ("ui-grid.woff".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(ui_grid_woff, "application/font-woff");
            }
            if ("glyphicons-halflings-regular.eot".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(glyphicons_halflings_regular_eot, "application/vnd.ms-fontobject");
            }
            if ("glyphicons-halflings-regular.svg".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(glyphicons_halflings_regular_svg, "application/image/svg+xml");
            }
            if ("glyphicons-halflings-regular.ttf".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(glyphicons_halflings_regular_ttf, "application/font-ttf");
            }
            if ("glyphicons-halflings-regular.woff".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(glyphicons_halflings_regular_woff, "application/font-woff");
            }
            if ("glyphicons-halflings-regular.woff2".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(glyphicons_halflings_regular_woff2, "application/font-woff2");
            }
            if ("fontawesome-webfont.eot".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(fontawesome_webfont_eot, "application/vnd.ms-fontobject");
            }
            if ("fontawesome-webfont.svg".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(fontawesome_webfont_svg, "application/image/svg+xml");
            }
            if ("fontawesome-webfont.ttf".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(fontawesome_webfont_ttf, "application/font-ttf");
            }
            if ("fontawesome-webfont.woff".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(fontawesome_webfont_woff, "application/font-woff");
            }
            if ("fontawesome-webfont.woff2".Equals(id, StringComparison.InvariantCultureIgnoreCase))
            {
                return File(fontawesome_webfont_woff2, "application/font-woff2");
            }
            // Any other id must parse as an integer index into the processor's CssFile collection,
            // so "0" serves the first bundle; a non-numeric id gives 404.
            int cssFileIndex;
            return int.TryParse(id, out cssFileIndex)
                ? File(WebApplication.Current.GetClientProcessor().CssFile[cssFileIndex], "text/css")
                : (ActionResult)HttpNotFound();
        }

        [HttpGet]
        [Compression]
        [OutputCache(Duration = 86400, VaryByParam = "id;compilationId", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult DiagramEditorResources(string id, string compilationId)
        {
            // Only "_de", in any case, selects the grapheditor_de resource; every other id, null
            // included, returns grapheditor.
            return string.Equals(id, "_de", StringComparison.OrdinalIgnoreCase)
                ? Content(grapheditor_de)
                : Content(grapheditor);
        }

        [HttpGet]
        [Compression]
        [OutputCache(Duration = 86400, VaryByParam = "id;compilationId", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult Fonts(string id, string compilationId)
        {
            // Adds a wildcard CORS header, then reuses CssFile, so the same font and CSS resources
            // become loadable from other origins.
            Response.AddHeader("Access-Control-Allow-Origin", "*");
            return CssFile(id, compilationId);
        }

        [HttpGet]
        [Compression]
        [OutputCache(Duration = 86400, VaryByParam = "compilationId", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult JavaFile(string compilationId)
        {
            return File(WebApplication.Current.GetClientProcessor().JavaFile, "application/x-javascript");
        }

        [HttpGet]
        [Compression]
        [OutputCache(Duration = 86400, Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult PluginResources(string id, string name)
        {
            // Looks up the plugin by id and reads the manifest resource called name from the
            // assembly that defines the plugin's type; the MIME type is derived from name, and any
            // failed lookup ends in 404.
            var plugin = WebPluginManager.Current.GetPlugin(id);
            if (plugin != null)
            {
                var type = plugin.GetType();
                if (type != null)
                {
                    // GetManifestResourceStream matches the resource name exactly, including case.
                    var stream = type.Assembly.GetManifestResourceStream(name);
                    if (stream != null)
                    {
                        return File(stream, MimeTypeUtility.GetMIMEType(name, null));
                    }
                }
            }
            return new HttpStatusCodeResult(System.Net.HttpStatusCode.NotFound);
        }

        /// <summary>
        /// No query parameter varies the cache; entries vary only by the custom key LoggedUserName.
        /// </summary>
        [HttpGet]
        [Compression]
        [OutputCache(Duration = 86400, VaryByParam = "", VaryByCustom = "LoggedUserName", Location = System.Web.UI.OutputCacheLocation.ServerAndClient)]
        public ActionResult Readme()
        {
            return View(new ReadmeModel());
        }
    }
}
