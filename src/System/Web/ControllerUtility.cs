/*
 * Extension helpers for MVC controllers that read and write route values and turn operation
 * results into HTTP responses. GetFiles builds a case-insensitive set of tags from the area, the
 * route values, the user's access, the session preview flag and a developer-mode cookie.
 * RedirectToError and TrySetError pick the error response. Plain page requests get a redirect to
 * the Public Error or UnAuthorized action. Ajax, API and upload requests get serialized JSON with
 * a status code, which GetAdjustedStatus derives when the caller passes none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities.Security;

namespace System.Web
{
    public static class ControllerUtility
    {
        public static void EnsureRouteValue<TValue>(this ControllerContext context, string key, TValue value)
        {
            // A missing context, route data or value collection makes this a silent no-op.
            if (context == null || context.RouteData == null || context.RouteData.Values == null)
            {
                return;
            }
            // An existing key is overwritten and a new one is added, so the value is present
            // afterwards either way.
            if (context.RouteData.Values.ContainsKey(key))
            {
                context.RouteData.Values[key] = value;
                return;
            }
            context.RouteData.Values.Add(key, value);
        }

        public static HashSet<string> GetFilters(this ControllerContext controllerContext, IEnumerable<string> baseFilters = null)
        {
            // The set ignores case, so "Admin" and "admin" count as one filter.
            var filters = new HashSet<string>(baseFilters ?? Enumerable.Empty<string>(), StringComparer.InvariantCultureIgnoreCase);

            if (controllerContext.RouteData.DataTokens.ContainsKey("area"))
            {
                filters.Add(string.Format("{0}", controllerContext.RouteData.DataTokens["area"]));
            }

            // Every route value except the storagecollection and tenant keys is turned into a
            // string, and blank results are dropped.
            foreach (var filterValue in controllerContext
                .RequestContext
                .RouteData
                .Values
                .Where(x => !CommonUtility.In(x.Key, "storagecollection", "tenant"))
                .Select(v => string.Format("{0}", v.Value))
                .Where(v => !string.IsNullOrWhiteSpace(v)))
            {
                if (!filters.Contains(filterValue))
                {
                    filters.Add(filterValue);
                }
            }

            // Only a principal of type IEvvitorPrincipal adds the authentication tags, and
            // administrative access is checked on its User.
            var principal = controllerContext?.HttpContext?.User as IEvvitorPrincipal;
            if (principal != null)
            {
                filters.Add("IsAuthenticated");

                if (UserUtility.HasAdministrativeAccess(principal.User))
                {
                    filters.Add("AdminAccess");
                }
            }

            // The session may be null, and only a stored boolean true switches preview on.
            if (controllerContext.HttpContext.Session?["Preview"] is bool && (bool)controllerContext.HttpContext.Session?["Preview"])
            {
                filters.Add("PreviewActivated");
            }

            var devMode = controllerContext.HttpContext?.Request?.Cookies?.Get("PZ.Sy.Std.DevMode")?.Value;
            var devModeResult = false;

            // The cookie must parse with bool.TryParse, so "true" or "True" turns developer mode
            // on and any other value is ignored.
            if (devMode != null && bool.TryParse(devMode, out devModeResult) && devModeResult)
            {
                filters.Add("DeveloperModeActivated");
            }

            return filters;
        }

        public static bool IsInEditMode(this RequestContext context)
        {
            // The comparison is ordinal and case-sensitive, so a route value of "Editor" does not
            // count as edit mode.
            return context.RouteData.Values.ContainsKey("data") && "editor".Equals(context.RouteData.Values["data"]);
        }

        public static ActionResult RedirectToError(this ControllerContext context, string resourceKey, object returnUrlRouteValues, string returnUrlResourceKey, Exception exception = null)
        {

            // The return URL is built first and then travels as a route value of the Error action,
            // together with the flattened exception messages.
            var returnUrl = LayoutHelpers.Url(context, returnUrlRouteValues);

            var targetUrl = LayoutHelpers.Url(context, new
            {
                area = "Public",
                controller = "Public",
                action = "Error",
                id = resourceKey,
                returnUrl,
                returnUrlResourceKey,
                exceptionText = GetExceptionText(exception)
            });

            return new RedirectResult(targetUrl);
        }

        public static bool TrySetError(this OperationResult opResult, ControllerContext context, out ActionResult result, HttpStatusCode status = HttpStatusCode.Unused, bool? isAuthenticated = null, bool? isAuthorized = null)
        {

            // HttpStatusCode.Unused means the caller gave no status, so one is derived from the
            // result type.
            status = GetAdjustedStatus(opResult, status);

            var routeData = context.RequestContext.RouteData.Values;

            var data = routeData.ContainsKey("data") ? (string)routeData["data"] : null;

            // The parsed role is used only when the result is serialized as JSON.
            var roleData = data.ParseRole();

            // Redirects go only to plain full-page requests: not a child action, not Ajax, not an
            // API call, and no uploaded files.
            if (!context.IsChildAction &&
                !context.HttpContext.Request.IsAjaxRequest() &&
                !context.HttpContext.Request.IsApiRequest() &&
                context.HttpContext.Request.Files.Count == 0)
            {

                switch (opResult.Type)
                {
                    case OperationResultType.Critical:
                        result = new RedirectToRouteResult(new RouteValueDictionary() {
                            {"area", ""},
                            {"controller", "Public"},
                            {"action", "Error"},
                            {"id", "UnexpectedError"},
                            { "redirectUrl", context.RequestContext.HttpContext.Request.RawUrl },
                            {"exceptionText", opResult.Message}
                        });
                        return true;

                    case OperationResultType.UnAuthorized:
                        // An authenticated user without rights in the editor is sent back to the
                        // same route with data set to "viewer" and does not see the UnAuthorized
                        // page.
                        if (isAuthenticated == true && isAuthorized == false && string.Equals(data, "Editor", StringComparison.OrdinalIgnoreCase))
                        {
                            var viewerrouteData = new RouteValueDictionary(routeData);
                            viewerrouteData["data"] = "Viewer".ToLower();
                            result = new RedirectToRouteResult(viewerrouteData);
                            return true;
                        }
                        result = new RedirectToRouteResult(new RouteValueDictionary() {
                            {"area", ""},
                            { "controller", "Public" },
                            { "action", "UnAuthorized" },
                            { "redirectUrl", context.RequestContext.HttpContext.Request.RawUrl }
                        });

                        return true;
                }
            }
            // Requests excluded from redirects get the result as JSON with the status code.
            // TrySkipIisCustomErrors stops IIS from replacing that body with its own error page.
            if ((context.HttpContext.Request.IsAjaxRequest() ||
                 context.HttpContext.Request.IsApiRequest() ||
                 context.HttpContext.Request.Files.Count > 0)
                &&
                (opResult.Type == OperationResultType.UnAuthorized ||
                 opResult.Type == OperationResultType.Critical))
            {
                result = WebTypeDescriptorHelpers.SerializeToJson(opResult, roleData);
                context.HttpContext.Response.StatusCode = (int)status;
                context.HttpContext.Response.TrySkipIisCustomErrors = true;
                return true;
            }
            // Any other result type returns false, and the caller goes on with its normal
            // response.
            result = null;
            return false;
        }

        private static HttpStatusCode GetAdjustedStatus(OperationResult opResult, HttpStatusCode status)
        {
            // For example, Critical gives 500, UnAuthorized gives 401 and any other type gives
            // 200, while a status passed in explicitly is kept.
            if (status == HttpStatusCode.Unused)
            {
                switch (opResult.Type)
                {
                    case OperationResultType.Critical:
                        status = HttpStatusCode.InternalServerError;
                        break;
                    case OperationResultType.UnAuthorized:
                        status = HttpStatusCode.Unauthorized;
                        break;
                    default:
                        status = HttpStatusCode.OK;
                        break;
                }
            }

            return status;
        }

        private static string GetExceptionText(Exception ex)
        {
            var text = new StringBuilder();
            // Walks the inner-exception chain and writes one message per line. An outer "A"
            // wrapping "B" gives "A" and "B" on separate lines, and a null exception gives an
            // empty string.
            while (ex != null)
            {
                text.AppendLine(ex.Message);
                ex = ex.InnerException;
            }
            return text.ToString();
        }
    }
}
