/*
 * Authenticates a request from the Windows identity on the HTTP context. Names in the
 * automation-admin set map to the storage system user; any other identity is looked up by its SID
 * in the AT_ID attribute. A user who has roles and is not marked inactive becomes an
 * EvvitorPrincipal stored in the session and on httpContext.User. A username cookie is then set,
 * or refreshed with all other cookies except the session id expired when it names someone else,
 * and the user's attributes are updated. AuthorizeCore returns null on every path, so callers act
 * on the out principal and the side effects.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class ActiveDirectoryAuthorizeService : IAuthorizeService
    {
        /// <summary>
        /// The name of the cookie that holds the last signed-in user name, compared on each request
        /// to detect a change of user.
        /// </summary>
        private const string USERNAME_COOKIE_ID = "PZ.Sy.Base.User.UserName";
        private readonly System.Collections.Generic.HashSet<string> _automationAdminUsers;
        public ActiveDirectoryAuthorizeService(params string[] automationAdminUsers)
        {
            _automationAdminUsers = new System.Collections.Generic.HashSet<string>(automationAdminUsers);
        }

        public int Sequence
            => 25;

        public string ServiceName
            => "Active Directory Authorize Service";

        public bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
        {
            principal = null;
            var ctx = WebApplication.Current.StorageContext;
            // Without a valid storage context no one is authorized and principal stays null.
            if (ctx == null || !ctx.IsValid) return null;
            var storage = ctx.Storage;

            // Only an HttpContextWrapper is unwrapped; any other HttpContextBase leaves the
            // identity null, which ends in TryFindUser returning null.
            var windowsPrincipal = (httpContext as HttpContextWrapper)?.User as WindowsPrincipal;
            var windowsIdentity = windowsPrincipal?.Identity as WindowsIdentity;

            IUser user = null;
            if (windowsIdentity != null && _automationAdminUsers.Contains(windowsIdentity.Name))
            {
                user = storage.GetSystemUser();
            }
            else
            {
                var sid = windowsIdentity?.User?.Value;
                user = TryFindUser(storage, sid);
            }

            if (user == null) return null;
            
            // A user with no roles, or with ATX_ROLE_INACTIVE true, gets no principal.
            if (UserUtility.GetRoles(user).IsEmpty() || StorageUtility.GetAttributeValue<bool>(user, "ATX_ROLE_INACTIVE"))
            {
                return null;
            }

            principal = new EvvitorPrincipal(ctx, user);

            // Sets the context for the current session.
            if (httpContext.Session != null) httpContext.Session[typeof(EvvitorPrincipal).FullName] = principal;

            // Sets the context for the application context.
            httpContext.User = principal;

            // On the first request no cookie exists, so one is added with the current user name.
            if (httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID) == null)
            {
                var userNameCookie = new HttpCookie(USERNAME_COOKIE_ID) { Value = principal.UserName };
                httpContext.Response.Cookies.Add(userNameCookie);
            }
            else
            {
                // A matching name leaves cookies untouched; only a different stored name triggers
                // the clearing below.
                if (httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID) != null && !httpContext.Request.Cookies.Get(USERNAME_COOKIE_ID).Value.Equals(principal.UserName))
                {
                    // Removes all cookies since the new user is not the same as the stored user.
                    foreach (var key in httpContext.Request.Cookies.AllKeys)
                    {
                        if (!key.Equals("ASP.NET_SessionId"))
                        {
                            // Sending each cookie with yesterday's expiry makes the browser delete
                            // it; ASP.NET_SessionId is skipped so the session survives.
                            httpContext.Response.Cookies[key].Expires = DateTime.Now.AddDays(-1);
                        }
                    }
                    // Replaces the username cookie, expired above, with one holding the new user's name.
                    httpContext.Response.Cookies.Set(new HttpCookie(USERNAME_COOKIE_ID) { Value = principal.UserName });
                }
            }

            // This runs after cookie handling, on every request that reaches a principal.
            UserUtility.UpdateUserAttributes(user);

            return null;
        }

        public HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
        {
            IEvvitorPrincipal p;
            var result = AuthorizeCore(httpContext, out p);
            if (result == null) return null;
            // A non-null result maps true to Valid and false to Invalid.
            return result.Value ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid;
        }

        private IUser TryFindUser(IStorage storage, string sid)
        {
            IUser user;
            // A missing storage or blank SID returns null without querying.
            if (storage == null || string.IsNullOrWhiteSpace(sid)) return null;
            try
            {
                // The SID is wrapped in double quotes as the search value for AT_ID, and the first
                // match is taken.
                user = storage.FindEntities<IUser>(null, null, new[] {"AT_ID"}, StorageUtility.YieldThis(CultureInfo.InvariantCulture).ToList(), "\"" + sid + "\"").FirstOrDefault();
            }
            catch (Exception)
            {
                // Any failure in the lookup is treated as no matching user.
                return null;
            }

            return user;
        }
    }
}
