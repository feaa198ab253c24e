/*
 * Decides, each time an action's filters are collected, whether to add a SAML-related authorize
 * filter. Only non-public controllers where token, connection and Evvitor authorization all fail
 * are considered. Among those, requests not yet externally authenticated that look like Office
 * clients get the redirecting SAML link filter and nothing else. The remaining requests get a
 * plain AuthorizeAttribute only when the configured authentication mode for the session's auth
 * provider is "SAML". In every other case no filter is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Services;

namespace Evvitor.Web.Filters
{
    public class SamlFilterProvider : IFilterProvider
    {
        /// <summary>
        /// Treats a request as coming from an Office client as soon as one test matches, checked in
        /// this order: a HEAD method, a user agent starting with "Microsoft Office", a user agent
        /// ending with "ms-office)", or an X-IDCRL_ACCEPTED header key. A null user agent fails
        /// both agent tests, so for example a GET with no agent and no such header returns false.
        /// </summary>
        private static bool IsOfficePreflight(System.Web.HttpContextBase context)
        {
            var method = context.Request.HttpMethod.ToUpper();
            var url = context.Request.RawUrl;
            var headers = context.Request.Headers;
            var userAgent = context.Request.UserAgent;

            if (method == "HEAD")
            {
                return true;
            }

            var officeUserAgent = userAgent?.StartsWith("Microsoft Office", StringComparison.Ordinal) ?? false;
            if (officeUserAgent)
            {
                return true;
            }

            var officeUserAgentEnding = userAgent?.EndsWith("ms-office)", StringComparison.Ordinal) ?? false;
            if (officeUserAgentEnding)
            {
                return true;
            }

            var officeHeader = headers.Keys.AsEnumerable<string>().Contains("X-IDCRL_ACCEPTED");
            if (officeHeader)
            {
                return true;
            }

            return false;
        }

        public IEnumerable<Filter> GetFilters(ControllerContext controllerContext, ActionDescriptor actionDescriptor)
        {
            // The provider read from the session picks which configured authentication mode is
            // compared with "SAML" further down.
            var authProvider = AuthenticationHelper.GetAuthProvider(controllerContext.HttpContext.Session, WebApplication.Current.StorageContext);

            // Filters are added only for non-public controllers when token, connection and Evvitor
            // authorization all fail. A null from TokenAuthorizeService counts as not authorized.
            if (!(controllerContext.Controller is IPublicController)
                && TokenAuthorizeService.IsAuthorized(controllerContext.HttpContext, out _) != true
                && !ConnectionAuthorizeService.IsAuthorized(controllerContext.HttpContext, out _)
                && !EvvitorAuthorizeService.IsAuthorized(controllerContext.HttpContext, out _))
            {
                var officeRequest = false;
                // Office detection is skipped for already-authenticated requests, so those always
                // fall through to the SAML mode check.
                if (!Plugin.Base.Services.ExternalAuthorizeServiceBase.IsAlreadyAuthenticated(controllerContext.HttpContext))
                {
                    officeRequest = IsOfficePreflight(controllerContext.HttpContext);
                }

                if (officeRequest)
                {
                    yield return new Filter(new SamlExternalLinkAuthorizeAttribute(), FilterScope.Controller, -1);
                    // Ending the sequence here keeps Office requests from also getting the plain
                    // AuthorizeAttribute.
                    yield break;
                }

                if (ContextUtility.GetEvvitorAuthenticationMode(WebApplication.Current.StorageContext, authProvider) == "SAML")
                {
                    yield return new Filter(new AuthorizeAttribute(), FilterScope.First, -1);
                }
            }
        }
    }
}
