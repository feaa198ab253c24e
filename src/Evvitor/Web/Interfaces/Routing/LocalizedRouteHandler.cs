/*
 * MVC route handler that sets the thread cultures for the request through SetLcid before handing
 * over to the standard MVC handler. The controller and views therefore run under the resolved
 * culture.
 */
namespace Evvitor.Web.Interfaces.Routing
{
    using System.Globalization;
    using System.Web;
    using System.Web.Routing;

    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.WebUtilities;
    using System.Web.Mvc;

    public class LocalizedRouteHandler : MvcRouteHandler
    {
        /// <summary>
        /// Writes the current UI culture's name, such as "en-US", into the lcid route value in
        /// place, then redirects to the URL built from the resulting values.
        /// </summary>
        static IHttpHandler GetDefaultLocaleRedirectHandler(RequestContext requestContext)
        {
            var culture = CultureInfo.CurrentUICulture;
            var dictionary = requestContext.RouteData.Values;
            dictionary["lcid"] = culture.Name;
            var helper = new UrlHelper(requestContext);
            var newUrl = helper.RouteUrl(dictionary);
            return new RedirectHandler(newUrl);
        }

        protected override IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            var dictionary = requestContext.RouteData.Values;
            requestContext.SetLcid();
            return base.GetHttpHandler(requestContext);
        }
    }
}
