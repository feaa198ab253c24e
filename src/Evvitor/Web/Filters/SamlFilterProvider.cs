using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Plugin.Base.Services;
using Evvitor.Web.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Filters
{
    /// <summary>
    /// Adds sign-in filters only for non-public controllers whose request none of the token,
    /// connection or Evvitor checks authorizes.
    /// </summary>
    public class SamlFilterProvider : IFilterProvider
    {
        /// <summary>
        /// Office clients test for WebDAV availability by sending a preflight request before interacting with the URL.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private static bool IsOfficePreflight(HttpContextBase context)
        {
            // Upper-cased so a lower-case "head" method still counts as a preflight.
            var method = context.Request.HttpMethod.ToUpper();
            var rawUrl = context.Request.RawUrl;
            var headers = context.Request.Headers;
            var userAgent = context.Request.UserAgent;

            // The OfficeLens capture app uses HEAD requests to validate access before uploading links
            if (method == "HEAD")
            {
                return true;
            }

            // The classic office clients use the User-Agent header.
            if (userAgent?.StartsWith("Microsoft Office", StringComparison.Ordinal) ?? false)
            {
                return true;
            }

            // Covers user agents that put the Office marker at the end instead of the start,
            // compared case-sensitively.
            if (userAgent?.EndsWith("ms-office)", StringComparison.Ordinal) ?? false)
            {
                return true;
            }

            // And for browsers there's the X-IDCRL_ACCEPTED header.
            if (headers.Keys.AsEnumerable<string>().Contains("X-IDCRL_ACCEPTED"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Yields nothing when the request is already authorized, so the action runs without an
        /// extra authorization filter.
        /// </summary>
        public IEnumerable<System.Web.Mvc.Filter> GetFilters(ControllerContext controllerContext, ActionDescriptor actionDescriptor)
        {
            var data = AuthenticationHelper.GetAuthProvider(controllerContext.HttpContext.Session, WebApplication.Current.StorageContext, false);

            if (!(controllerContext.Controller is IPublicController))
            {
                IEvvitorPrincipal principal;
                if (TokenAuthorizeService.IsAuthorized(controllerContext.HttpContext, out principal) == true || ConnectionAuthorizeService.IsAuthorized(controllerContext.HttpContext, out principal) == true ||
                    (EvvitorAuthorizeService.IsAuthorized(controllerContext.HttpContext, out principal)))
                {
                    // nothing to do here
                }
                else
                {
                    bool useExternalAuthentication = false;
                    // The Office preflight test runs only when no external sign-in has happened
                    // yet; an already authenticated request never gets the external link filter.
                    if (!ExternalAuthorizeServiceBase.IsAlreadyAuthenticated(controllerContext.HttpContext, out principal))
                    {
                        useExternalAuthentication = IsOfficePreflight(controllerContext.HttpContext);
                    }

                    if (useExternalAuthentication)
                    {
                        yield return new System.Web.Mvc.Filter(new SamlExternalLinkAuthorizeAttribute(), FilterScope.Controller, -1);
                        // Stops here so an Office preflight never also gets the SAML authorize
                        // filter below.
                        yield break;
                    }

                    // Any other authentication mode adds no filter for an unauthorized request.
                    if (Evvitor.Base.Framework.FrameworkServices.Utilities.ContextUtility.GetEvvitorAuthenticationMode(WebApplication.Current.StorageContext, data) == "SAML")
                    {
                        yield return new System.Web.Mvc.Filter(new AuthorizeAttribute(), FilterScope.First, -1);
                    }
                }
            }
        }
    }
}
