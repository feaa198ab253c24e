/*
 * Route handler that never runs an action itself. It settles the request culture, merges the
 * route's defaults with the current route values, and redirects to the URL the named route builds
 * from them.
 */
namespace Evvitor.Web.Interfaces.Routing
{
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;

    public class LocalizationRedirectRouteHandler : IRouteHandler
    {
        object _defaults;
        string _routeName;

        public LocalizationRedirectRouteHandler(object defaults, string routeName)
        {
            // A null defaults object becomes an empty one, so RouteValueDictionary starts with no
            // entries.
            _defaults = defaults ?? new { };
            _routeName = routeName;
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            requestContext.SetLcid();
            var routeValues = requestContext.RouteData.Values;
            var dictionary = new RouteValueDictionary(_defaults);
            // Current values, including the lcid written by SetLcid, override defaults that have
            // the same key.
            foreach (var key in routeValues.Keys)
            {
                dictionary[key] = routeValues[key];
            }
            var helper = new UrlHelper(requestContext);
            var newUrl = helper.RouteUrl(_routeName, dictionary);
            return new RedirectHandler(newUrl);
        }
    }
}
