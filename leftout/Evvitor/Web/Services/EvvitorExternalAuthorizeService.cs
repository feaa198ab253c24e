/*
 * Authorizes web requests for contexts whose authentication mode is "Evvitor" by turning the
 * claims of the current ClaimsPrincipal into a stored user of that context. AuthorizeCore checks
 * the HTTP and storage contexts, the mode and any existing authentication, then reads the email
 * claim. It asks the operations service whether the user belongs to a company owning a product
 * instance whose id equals the context key, loads or creates the matching user and copies name and
 * email claims onto it. Users without roles or flagged inactive are rejected; the rest are passed
 * to PrepareAndSetEvvitorPrincipal. OnCacheAuthorization reuses AuthorizeCore for output-cache
 * checks.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Serilog;
using Evvitor.Api.Clients.OperationsService;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.OperationsService.Models;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Plugin.Base.Services;
using Refit;

namespace Evvitor.Web.Services
{
    public class EvvitorExternalAuthorizeService : ExternalAuthorizeServiceBase
    {
        /// <summary>
        /// Refit client built once per service instance from the "EvvitorOpsServiceUrl" setting and
        /// reused by every call in TryCreateUser.
        /// </summary>
        private readonly IOperationsServiceApi _operationsServiceApi;
        private const string USER_TYPE = "UTX_AUTH_USER";

        public EvvitorExternalAuthorizeService()
        {
            _operationsServiceApi = RestService.For<IOperationsServiceApi>(ConfigurationManager.AppSettings.Get("EvvitorOpsServiceUrl"));
        }

        public override string ServiceName => "Evvitor External Authorize Service";

        /// <summary>
        /// Three-way result: true only when IsAlreadyAuthenticated holds, null in every other path,
        /// including after a principal has been prepared; no path here returns false. The out
        /// principal is set to null and not reassigned.
        /// </summary>
        public override bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
        {
            principal = null;

            if (httpContext == null)
                return null;

            var context = WebApplication.Current.StorageContext;

            if (context == null || !context.IsValid)
                return null;

            // The same authPart feeds both the mode check and PrepareAndSetEvvitorPrincipal.
            var authPart = AuthenticationHelper.GetAuthProvider(httpContext.Session, context);

            // Only contexts whose authentication mode is "Evvitor" are handled here.
            if (ContextUtility.GetEvvitorAuthenticationMode(context, authPart) != "Evvitor")
                return null;

            if (IsAlreadyAuthenticated(httpContext))
                return true;

            var user = httpContext?.User as ClaimsPrincipal;
            var claimsIdentity = user?.Identity as ClaimsIdentity;
            if (claimsIdentity == null)
                return null;

            if (!CheckClaims(claimsIdentity, out var email))
                return null;

            // The NameIdentifier claim is the user id; when it is missing or blank, TryCreateUser
            // returns false and authorization yields null.
            if (!TryCreateUser(context, claimsIdentity.FindFirst(ClaimTypes.NameIdentifier)?.Value, email, out var authUser))
                return null;

            // Claims are written to both newly created and already stored users, so name and email
            // are refreshed on every request that reaches this step.
            ApplyClaims(claimsIdentity, authUser);

            // The null-forgiving operator relies on TryCreateUser returning true only with a
            // non-null user; the session flag records why the user was turned away.
            if (!authUser!.GetRoles().Any() || authUser.GetAttributeValue<bool>("ATX_ROLE_INACTIVE"))
            {
                httpContext.Session["ATX_ROLE_INACTIVE"] = "ATX_ROLE_INACTIVE";
                context.EventLog.LogInformation(0, "No application role can be determined for user '{Email}' or user is deactivated!", email);
                return null;
            }

            PrepareAndSetEvvitorPrincipal(httpContext, context, authPart, authUser);

            return null;
        }

        /// <summary>
        /// Maps null to null, true to Valid and false to Invalid; because it runs the full
        /// AuthorizeCore, a cache check can reach the operations service.
        /// </summary>
        public override HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
        {
            var isAuthenticated = AuthorizeCore(httpContext, out _);
            return isAuthenticated is null ? (HttpValidationStatus?)null : (isAuthenticated.Value ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid);
        }

        /// <summary>
        /// Gets an interop token, fetches the user by id, then walks the affiliations in order,
        /// blocking on each call through .Result. The first affiliation whose company lists an
        /// instance with Id equal to context.Key, compared case-insensitively, decides the role.
        /// For example, if affiliation A has no such instance and B does, B's role is used.
        /// </summary>
        private bool TryCreateUser(IContext context, string userId, string email, out IUser user)
        {
            //Initialize to null
            user = null;
            if (context == null || string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(email))
                return false;

            var clientId = ConfigurationManager.AppSettings.Get("EvvitorOpsServiceClientId");
            var clientSecret = ConfigurationManager.AppSettings.Get("EvvitorOpsServiceClientSecret");
            var serverUrl = ConfigurationManager.AppSettings.Get("EvvitorOpsServiceUrl");
            var scope = "CompanyRead,InstanceRead";
            string? accessToken = _operationsServiceApi.CreateInteropTokenAsync(clientId, clientSecret, serverUrl, scope).Result.Content;
            var authorizationHeader = $"Bearer {accessToken}";
            var evvitorUser = _operationsServiceApi.GetUser(userId!, authorizationHeader).Result.Content;

            if (evvitorUser == null)
                return false;

            foreach (var affiliation in evvitorUser.Affiliations)
            {
                var instances = _operationsServiceApi.GetProductInstances(affiliation.CompanyId, authorizationHeader).Result.Content;
                if (instances != null && instances.Any())
                {
                    var instance = instances.FirstOrDefault(x => x.CompanyId.Equals(affiliation.CompanyId, StringComparison.OrdinalIgnoreCase) && x.Id.Equals(context.Key, StringComparison.OrdinalIgnoreCase));
                    if (instance != null)
                    {
                        // The method returns at the first matching instance, so a null user here
                        // gives false without trying later affiliations.
                        user = TryCreateAuthUser(context, userId!, affiliation.Role);

                        return user != null;
                    }
                }
            }

            return false;
        }

        private static bool CheckClaims(ClaimsIdentity claimsIdentity, out string? email)
        {
            email = claimsIdentity.FindFirst(ClaimTypes.Email)?.Value;

            return !string.IsNullOrWhiteSpace(email);
        }

        /// <summary>
        /// A user already stored under the origin key is returned unchanged, so the role mapping
        /// below applies only to newly created users: Contact becomes External, User and
        /// Administrator become Full, and any other role becomes None.
        /// </summary>
        private static IUser? TryCreateAuthUser(IContext context, string? userId, UserRole role)
        {
            var user = context.Storage.LoadByOriginKey<IUser>(userId);

            if (user is { })
                return user;

            user = context.Storage.CreateTransientUser(userId);
            user.OriginKey = userId;
            user.Type = USER_TYPE;

            user.SetAttributeValue("AT_ID", userId);

            switch (role)
            {
                case UserRole.Contact:
                    user.SetRole(Role.External);
                    break;
                case UserRole.User:
                case UserRole.Administrator:
                    user.SetRole(Role.Full);
                    break;
                default:
                    user.SetRole(Role.None);
                    break;
            }

            context.Storage.StoreWithDependencies(user);

            return user;
        }

        /// <summary>
        /// When both given name and surname are blank, the whole Name claim goes into the last name
        /// and the first name stays as read. The email is written both as the profile email and as
        /// the Name property.
        /// </summary>
        private static void ApplyClaims(ClaimsIdentity claimsIdentity, IUser user)
        {
            string? firstName = claimsIdentity.FindFirst(ClaimTypes.GivenName)?.Value;
            string? lastName = claimsIdentity.FindFirst(ClaimTypes.Surname)?.Value;
            string? mail = claimsIdentity.FindFirst(ClaimTypes.Email)?.Value;

            if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
            {
                string? name = claimsIdentity.FindFirst(ClaimTypes.Name)?.Value;

                if (!string.IsNullOrWhiteSpace(name))
                    lastName = name;
            }

            user.SetAttributeValue("ATX_FIRST_NAME", firstName);
            user.SetAttributeValue("ATX_LAST_NAME", lastName);
            user.SetAttributeValue("ATX_PROFILE_EMAIL", mail);
            user.SetAttributeValue("application/x-property.Name", mail);
        }
    }
}
