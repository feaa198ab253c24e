/*
 * Action filter that sets the current thread's UI culture from an "lcid" route value before the
 * action runs. CurrentCulture, which drives number and date formatting, is left unchanged.
 */
using System.Globalization;
using System.Threading;
using System.Web.Mvc;

namespace Evvitor.Web.Interfaces.Filters {
    public class EnsureRequestCultureAttribute : ActionFilterAttribute {
        private const string _lcidParameterName = "lcid";
        public EnsureRequestCultureAttribute() {
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext) {
            if (filterContext.RequestContext != null && filterContext.RequestContext.RouteData != null && filterContext.RequestContext.RouteData.Values != null) {
                // A missing route value becomes an empty string, which the whitespace check below
                // then skips.
                var lcid = filterContext.RequestContext.RouteData.Values[_lcidParameterName] != null ? filterContext.RequestContext.RouteData.Values[_lcidParameterName].ToString() : string.Empty;
                if (!string.IsNullOrWhiteSpace(lcid)) {
                    int lcidValue;
                    // The TryParse result is ignored because a failed parse leaves lcidValue at 0.
                    // So "en" or "-5" gives no culture and the thread keeps its current one. A
                    // positive identifier that no culture has makes GetCultureInfo throw.
                    int.TryParse(lcid, out lcidValue);
                    var culture = lcidValue > 0 ? CultureInfo.GetCultureInfo(lcidValue) : null;
                    if (culture != null) {
                        Thread.CurrentThread.CurrentUICulture = culture;
                    }
                }
            }
            base.OnActionExecuting(filterContext);
        }
    }
}
