/*
 * Action filter that makes sure a named route value and the action parameter of the same name are
 * set before the action runs. In detect mode it copies a non-blank query-string value over both.
 * Otherwise it fills in the default only when the route value is absent or null.
 */
using System.Web.Mvc;

namespace Evvitor.Web.Interfaces.Filters {
    public class EnsureRouteValueAttribute : ActionFilterAttribute {
        private object _defaultValue;
        private bool _detectFromRequest;
        private string _key;

        public EnsureRouteValueAttribute(string key, object defaultValue, bool detectFromRequest = false) {
            _key = key;
            _defaultValue = defaultValue;
            _detectFromRequest = detectFromRequest;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext) {
            // Detect mode never falls back to the default. A blank or missing query value leaves
            // route data and parameters as they were.
            if (_detectFromRequest && filterContext.RequestContext != null && filterContext.RequestContext.HttpContext != null && filterContext.RequestContext.HttpContext.Request != null) {
                var value = filterContext.RequestContext.HttpContext.Request.QueryString[_key];
                if (!string.IsNullOrWhiteSpace(value)) {
                    filterContext.RouteData.Values[_key] = value;
                    // Model binding has already run by the time OnActionExecuting is called, so
                    // changing route data alone would not reach the action's argument.
                    filterContext.ActionParameters[_key] = value;
                }
            } else {
                // Example with key "page" and default 1: a route with no "page" entry gets 1,
                // page=null also gets 1, and page=3 is kept.
                if (!filterContext.RouteData.Values.ContainsKey(_key)) {
                    filterContext.RouteData.Values.Add(_key, _defaultValue);
                    filterContext.ActionParameters[_key] = _defaultValue;
                } else {
                    if (filterContext.RouteData.Values[_key] == null) {
                        filterContext.RouteData.Values[_key] = _defaultValue;
                        filterContext.ActionParameters[_key] = _defaultValue;
                    }
                }
            }
            base.OnActionExecuting(filterContext);
        }
    }
}
