/*
 * Authorizes a request from a principal already attached to it, either as the request user or
 * cached in the session under the EvvitorPrincipal type name. GetEvvitorPrincipal resolves and
 * vets that principal. IsAuthorized, AuthorizeCore and OnCacheAuthorization turn a found principal
 * into true or Valid, and a missing one into false, null or Invalid.
 */
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Web;
using System.Web.Http;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using static Evvitor.Base.WebUtilities.WebApplication;

namespace Evvitor.Web.Services
{
    public class EvvitorAuthorizeService : IAuthorizeService
    {
        /// <summary>
        /// Ordering value 100, above ConnectionAuthorizeService's 20.
        /// </summary>
        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
            get { return "Evvitor Auth Service"; }
        }

        public static EvvitorPrincipal GetEvvitorPrincipal(HttpContextBase httpContext)
        {
            var principal = httpContext?.User as EvvitorPrincipal;
            if (principal == null)
            {
                // The session is consulted only when the request user is not an EvvitorPrincipal.
                if (httpContext?.Session != null)
                {
                    principal = httpContext.Session[typeof(EvvitorPrincipal).FullName ] as EvvitorPrincipal;

                    if (principal?.IsValid == true)
                    {
                        // User is a web user, so if there is no standard login enabled, it cannot be a valid principal
                        if (string.Equals(principal.User.Type, "UTX_WebUser", StringComparison.InvariantCulture))
                        {
                            var context = WebApplication.Current.StorageContext;
                            if (context != null && context.IsValid && !context.HasAtLeastOneStandardLoginEnabled())
                            {
                                // Returns null without setting the principal as the request user.
                                return null;
                            }
                        }

                        // Attaching it lets later calls in the same request find it without going
                        // to the session.
                        httpContext.User = principal;
                    }
                }
            }

            if (principal?.IsValid != true)
            {
                return null;
            }

            // Passes only when the user exists and ATX_ROLE_INACTIVE reads false; a null user or a
            // true value gives null, even though a session principal was already set as the
            // request user above.
            if (principal.User?.GetAttributeValue<bool>("ATX_ROLE_INACTIVE") != false)
            {
                return null;
            }

            return principal;
        }

        /// <summary>
        /// Returns if the user is authenticated or not
        /// </summary>
        public static bool IsAuthorized(HttpContextBase httpContext, out IEvvitorPrincipal principal)
        {
            principal = GetEvvitorPrincipal(httpContext);
            return principal != null;
        }

        /// <summary>
        /// Implements the custom authorization check. 
        /// </summary>
        /// <returns>
        /// true if the user is authorized; otherwise, false. 
        /// </returns>
        /// <param name="httpContext">
        /// The HTTP context.
        /// </param>
        /// <param name="principal">The principal.</param>
        public bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
        {
            // As in ConnectionAuthorizeService, a failed check gives null rather than false.
            if (IsAuthorized(httpContext, out principal) == false)
            {
                return null;
            }

            return true;
        }

        /// <summary>
        /// Called when [cache authorization].
        /// </summary>
        /// <param name="httpContext">The HTTP context.</param>
        /// <returns></returns>
        public HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
        {
            // Unlike AuthorizeCore, this never returns null: a missing principal maps to Invalid.
            return IsAuthorized(httpContext, out _) ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid;
        }
    }
}
