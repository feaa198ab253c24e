/*
 * Passes a request on to normal MVC authorization only when the external authorization service
 * reports it already authenticated; otherwise it replaces the result with a redirect to the public
 * SamlAuthRequired action.
 */
namespace Evvitor.Web.Filters
{
    using System.Web.Mvc;
    using System.Web.Routing;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Web.Interfaces;
    using Evvitor.Web.Plugin.Base.Services;

    public class SamlExternalLinkAuthorizeAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            if (ExternalAuthorizeServiceBase.IsAlreadyAuthenticated(filterContext.HttpContext, out _))
            {
                base.OnAuthorization(filterContext);
                return;
            }

            var urlHelper = new UrlHelper(filterContext.RequestContext, RouteTable.Routes);
            // The current route values are turned back into a URL and sent as returnUrl, so the
            // requested page travels along with the redirect.
            var returnUrl = urlHelper.RouteUrl(filterContext.RouteData.Values);

            filterContext.Result = new RedirectToRouteResult("default", new RouteValueDictionary
            {
                { "action", "SamlAuthRequired" }, { "controller", "Public" }, { "returnUrl", returnUrl }
            });
        }
    }
}
