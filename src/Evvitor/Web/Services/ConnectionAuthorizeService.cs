/*
 * Authorizes a request by a distribution token sent as a form field or header. The token must
 * match the connection-target-token attribute of at least one item in storage. On success, the
 * storage's system user is wrapped in a principal, which becomes the request user and is cached in
 * the session. IsAuthorized does the work, AuthorizeCore turns its result into true or null, and
 * OnCacheAuthorization turns that into Valid or null. Failures after the storage lookup starts
 * also end the response with a 403.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Web;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.WebUtilities;
using static Evvitor.Base.WebUtilities.WebApplication;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Services
{
    public class ConnectionAuthorizeService : IAuthorizeService
    {
        /// <summary>
        /// Fixed ordering value, 20 here against 100 for EvvitorAuthorizeService.
        /// </summary>
        public int Sequence
        {
            get { return 20; }
        }

        public string ServiceName
        {
            get { return "ConnectionAuthorizeService"; }
        }

        /// <summary>
        /// Returns if the user is authenticated or not
        /// </summary>
        public static bool IsAuthorized(HttpContextBase httpContext, out IEvvitorPrincipal principal)
        {
            // Cleared first, so every false return leaves the out parameter null; the principal is
            // only assigned on the success path.
            principal = null;

            var request = httpContext?.Request;
            if (request == null)
            {
                return false;
            }
            
            // Like the null-request and blank-token checks, this returns before the try block, so
            // no 403 is written for a request that carries no token at all.
            if (!request.Headers.AllKeys.Contains("evvitor-distribution-token") && request.Form["evvitor-distribution-token"] == null)
            {
                return false;
            }

            // When both are sent, the form field wins over the header.
            var clientToken = request.Form["evvitor-distribution-token"] ?? request.Headers["evvitor-distribution-token"];

            if (string.IsNullOrWhiteSpace(clientToken))
            {
                return false;
            }

            // Stays true on every early return and on any exception inside the try, so the finally
            // block writes the 403; only the success path clears it.
            var unauthorized = true;
            
            try
            {
                var context = WebApplication.Current.StorageContext;

                //No valid storage context
                if (context == null || !context.IsValid)
                {
                    return false;
                }

                var session = context.Storage;


                // Looks in the two named storages for IItem entities whose connection-target-token
                // attribute equals the client token, ordered by AT_ID; one match is enough to
                // pass.
                var items = StorageFindEntitiesUtility.FindEntities(session, new OrderByAttribute("AT_ID", true, AttributeDataType.SingleLineText, true).YieldThis(), -1,
                    typeof (IItem).YieldThis().ToArray(),
                    new[] {"OTX_MASTER_STORAGE", "OTX_SLAVE_STORAGE"},
                    new ViewAttributeFilter("application/x-attribute.connection-target-token", clientToken));

                if (items == null || items.IsEmpty())
                {
                    return false;
                }

                // The principal is built for the storage's system user, not for a user tied to the
                // matched item.
                var user = session.GetSystemUser();

                principal = new EvvitorPrincipal(context, user);

                if (httpContext.Session != null)
                {
                    // Stored under the same key that EvvitorAuthorizeService.GetEvvitorPrincipal
                    // reads, so later requests in this session can be resolved from it.
                    httpContext.Session[typeof (EvvitorPrincipal).FullName] = principal;
                }

                httpContext.User = principal;

                unauthorized = false;
                return true;
            }
            finally
            {
                if (unauthorized)
                {
                    // Writes a 403 with the unauthorized log text, then flushes and ends the
                    // response.
                    httpContext.Response.StatusCode = 403;
                    httpContext.Response.StatusDescription = "Unauthorized";
                    httpContext.Response.Write(Evvitor.Base.Resources.Log_Unauthorized);
                    httpContext.Response.Flush();
                    httpContext.Response.End();
                }
            }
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
            // A failed check gives null rather than false, so this returns only null or true.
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
            var authorized = AuthorizeCore(httpContext, out _);
            
            if (authorized == null)
            {
                return null;
            }

            // Because AuthorizeCore yields only null or true, this returns Valid or null.
            return authorized.GetValueOrDefault() ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid;
        }
    }
}
