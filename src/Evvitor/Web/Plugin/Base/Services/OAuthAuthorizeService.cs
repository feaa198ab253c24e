/*
 * Authorizes requests signed in through LinkedIn or Microsoft OAuth by matching the email claim to
 * a stored OAuth user. If the query also returns an item, it turns that match into a user.
 * AuthorizeCore checks the storage context, the OAuth mode, any cached principal, the claims and
 * the user lookup, in that order. It then copies name claims and rejects users with no roles or an
 * inactive flag before installing the principal through the base class. It returns true only for
 * an already cached principal and returns null on every other path. OnCacheAuthorization maps that
 * result onto a cache validation status.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Services;

namespace Evvitor.Web.Plugin.Base.Services
{
    [SuppressMessage("Sonar Code Smell", "S4158:Empty collections should not be accessed or iterated")]
    [SuppressMessage("Sonar Code Smell", "S3604:Member initializer values should not be redundant")]
    public class OAuthAuthorizeService : ExternalAuthorizeServiceBase
    {
        /// <summary>
        /// OAuth user type identification constant.
        /// </summary>
        private const string OAUTH_USER_TYPE = "UTX_OAUTH_USER";

        /// <summary>
        /// User Invitation object type identifier
        /// </summary>
        private const string USER_INVITATION = "OTX_USER_INVITATION";

        public override string ServiceName => "OAuth Authorize Service";

        /// <summary>
        /// Name claims always overwrite both name attributes, even with null. For example, with no
        /// given name or surname claim and a name claim of "Jane Doe", the first name becomes null
        /// and the last name "Jane Doe".
        /// </summary>
        private static void ApplyClaims(ClaimsIdentity claimsIdentity, IUser user)
        {
            var givenName = claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname")?.Value;
            var surname = claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname")?.Value;

            if (string.IsNullOrWhiteSpace(givenName) && string.IsNullOrWhiteSpace(surname))
            {
                // fall back to the name claim as last name
                var name = claimsIdentity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    surname = name;
                }
            }

            user.SetAttributeValue("ATX_FIRST_NAME", givenName);
            user.SetAttributeValue("ATX_LAST_NAME", surname);
        }

        /// <summary>
        /// The out principal is set only by IsAlreadyAuthenticated. A new sign-in installs the
        /// principal through the base class, but the call still returns null.
        /// </summary>
        public override bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
        {
            principal = null;
            if (httpContext is null)
            {
                return null;
            }

            var context = WebApplication.Current.StorageContext;
            if (context?.IsValid != true)
            {
                return null;
            }

            // The provider is read from the session for this context. Any mode other than "OAuth"
            // leaves the decision to other services.
            var authProvider = httpContext.Session.GetAuthProvider(context);
            if (context.GetEvvitorAuthenticationMode(authProvider) != "OAuth")
            {
                return null;
            }

            if (IsAlreadyAuthenticated(httpContext, out principal))
            {
                return true;
            }

            var claimsIdentity = (httpContext?.User as ClaimsPrincipal)?.Identity as ClaimsIdentity;
            if (claimsIdentity is null)
            {
                return null;
            }

            // Both this check and the lookup below return null on failure, so the call makes no
            // decision for that request.
            if (!CheckClaims(authProvider, claimsIdentity, out var email))
            {
                return null;
            }

            if (!TryFindOAuthUser(context.Storage, email, out var user))
            {
                return null;
            }

            ApplyClaims(claimsIdentity, user);

            // A user with no roles or with ATX_ROLE_INACTIVE set gets no principal. The session
            // keeps a marker and the email is logged.
            if (user.GetRoles().IsEmpty()
                || user.GetAttributeValue<bool>("ATX_ROLE_INACTIVE"))
            {
                httpContext.Session["ATX_ROLE_INACTIVE"] = "ATX_ROLE_INACTIVE";
                context.EventLog.LogInformation(0, "No application role can be determined for OAuth user '{Email}' or user is deactivated!", email);
                return null;
            }

            // After this, httpContext.User and the session hold the new principal.
            PrepareAndSetEvvitorPrincipal(
                httpContext,
                context,
                authProvider,
                user);

            return null;
        }

        public override HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
        {
            // null stays null, true maps to Valid and false maps to Invalid.
            var result = this.AuthorizeCore(httpContext, out IEvvitorPrincipal _);
            if (!result.HasValue)
            {
                return null;
            }

            return result.Value ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid;
        }

        /// <summary>
        /// Logs the claims, then accepts the first email claim only if its issuer matches the
        /// provider key. For example, a Microsoft provider with an email claim from "LinkedIn"
        /// returns false, and the email stays null. Other provider keys always fail.
        /// </summary>
        internal static bool CheckClaims(AuthProviderData authProvider, ClaimsIdentity claimsIdentity, out string email)
        {
            email = null;
            // The event log comes from the provider's config storage; LogClaims ignores a null
            // log.
            var eventLog = authProvider.ConfigItem.Storage.GetEventLog();
            LogClaims(eventLog, claimsIdentity);

            var emailClaim = claimsIdentity.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Email);

            switch (authProvider.GetOAuthProviderKey())
            {
                case AuthenticationHelper.AuthProviderKey.LinkedIn:
                    if (emailClaim?.Issuer != "LinkedIn")
                    {
                        return false;
                    }
                    email = emailClaim.Value;
                    return true;

                case AuthenticationHelper.AuthProviderKey.Microsoft:
                    if (emailClaim?.Issuer != "Microsoft")
                    {
                        return false;
                    }
                    email = emailClaim.Value;
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only claim types and issuers are written, not claim values.
        /// </summary>
        internal static void LogClaims(IEventLog eventLog, ClaimsIdentity claimsIdentity)
        {
            if (eventLog is null)
            {
                return;
            }

            foreach (var c in claimsIdentity.Claims)
            {
                // Logs every claim type and issuer at verbose level.
                eventLog.LogVerbose(0, "...received OAuth claim of type '{0}' issued by '{1}'", c.Type, c.Issuer);
            }
        }

        /// <summary>
        /// A single query fetches OAuth users and invitation-type items whose ATX_PROFILE_EMAIL
        /// equals the email. With no item, the result says whether a user was found. With an item,
        /// an existing user is reused or a transient one is created. That user is then turned into
        /// an active OAuth user, its permissions are cached and the item is deleted along with its
        /// connections.
        /// </summary>
        internal static bool TryFindOAuthUser(IStorage storage, string email, out IUser user)
        {
            user = null;
            if (storage is null || string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                // Results are ordered by email and filtered on an exact email match under the
                // invariant culture.
                var query = new EntityViewQuery(
                    new[] { new OrderByAttribute("ATX_PROFILE_EMAIL", true, AttributeDataType.SingleLineText, true) },
                    null,
                    new[] { typeof(IUser), typeof(IItem) },
                    new[] { OAUTH_USER_TYPE, USER_INVITATION },
                    new ViewAttributeFilter("ATX_PROFILE_EMAIL", email),
                    CultureInfo.InvariantCulture);

                if (storage.Execute(query))
                {
                    // Only the first non-null result of each kind is used, so duplicates beyond it
                    // are ignored.
                    var item = query.SearchResult.OfType<IItem>().ExcludeNullValues().FirstOrDefault();
                    user = query.SearchResult?.OfType<IUser>().ExcludeNullValues().FirstOrDefault();

                    if (item is null)
                    {
                        return user is not null;
                    }

                    if (user is null)
                    {
                        user = storage.CreateTransientUser(email);
                    }

                    // Setting the type means later queries for OAuth users match this user.
                    user.Type = OAUTH_USER_TYPE;

                    user.SetAttributeValue("ATX_PROFILE_EMAIL", email);
                    user.SetAttributeValue("ATX_ROLE_INACTIVE", false);

                    // Permissions are cached on the storage for the updated user before the item
                    // is removed.
                    storage.Execute(new CacheUserPermissionsCommand(user));

                    item.DeleteWithConnections();
                    return true;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Reached when the query does not execute, or after any exception in the steps above,
            // which is swallowed without logging.
            return false;
        }
    }
}
