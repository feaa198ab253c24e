/*
 * Serves the administration area: an index page of link tiles, configuration apply views, log
 * viewing, session debug switches and a JSON description of the current storage collection and
 * tenant. Every action except the private GetTiles helper requires the Administrator role through
 * UserInRole. The log actions also check administrative access through the user service and answer
 * 404 when it fails. Index adds fixed tiles, then calls GetTiles once for facets without a group
 * key and once per distinct group key from the current rule set. ApplyConfiguration shows the
 * configuration template, and ApplyConfigurationToStorage loads it into storage and resets the web
 * application; both are guarded by the same storage context check.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Rendering;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Binders;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Interfaces.Filters;
using Evvitor.Web.Interfaces.TileModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Controllers
{
    /// <summary>
    /// This is the admin controller.
    /// </summary>
    [SessionState(System.Web.SessionState.SessionStateBehavior.ReadOnly)]
    public class AdminController : Controller
    {
        // GET: Admin
        /// <summary>
        /// Views the app domain of the current application
        /// </summary>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public ActionResult AppDomain()
        {
            // The view model is the running process's current AppDomain object itself.
            return View(System.AppDomain.CurrentDomain);
        }

        /// <summary>
        /// Gets an action result that is applying a configuration.
        /// </summary>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public ActionResult ApplyConfiguration()
        {
            var webApplication = WebApplication.Current;
            var context = webApplication.StorageContext;

            // The view is shown only when a storage context exists, is valid and yields a
            // configuration template from its storage; any failed step redirects to the
            // CannotApplyConfigurationError page with a route back to Index.
            if (context is null || !(context.IsValid) || !(StorageUtility.TryGetEvvitorConfigurationTemplate(context.Storage, out var template)))
            {
                return ControllerUtility.RedirectToError(ControllerContext, "CannotApplyConfigurationError", new { action = nameof(Index) }, "Administration");
            }

            return View(template);
        }

        /// <summary>
        /// Applies the configuration to storage.
        /// </summary>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public System.Web.Mvc.JsonResult ApplyConfigurationToStorage()
        {
            var webApplication = WebApplication.Current;
            var context = webApplication.StorageContext;

            // Same precondition as ApplyConfiguration, but a failure is reported as a JSON success
            // flag of false instead of a redirect.
            if (context is null || !(context.IsValid) || !(StorageUtility.TryGetEvvitorConfigurationTemplate(context.Storage, out var template)))
            {
                return Json(new { success = false }, JsonRequestBehavior.AllowGet);
            }

            try
            {
                // IgnoreStorageHash is the only option set; every other LoadTemplateContentOptions
                // member keeps its default.
                var loadTemplateContentOptions = new Evvitor.Base.Framework.FrameworkServices.Utilities.LoadTemplateContentOptions
                {
                    IgnoreStorageHash = true
                };

                // Storage metadata is passed only when the context also implements
                // IStorageContext; otherwise null is passed.
                EvvitorConfigurationTemplateUtility.LoadTemplateContent(template, context.BaseContext, context.Storage, context is Evvitor.Base.Framework.Services.ContextService.IStorageContext storageContext ? storageContext.StorageMetaData : null, loadTemplateContentOptions);

                // Reset runs only after the load completes without throwing; an exception from
                // either call is caught below and reported as success false, with no detail
                // returned.
                webApplication.Reset();
            }
            catch (Exception)
            {
                return Json(new { success = false }, JsonRequestBehavior.AllowGet);
            }

            // AllowGet is needed because MVC refuses to return JSON to GET requests by default,
            // and this action has no verb restriction.
            return Json(new { success = true }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Gets the content
        /// </summary>
        /// <param name="validatedContext"></param>
        /// <returns></returns>
        [CheckCurrentContext]
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        [OutputCache(CacheProfile = "NoCache")]
        public JsonResult Content(IContext validatedContext)
        {
            // Chooses one of three response shapes, comparing names case-insensitively: tenant
            // _admin with collection _sysadmin lists all storage collections; tenant _admin in any
            // other collection lists that collection's tenants; any other tenant returns only the
            // current names and the data URL.
            if (string.Equals(WebApplication.CurrentTenant, "_admin", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(WebApplication.CurrentStorageCollection, "_sysadmin", StringComparison.OrdinalIgnoreCase))
                {
                    // Each collection URL starts from the request URL with only its path replaced
                    // by the route for that collection id, so the request's scheme, host and port
                    // are kept.
                    return Json(new { currentStorageCollection = "_sysadmin", tenant = "_admin", dataUrl = new UriBuilder(Request.Url) { Path = LayoutHelpers.Url(ControllerContext, "~/{storagecollection}/{tenant}/{data}/{lcid}") }.ToString(), storageCollections = StorageCollectionMetaData.Get(validatedContext).Select(c => new { id = c.Id, tenant = "_admin", name = c.Name, displayName = c.GetDisplayName(System.Globalization.CultureInfo.CurrentUICulture), description = c.GetDescription(System.Globalization.CultureInfo.CurrentUICulture), url = new UriBuilder(Request.Url) { Path = LayoutHelpers.Url(ControllerContext, new { id = c.Id }) }.ToString() }) }, JsonRequestBehavior.AllowGet);
                }

                // For collection "shop" and tenant id "t1" the path passed to LayoutHelpers.Url is
                // ~/shop/t1/{data}/{lcid}. Unlike the collection branch, description is the raw
                // Description rather than a culture lookup.
                return Json(new { currentStorageCollection = WebApplication.CurrentStorageCollection, tenant = "_admin", dataUrl = new UriBuilder(Request.Url) { Path = LayoutHelpers.Url(ControllerContext, "~/{storagecollection}/{tenant}/{data}/{lcid}") }.ToString(), tenants = StorageMetaData.Get(validatedContext).Select(c => new { storageCollection = WebApplication.CurrentStorageCollection, id = c.Id, name = c.Name, displayName = c.GetDisplayName(System.Globalization.CultureInfo.CurrentUICulture), description = c.Description, url=new UriBuilder(Request.Url) { Path = LayoutHelpers.Url(ControllerContext, "~/" + WebApplication.CurrentStorageCollection + "/" + c.Id + "/{data}/{lcid}") }.ToString() }) }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { currentStorageCollection = WebApplication.CurrentStorageCollection, tenant = WebApplication.CurrentTenant, dataUrl=new UriBuilder(Request.Url) { Path = LayoutHelpers.Url(ControllerContext, "~/{storagecollection}/{tenant}/{data}/{lcid}") }.ToString() }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Disables the session debug mode.
        /// </summary>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public ActionResult DisableSessionDebugMode()
        {
            // When no session is available the action throws instead of redirecting.
            if (Session is null)
            {
                throw new ArgumentException("Session not available");
            }

            // The Debugging key is shared with EnableSessionDebugMode; both actions redirect to
            // Index after writing it.
            Session["Debugging"] = false;

            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// Enables the session debug mode.
        /// </summary>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public ActionResult EnableSessionDebugMode()
        {
            if (Session is null)
            {
                throw new ArgumentException("Session not available");
            }

            Session["Debugging"] = true;

            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// View the admin index
        /// </summary>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public ActionResult Index()
        {
            // All fixed tiles share this Administration zone; their orders 10 and 20 sit below the
            // 200 at which GetTiles starts numbering facet tiles.
            TileZone zone = new TileZone("Admin-Default", "Administration");

            List<Tile> tiles = new List<Tile>() { };

            // Both branches add the same tile id, so a Logs tile always exists. Only users with
            // administrative access from the user service get the log list link; everyone else is
            // sent to the support page, matching the 404 that Logs returns for them.
            if (ServiceLocator.Current.TryGetService<IUserService>(out var userService) && Evvitor.Base.Framework.FrameworkServices.Utilities.UserUtility.HasAdministrativeAccess(userService.CurrentUserEntity))
            {
                tiles.Add(new Tile(new Guid("{69D5916A-CD20-4F06-B765-1FCEABA2E4FE}"), zone, string.Empty, "Tiles", "LinkTile", new LinkTileModel(new TileItem("Logs", "LogsDesc", "~/{storagecollection}/{tenant}/{data}/{lcid}/Admin/Logs.html", "~/Images/tile_admin.png"), size: "metro-1x1"), order: 10));
            }
            else
            {
                tiles.Add(new Tile(new Guid("{69D5916A-CD20-4F06-B765-1FCEABA2E4FE}"), zone, string.Empty, "Tiles", "LinkTile", new LinkTileModel(new TileItem("Logs", "LogsDesc", "~/Errors/support.html", "~/Images/tile_admin.png"), size: "metro-1x1"), order: 10));
            }

            tiles.Add(new Tile(new Guid("{92E7E18D-A625-4DD5-85E2-7753604FB9FC}"), zone, string.Empty, "Tiles", "LinkTile", new LinkTileModel(new TileItem("ApplyConfiguration", "ApplyConfiguration", "~/{storagecollection}/{tenant}/{data}/{lcid}/Admin/ApplyConfiguration.html", "~/Images/tile_admin.png"), size: "metro-1x1"), order: 20));

            // GetTiles applies this value only as the order of the ungrouped AdminSettings zone;
            // it is 0 for that call and 1 for every grouped call.
            int zoneCount = 0;

            tiles.AddRange(GetTiles(null, zoneCount++));

            // A null application, storage context or rule set yields no group keys. Keys are made
            // distinct and nulls are excluded, so each named group gets one GetTiles call and its
            // own zone.
            foreach (string groupKey in WebApplication.Current?.StorageContext?.RuleSet?.OrderedFacetTypes.CheckNull().Select(f => f.GroupKey).Distinct().ExcludeNullValues() ?? Enumerable.Empty<string>())
            {
                tiles.AddRange(GetTiles(groupKey, zoneCount));
            }

            // ToArray on the list is where all GetTiles iterators have already been enumerated by
            // AddRange, so the facet filtering has run by this point.
            return View(new Evvitor.Web.Models.Admin.AdminIndexModel(tiles.ToArray()));
        }

        /// <summary>
        /// Gets a specific log.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public ActionResult Log(string id)
        {
            // Repeats an administrative access check beyond the role attribute; a missing user
            // service or lacking access answers 404.
            if (!ServiceLocator.Current.TryGetService<IUserService>(out var userService) || !Evvitor.Base.Framework.FrameworkServices.Utilities.UserUtility.HasAdministrativeAccess(userService.CurrentUserEntity))
            {
                return HttpNotFound();
            }

            // The id maps to a file under the site's log folder; for id "app" the path is
            // ~/log/app.log.
            var file = Server.MapPath(string.Format("~/log/{0}.log", id));

            if (!System.IO.File.Exists(file))
            {
                return HttpNotFound(string.Format("A log file named {0} was not found.", id));
            }

            // FileShare.ReadWrite allows opening a log that a writer still holds open; the whole
            // file is read into memory before the stream is disposed.
            using (var stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                return File(stream.ToByteArray(), "text/plain");
            }
        }

        /// <summary>
        /// Gets all current logs.
        /// </summary>
        /// <returns></returns>
        [UserInRole(Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator)]
        public ActionResult Logs()
        {
            if (!ServiceLocator.Current.TryGetService<IUserService>(out var userService) || !Evvitor.Base.Framework.FrameworkServices.Utilities.UserUtility.HasAdministrativeAccess(userService.CurrentUserEntity))
            {
                return HttpNotFound();
            }

            // The model receives the physical path of the log folder rather than a list of files.
            return View(new Evvitor.Web.Models.Admin.LogsModel(Server.MapPath("~/log")));
        }

        /// <summary>
        /// Gets tile for a given group key.
        /// </summary>
        /// <param name="groupKey"></param>
        /// <param name="zoneCount"></param>
        /// <returns></returns>
        private IEnumerable<Tile> GetTiles(string groupKey, int zoneCount)
        {
            // A named group gets zone id Admin-Facets-Default-{groupKey} titled by the key; no key
            // gives the AdminSettings zone, the only zone given an order.
            TileZone zone = (!string.IsNullOrWhiteSpace(groupKey) ? new TileZone("Admin-Facets-Default-" + groupKey, groupKey) : new TileZone("Admin-Facets-Default", "AdminSettings", order: zoneCount));

            int counter = 200;

            // As an iterator, nothing here runs until the caller enumerates. An invalid context, a
            // context of another type or a missing rule set yields no tiles.
            if (WebApplication.Current.StorageContext is StorageContext context && context.IsValid && context.RuleSet is not null)
            {
                // A facet is included when its group matches (both blank, or equal ignoring case),
                // it has no default view or that view is shown in menus, and it either has no role
                // filters or one for Administrator. The counter gives tiles the orders 200, 201
                // and so on in rule set order.
                foreach (var f in context.RuleSet.OrderedFacetTypes.Where(f => ((string.IsNullOrWhiteSpace(groupKey) && string.IsNullOrWhiteSpace(f.GroupKey)) || StringComparer.OrdinalIgnoreCase.Equals(groupKey, f.GroupKey)) && ((f.DefaultView is null || f.DefaultView.ShowInMenu) && (f.RoleFilters.Any(r => r.Role == Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.Role.Administrator) || f.RoleFilters.IsEmpty()))))
                {
                    // The icon URL uses the default view key when there is one, since the filter
                    // above also admits facets whose DefaultView is null. Each tile gets a new
                    // Guid on every request.
                    yield return new Tile(Guid.NewGuid(), zone, null, "Tiles", "LinkTile", new LinkTileModel(new Evvitor.Web.Interfaces.TileModels.TileItem(f.TextKey, f.TextKey, string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Index/{0}.html", f.Name), string.Format("~/{{storagecollection}}/{{tenant}}/{{data}}/{{lcid}}/BasePlugin/Facet/Icon/{0}.{1}.png", f.Name, f.DefaultView?.Key)), string.Format("metro-1x1 PZ-LinkTile_{0}", f.Name)), counter++);
                }
            }
        }
    }
}
