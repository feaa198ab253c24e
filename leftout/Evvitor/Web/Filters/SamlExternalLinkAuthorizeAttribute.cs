/*
 * Lets requests that are already externally authenticated go through the standard MVC
 * authorization check. Every other request is sent to the Public controller's SamlAuthRequired
 * action, with the current route as returnUrl, and that check is skipped.
 */
using Evvitor.Web.Plugin.Base.Services;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Evvitor.Web.Filters
{
    public class SamlExternalLinkAuthorizeAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            if (ExternalAuthorizeServiceBase.IsAlreadyAuthenticated(filterContext.HttpContext))
            {
                base.OnAuthorization(filterContext);
                return;
            }

            var urlHelper = new UrlHelper(filterContext.RequestContext, RouteTable.Routes);
            // The return URL is built from the current route values through the global route
            // table.
            var returnUrl = urlHelper.RouteUrl(filterContext.RouteData.Values);

            // Setting Result stops the action from running. The redirect goes through the route
            // named "default".
            filterContext.Result = new RedirectToRouteResult("default", new RouteValueDictionary { { "action", "SamlAuthRequired" }, { "controller", "Public" }, { "returnUrl", returnUrl } });
        }
    }
}
