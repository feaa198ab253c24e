/*
 * Serves the area's home page: Index renders its default view with a new StorageState model, under
 * read-only session state.
 */
using System.Web.Mvc;
using System.Web.SessionState;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Web.Models;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    [SessionState(SessionStateBehavior.ReadOnly)]
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            // Each request gets its own StorageState instance; no data is set on it here before
            // rendering.
            return View(new StorageState());
        }
    }
}
