/*
 * Builds the absolute base URL of the running web application from the current request, using the
 * scheme, the host, and the application's virtual path.
 */
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;

namespace Evvitor.Base.WebUtilities
{
    public static class Helper
    {
        // Calculates the base URL
        public static string GetBaseUrl(this HttpContext httpContext)
        {
            var request = httpContext.Request;
            var host = httpContext.Request.Url.Authority;

            // When this app setting names a header and the request carries a non-blank value in
            // it, that value replaces the host. The scheme still comes from the request itself.
            var requestHostHeaderName = System.Web.Configuration.WebConfigurationManager.AppSettings["ReverseProxyRequestHostHeader"];

            if (!string.IsNullOrWhiteSpace(requestHostHeaderName))
            {
                var req = request.Headers[requestHostHeaderName];
                if (!string.IsNullOrWhiteSpace(req))
                {
                    host = req;
                }
            }

            // For an application at the site root this is "/", so the result then ends with a
            // slash.
            var appPath = HttpRuntime.AppDomainAppVirtualPath;
            return $"{request.Url.Scheme}://{host}{appPath}";
        }
    }
}
