/*
 * Exposes two POST endpoints that require HTTPS, pass a model-bound connection request or response
 * to the current application's storage context, and return its result as JSON.
 */
using System.Web;
using System.Web.Mvc;

using Evvitor.Base.Framework.Security.Connections;
using Evvitor.Web.Interfaces;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    public class ConnectController : Controller, IPublicController
    {
        [HttpPost]
        [RequireHttps]
        public ActionResult RequestConnection(ConnectionRequest request)
        {
            // Json's default refusal of GET requests never applies, because the action accepts
            // only POST.
            return Json(WebApplication.Current.StorageContext.Request(request));
        }
        [HttpPost]
        [RequireHttps]
        public ActionResult RespondConnection(ConnectionRespond respond)
        {
            return Json(WebApplication.Current.StorageContext.Respond(respond));
        }
    }
}
