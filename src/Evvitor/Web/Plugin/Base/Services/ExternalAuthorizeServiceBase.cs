/*
 * Shared logic for external authorize services: it reads a cached principal, lists the user's
 * claimable permission sets, and installs a new principal for a request.
 * PrepareAndSetEvvitorPrincipal builds the principal and copies any access token claim into it. It
 * stores the principal in the session, makes it the request user and keeps a username cookie in
 * step with it. When the cookie names a different user, it expires the other cookies first.
 * Derived services supply AuthorizeCore and OnCacheAuthorization.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Services;

namespace Evvitor.Web.Plugin.Base.Services
{
    public abstract class ExternalAuthorizeServiceBase : IAuthorizeService
    {
        internal const string USERNAME_COOKIE_ID = "PZ.Sy.Base.User.UserName";

        public int Sequence => 25;

        public abstract string ServiceName { get; }

        /// <summary>
        /// A cached principal counts only if it has a user and reports itself valid. Otherwise the
        /// out value is null and the result is false.
        /// </summary>
        internal static bool IsAlreadyAuthenticated(HttpContextBase httpContext, out IEvvitorPrincipal evvitorPrincipal)
        {
            var cachedPrincipal = EvvitorAuthorizeService.GetEvvitorPrincipal(httpContext);

            evvitorPrincipal = cachedPrincipal?.User is not null && cachedPrincipal.IsValid ? cachedPrincipal : null;
            return evvitorPrincipal is not null;
        }

        /// <summary>
        /// The permission sets the user holds (ATX_PERMISSION_SETS), each with the id (AT_ID) that
        /// group claims name. Sets without an id can't be claimed and are left out, so they stay
        /// with the user.
        /// </summary>
        internal static IEnumerable<(string Id, IItem PermissionSet)> GetPermissionSets(IUser user)
            => user.GetOriginKeys("ATX_PERMISSION_SETS")
                   .Select(key => user.Storage.LoadByOriginKey<IItem>(key))
                   .Where(ps => ps != null)
                   .Select(ps => (Id: ps.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture), PermissionSet: ps))
                   .Where(ps => !string.IsNullOrEmpty(ps.Id));

        /// <summary>
        /// The steps run in a set order: build the principal, attach the token, store it in the
        /// session, set httpContext.User, reconcile the cookie, then update the user's attributes.
        /// </summary>
        internal static void PrepareAndSetEvvitorPrincipal(HttpContextBase httpContext, IContext context, AuthProviderData authProvider, IUser user)
        {
            var evvitorPrincipal = new EvvitorPrincipal(context, user, authProvider);

            // Only a claims-based user can carry an access token. The first "access_token" claim
            // wins, and with none the principal keeps its default token.
            if (httpContext.User is System.Security.Claims.ClaimsPrincipal claimsPrincipal)
            {
                var accessToken = claimsPrincipal.Claims.FirstOrDefault(x => x.Type == "access_token")?.Value;
                if (accessToken is not null)
                {
                    evvitorPrincipal.AccessToken = accessToken;
                }
            }

            // Without a session, the principal is held only on httpContext.User for this request.
            if (httpContext.Session is not null)
            {
                httpContext.Session[typeof(EvvitorPrincipal).FullName] = evvitorPrincipal;
            }

            httpContext.User = evvitorPrincipal;

            // On a first sign-in, the username cookie is missing, so it is simply added.
            if (httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID) is null)
            {
                httpContext.Response.Cookies.Add(new HttpCookie(USERNAME_COOKIE_ID) { Value = evvitorPrincipal.UserName, HttpOnly = true, Secure = true });
            }
            else if (httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID).Value?.Equals(evvitorPrincipal.UserName) != true)
            {
                // The cookie names someone else, or has no value, so a different user has signed
                // in. Every request cookie is expired except the session cookie and the two AUTH_
                // cookies. For example, if the cookie holds "alice" and the principal is "bob",
                // all other cookies get yesterday as their expiry.
                foreach (string key in httpContext.Request.Cookies.AllKeys)
                {
                    if (!key.Equals("ASP.NET_SessionId") && !key.Equals("AUTH_1B76025051224B698455ABE83EF51338") && !key.Equals("AUTH_8E5BC2C5ABE44CFE9FF8178E77FED07E"))
                    {
                        // The response cookie indexer yields a cookie under this key, and giving
                        // it a past expiry tells the browser to drop it.
                        httpContext.Response.Cookies[key].Expires = DateTime.Now.AddDays(-1);
                    }
                }

                // This goes to the response cookie collection, which holds the expired copy added
                // above. It replaces that copy with a cookie holding the new username.
                httpContext.Response.Cookies.Set(new HttpCookie(USERNAME_COOKIE_ID) { Value = evvitorPrincipal.UserName, HttpOnly = true, Secure = true });
            }

            // Runs on every call, whether or not the cookies changed.
            UserUtility.UpdateUserAttributes(user);
        }

        public abstract bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal);

        public abstract HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext);
    }
}
