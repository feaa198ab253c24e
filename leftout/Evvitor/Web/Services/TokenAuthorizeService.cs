/*
 * Authorizes API requests that carry an evvitor-auth-token header or query value. IsAuthorized
 * resolves the token to a UTX_AUTH_TOKEN user and checks that the route is an API route and that
 * the token's parent matches the requested automation, run or controller. It then checks expiry,
 * roles, the inactive flag and a per-host record. On success it signs the request in as the token
 * user through the session and HttpContext.User, and creates a host record on first use from that
 * host. Any rejection after the token is read ends the response with 401. CreateAuthTokenHost and
 * FindAuthTokenHost keep each host record's use count and last-use time.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using System;
using System.Globalization;
using System.Linq;
using System.Web;
using System.Web.Routing;
using SW = Evvitor.Base.WebUtilities;
using SWI = Evvitor.Web.Interfaces;

namespace Evvitor.Web.Services
{
  public class TokenAuthorizeService : Evvitor.Base.Framework.Services.IServiceRegistrarServiceType, SWI.IAuthorizeService
  {
    public int Sequence
    {
      get
      {
        // The lowest Sequence of the three authorize services in this document.
        return 15;
      }
    }
    public string ServiceName
    {
      get
      {
        return "TokenAuthorizeService";
      }
    }
    /// <summary>
    /// Three-way result: null when there is no request or no token, false when a token is present
    /// but rejected, and true when it is accepted.
    /// </summary>
    public static bool? IsAuthorized(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
      principal = null;
      HttpRequestBase httpRequestBase = httpContext != null ? httpContext.Request : null;
      if (httpRequestBase == null)
        return new bool?();
      // 1. check whether this an API token request
      string authToken = httpRequestBase.Headers["evvitor-auth-token"];
      // The header is read first; the query string is consulted only when the header is missing or
      // blank.
      if (string.IsNullOrWhiteSpace(authToken))
      {
        authToken = httpRequestBase.QueryString["evvitor-auth-token"];
        if (string.IsNullOrWhiteSpace(authToken))
          return new bool?();
      }
      bool throwExcpetion = true;
      // Every return false inside this try leaves throwExcpetion set, so the finally block answers
      // 401 and ends the response, including for non-API routes.
      try
      {
        // 2. check for auth token user
        httpRequestBase.Headers["evvitor-api-request"] = bool.TrueString;
        // The evvitor-api-request flag is set before the route is known, so it stays even when the
        // route check rejects the request. The route name comes from DataTokens: for example,
        // API_Automation passes and Default is rejected.
        RouteData routeData = RouteTable.Routes.GetRouteData(httpContext);
        if (!((routeData.DataTokens["RouteName"] as string) ?? "").StartsWith("API_", StringComparison.OrdinalIgnoreCase))
          // validation is not requested for non-API routes
          return false;

        var context = WebApplication.Current.StorageContext;
        if (context == null || !context.IsValid)
          return false;
        // The lookup is cached under a key containing the raw token, e.g.
        // TokenAuthorizeService.IsAuthorized(UTX_AUTH_TOKEN, abc) for token abc. The user must
        // have AT_ID equal to the token and be readable; a false result from the cache helper
        // counts as not found.
        IUser authUser = ContextUtility.TryGetCachedEntity(context, $"{nameof(TokenAuthorizeService)}.{nameof(IsAuthorized)}(UTX_AUTH_TOKEN, {authToken})", () =>
          StorageFindEntitiesUtility.FindEntity<IUser>(context.Storage, "AT_ID", authToken, PermissionType.Read, new[] { "UTX_AUTH_TOKEN" }), out IUser cachedUser) ? cachedUser : null;
        if (authUser == null)
          return false;
        // 3. check whether this auth token may be used for the requested entity
        string parentId = StorageUtility.GetAttributeValue<string>(authUser, "application/x-automation-parent-id", CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(parentId))
          return false;
        // For this fixed parent id the token is bound to controllers rather than an entity:
        // RestApi, Rest, Automation, or any controller type in DataTokens deriving from
        // ApiController. The id must still resolve to an automation entity.
        if ("771799E7-04F5-4532-B5FC-81375E994BB0".Equals(parentId, StringComparison.OrdinalIgnoreCase))
        {
          if (!routeData.Values.TryGetValue("controller", out var controllerNameObject))
            return false;
          var controllerName = controllerNameObject as string;
          if (!StringComparer.OrdinalIgnoreCase.Equals("RestApi", controllerName) &&
              !StringComparer.OrdinalIgnoreCase.Equals("Rest", controllerName) &&
              !StringComparer.OrdinalIgnoreCase.Equals("Automation", controllerName) &&
              !(routeData.DataTokens.TryGetValue("ControllerType", out var controllerTypeObject) && controllerTypeObject is Type controllerType && typeof(System.Web.Http.ApiController).IsAssignableFrom(controllerType)))
            return false;
          IEntity parentEntity;
          if (!AutomationUtility.TryGetAutomationEntity(context, parentId, out parentEntity))
            return false;
        }
        else if (routeData.Values.TryGetValue("id", out var id))
        {
          // With an id route value, the automation entity it names must have an origin key equal
          // to the parent id, compared case-insensitively.
          IEntity parentEntity;
          if (!AutomationUtility.TryGetAutomationEntity(context, $"{id}", out parentEntity))
            return false;
          if (!StringComparer.OrdinalIgnoreCase.Equals(parentId, parentEntity.OriginKey))
            return false;
        }
        else if (routeData.Values.TryGetValue("runId", out var runId))
        {
          // With runId instead, the run's ATX_ASSIGNED_TO relation must point at the token user
          // itself; this comparison uses string != and is therefore ordinal and case-sensitive.
          var run = StorageUtility.LoadByOriginKey<IEntity>(context.Storage, $"{runId}");
          if (run == null)
            return false;
          var assignedOriginKey = RelatedEntitiesContext.GetOriginKey(run, "ATX_ASSIGNED_TO");
          if (assignedOriginKey != authUser.OriginKey)
            return false;
        }
        else
          return false;
        // 4. validate auth token lifetime
        if (StorageUtility.GetAttributeValue<DateTime>(authUser, "AT_VALID_UNTIL", CultureInfo.InvariantCulture).Date < DateTime.Now.Date)
          return false;
        // 5. validate auth token roles
        if (UserUtility.GetRoles(authUser).IsEmpty() || StorageUtility.GetAttributeValue<bool>(authUser, "ATX_ROLE_INACTIVE"))
          return false;
        // 6. grant access (depends on access manager)
        string host = httpContext.Request.ServerVariables["REMOTE_ADDR"];
        // Host fallbacks run in order: REMOTE_ADDR, then the last X-Forwarded-For entry, then
        // UserHostAddress, then Unknown. For a header value of "a, b" the split yields " b",
        // keeping the space.
        if (string.IsNullOrWhiteSpace(host))
          host = httpContext.Request.ServerVariables["HTTP_X_FORWARDED_FOR"]?.Split(',').LastOrDefault();
        if (string.IsNullOrWhiteSpace(host))
          host = httpContext.Request.UserHostAddress;
        if (string.IsNullOrWhiteSpace(host))
          host = "Unknown";
        var iuserProxy = ProxyBase.Get(context, authUser);
        // The host record is cached per token user and host. The cache helper's return value is
        // ignored and tokenHost alone decides, with null meaning no record exists yet.
        ContextUtility.TryGetCachedEntity(context, $"{nameof(TokenAuthorizeService)}.{nameof(IsAuthorized)}(OTX_AUTH_TOKEN_HOST, {authUser.OriginKey}, {host})", () => FindAuthTokenHost(host, iuserProxy), out IEntity tokenHost);
        // An existing record outside the AVTX_AUTH_TOKEN_STATUS_ACTIVE state blocks the token for
        // that host; a missing record does not.
        if (tokenHost != null && !context.Behaviours.ReleaseBehaviour.IsInState(tokenHost, "AVTX_AUTH_TOKEN_STATUS_ACTIVE"))
          return false;
        // The principal is the token user itself, and it is set before any new host record is
        // created.
        principal = new EvvitorPrincipal(context, authUser);
        // 7. update session and context + persist
        if (httpContext.Session != null)
          httpContext.Session[typeof(Evvitor.Base.WebUtilities.Security.EvvitorPrincipal).FullName] = principal;

        httpContext.User = principal;

        // First use from a host creates its record inside a storage transaction. If creation or
        // logging throws, Commit is not reached and throwExcpetion stays true, so the finally
        // block still answers 401.
        if (tokenHost == null)
          using (TransactionScope transaction = new TransactionScope(context.Storage))
          {
            tokenHost = CreateAuthTokenHost(host, iuserProxy);
            // The Token placeholder receives the token user's origin key, not the token string.
            LoggingUtility.LogInformation(context.EventLog, 0, "New token host was created for {Host} for token {Token}. Token host origin key {OriginKey}", host, iuserProxy.OriginKey, tokenHost.OriginKey);
            transaction.Commit();
          }
        throwExcpetion = false;
        return true;
      }
      finally
      {
        if (throwExcpetion)
        {
          // Unlike the 403 with a message body in ConnectionAuthorizeService, rejection here is a
          // bodiless 401 marked by the evvitor-response-closed header.
          httpContext.Response.StatusCode = 401;
          httpContext.Response.StatusDescription = "Unauthorized";
          httpContext.Response.Headers["evvitor-response-closed"] = bool.TrueString;
          httpContext.Response.Flush();
          httpContext.Response.End();
        }
      }
    }

    /// <summary>
    /// Inserts an AuthTokenHost entry under the token user's proxy through the Automation facet,
    /// acting as administrator with the system user. It then sets AT_ID to the host, runs the
    /// release behaviour's automatic transitions, and starts ATX_AUTH_COUNT at 1 with ATX_AUTH_ON
    /// set to now. A null proxy throws ParameterException.
    /// </summary>
    internal static IEntity CreateAuthTokenHost(string host, Evvitor.Base.Framework.BusinessObjects.ProxyBase authTokenProxy)
    {
      if (authTokenProxy == null)
        throw new ParameterException(nameof(authTokenProxy), nameof(CreateAuthTokenHost));

      var authHostToken = ContextToken.CreateContextToken(authTokenProxy.Context.Facets["Automation"], authTokenProxy.Context, Role.Administrator, authTokenProxy.Context.Storage.GetSystemUser());
      var tokenHost = authHostToken.FacetView.DataSource.Insert(authHostToken, authTokenProxy, "AuthTokenHost", host).PrimaryEntity;
      StorageUtility.SetAttributeValue(tokenHost, "AT_ID", CultureInfo.InvariantCulture, host);
      authTokenProxy.Context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(tokenHost);
      StorageUtility.SetAttributeValue(tokenHost, "ATX_AUTH_COUNT", CultureInfo.InvariantCulture, 1);
      StorageUtility.SetAttributeValue(tokenHost, "ATX_AUTH_ON", CultureInfo.InvariantCulture, DateTime.Now);
      return tokenHost;
    }

    /// <summary>
    /// Uses the same administrator context as CreateAuthTokenHost to find the first entity under
    /// the token user's proxy with type OTX_AUTH_TOKEN_HOST and AT_ID exactly equal to host. When
    /// found, it raises ATX_AUTH_COUNT by one (e.g. 4 to 5) and sets ATX_AUTH_ON to now; otherwise
    /// it returns null. A null proxy throws ParameterException.
    /// </summary>
    internal static IEntity FindAuthTokenHost(string host, Evvitor.Base.Framework.BusinessObjects.ProxyBase authTokenProxy)
    {
      if (authTokenProxy == null)
        throw new ParameterException(nameof(authTokenProxy), nameof(FindAuthTokenHost));
      var authHostToken = ContextToken.CreateContextToken(authTokenProxy.Context.Facets["Automation"], authTokenProxy.Context, Role.Administrator, authTokenProxy.Context.Storage.GetSystemUser());
      var tokenHost = authHostToken.FacetView.DataSource.GetProxies(authHostToken, authTokenProxy).Select(proxy=> proxy.PrimaryEntity).FirstOrDefault(ath => StorageUtility.GetAttributeValue<string>(ath, "AT_ID", CultureInfo.InvariantCulture) == host && ath.Type == "OTX_AUTH_TOKEN_HOST");
      if (tokenHost != null)
        StorageUtility.SetAttributeValue(tokenHost, "ATX_AUTH_COUNT", CultureInfo.InvariantCulture, StorageUtility.GetAttributeValue<int>(tokenHost, "ATX_AUTH_COUNT", CultureInfo.InvariantCulture) + 1);
      if (tokenHost != null)
        StorageUtility.SetAttributeValue(tokenHost, "ATX_AUTH_ON", CultureInfo.InvariantCulture, DateTime.Now);
      return tokenHost;
    }

    public System.Nullable<bool> AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
      // Passes the three-way result through unchanged.
      return IsAuthorized(httpContext, out principal);
    }

    public System.Nullable<HttpValidationStatus> OnCacheAuthorization(HttpContextBase httpContext)
    {
      IEvvitorPrincipal principal;
      // Null stays null, true maps to Valid and false to Invalid. Calling this runs the full
      // check, with its response and storage side effects.
      var authorized = AuthorizeCore(httpContext, out principal);
      if (!authorized.HasValue)
        return new HttpValidationStatus?();
      if (authorized.Value)
        return HttpValidationStatus.Valid;
      return HttpValidationStatus.Invalid;
    }
  }
}
