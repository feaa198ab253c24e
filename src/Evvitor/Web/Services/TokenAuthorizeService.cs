/*
 * Authorizes API requests that carry a token in the evvitor-auth-token header or query string.
 * IsAuthorized returns null when there is no request or no token, leaving the decision to other
 * services. It returns false on the first failed check and true once a principal is set. In order,
 * it checks the route, the storage context, the token's user and its validity, the automation id
 * and the route-specific rules, then the host's state. Once a token is present, any outcome other
 * than true, including an exception, ends the response with 401. Each successful client address
 * gets a host record per token user; an existing one has its count bumped, and a new one is
 * created on first success.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Models.Menu;
using LocalizationHelpers = System.Web.LocalizationHelpers;

namespace Evvitor.Web.Services
{
	/// <inheritdoc cref="IAuthorizeService" />
	public class TokenAuthorizeService : IAuthorizeService
	{
	  /// <inheritdoc />
	  public int Sequence
	  {
	    get { return 15; }
	  }

	  /// <inheritdoc />
	  public string ServiceName
	  {
	    get { return "TokenAuthorizeService"; }
	  }

	  /// <summary>
	  ///   Checks if the given context is authorized by checking the HTTP header for an auth token
	  /// </summary>
	  /// <param name="httpContext">HTTP context</param>
	  /// <param name="principal">Evvitor principal</param>
	  /// <returns>True if the context is authorized</returns>
	  public static bool? IsAuthorized(HttpContextBase httpContext, out IEvvitorPrincipal principal)
	  {
	    // Cleared first, so every early exit leaves the caller with no principal.
	    principal = null;
	    HttpRequestBase request = httpContext?.Request;
	    if (request == null)
	    {
	      return null;
	    }

	    // The header wins; the query string is consulted only when the header is blank.
	    string authToken = request.Headers["evvitor-auth-token"];
	    if (string.IsNullOrWhiteSpace(authToken))
	    {
	      authToken = request.QueryString["evvitor-auth-token"];
	      if (string.IsNullOrWhiteSpace(authToken))
	      {
	        return null;
	      }
	    }

	    // Stays true until the last line of the try block, so every false return or thrown
	    // exception below triggers the 401 in the finally block.
	    bool unauthorizedResponse = true;
	    try
	    {
	      // Set before any check, so the marker is present whether or not authorization succeeds.
	      request.Headers["evvitor-api-request"] = bool.TrueString;
	      RouteData routeData = RouteTable.Routes.GetRouteData(httpContext);
	      var routeName = routeData?.DataTokens["RouteName"] as string;
	      // Tokens are accepted only on routes whose RouteName data token starts with "API_" in
	      // any case; for example "api_users" passes, and missing route data fails.
	      if (routeName == null || !routeName.StartsWith("API_", StringComparison.OrdinalIgnoreCase))
	      {
	        return false;
	      }

	      StorageContext context = WebApplication.Current.StorageContext;
	      if (context == null || !context.IsValid)
	      {
	        return false;
	      }

	      // Looks up the user whose AT_ID equals the token, restricted to the UTX_AUTH_TOKEN type.
	      // The cache key embeds the token, so repeat requests with the same token share one
	      // entry. If the lookup reports failure, iuser is null and IsValidUser rejects it.
	      IUser iuser = ContextUtility.TryGetCachedEntity(context, "TokenAuthorizeService.IsAuthorized(UTX_AUTH_TOKEN, " + authToken + ")", () => context.Storage.FindEntity<IUser>("AT_ID", authToken, default(PermissionType), new[] { "UTX_AUTH_TOKEN" }), out IUser cachedUser) ? cachedUser : null;
	      if (!IsValidUser(iuser))
	      {
	        return false;
	      }

	      // Caches the token user's permissions before the route checks that follow.
	      context.Storage.Execute(new CacheUserPermissionsCommand(iuser));

	      // A token user without an automation parent id is rejected.
	      string automationId = StorageUtility.GetAttributeValue<string>(iuser, "application/x-automation-parent-id", CultureInfo.InvariantCulture);
	      if (string.IsNullOrWhiteSpace(automationId))
	      {
	        return false;
	      }

	      if (!IsRestApiCallAllowed(automationId, routeData, context, iuser))
	      {
	        return false;
	      }

	      string host = FindHostAddress(httpContext);

	      ProxyBase iuserProxy = ProxyBase.Get(context, iuser);
	      // The host lookup is cached per token-user origin key and client address; a null result
	      // means no host record exists yet.
	      ContextUtility.TryGetCachedEntity(context, "TokenAuthorizeService.IsAuthorized(OTX_AUTH_TOKEN_HOST, " + iuser.OriginKey + ", " + host + ")", () => FindAuthTokenHost(host, iuserProxy), out IEntity hostItem);
	      if (hostItem != null)
	      {
	        // A known host must be in the active status; an unknown host passes here and is
	        // created in HandleAuthorized.
	        if(!context.Behaviours.ReleaseBehaviour.IsInState(hostItem, "AVTX_AUTH_TOKEN_STATUS_ACTIVE"))
	        {
	          return false;
	        }
	      }

	      // hostItem is passed by ref, so a newly created host record replaces the null.
	      principal = HandleAuthorized(httpContext, context, iuser, host, iuserProxy, ref hostItem);
	      unauthorizedResponse = false;
	      return true;
	    }
	    finally
	    {
	      // Writes 401 and a response-closed marker header, then flushes and ends the response so
	      // the pipeline stops here.
	      if (unauthorizedResponse)
	      {
	        httpContext.Response.StatusCode = 401;
	        httpContext.Response.StatusDescription = "Unauthorized";
	        httpContext.Response.Headers["evvitor-response-closed"] = bool.TrueString;
	        httpContext.Response.Flush();
	        httpContext.Response.End();
	      }
	    }
	  }

    private static string FindHostAddress(HttpContextBase httpContext)
    {
      string host = httpContext.Request.ServerVariables["REMOTE_ADDR"];
      if (string.IsNullOrWhiteSpace(host))
      {
	      string forwardedFor = httpContext.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
	      host = forwardedFor?.Split(',').LastOrDefault();
      }

      if (string.IsNullOrWhiteSpace(host))
      {
        host = httpContext.Request.UserHostAddress;
      }

      if (string.IsNullOrWhiteSpace(host))
      {
        host = "Unknown";
      }

      return host;
    }

    /// <summary>
    /// Stores the principal in the session when one exists and sets it as the request user. It
    /// creates the host record only when the lookup found none.
    /// </summary>
    private static IEvvitorPrincipal HandleAuthorized(HttpContextBase httpContext, StorageContext context, IUser iuser, string host, ProxyBase iuserProxy, ref IEntity hostItem)
    {
      IEvvitorPrincipal principal = new EvvitorPrincipal(context, iuser);
      if (httpContext.Session != null)
      {
	      httpContext.Session[typeof(EvvitorPrincipal).FullName] = principal;
      }

      httpContext.User = principal;
      if (hostItem == null)
      {
				// The using declaration disposes the transaction at the end of the method; Commit
				// runs after the host is created and logged.
				using var transaction = new TransactionScope(context.Storage);
	      hostItem = CreateAuthTokenHost(host, iuserProxy);
	      LoggingUtility.LogInformation(context.EventLog, 0, "New token host was created for {Host} for token {Token}. Token host origin key {OriginKey}", host, iuserProxy.OriginKey, hostItem.OriginKey);
	      transaction.Commit();
      }

      return principal;
    }

    /// <summary>
    /// The fixed automation id is allowed only on the RestApi, Rest or Automation controllers, or
    /// on a route whose controller type derives from ApiController, and its automation entity must
    /// exist. Any other id is checked against the specific task or run named in the route.
    /// </summary>
    private static bool IsRestApiCallAllowed(string automationId, RouteData routeData, IContext context, IUser iuser)
    {
      if ("771799E7-04F5-4532-B5FC-81375E994BB0".Equals(automationId, StringComparison.OrdinalIgnoreCase))
      {
	      object controller;
	      if (!routeData.Values.TryGetValue("controller", out controller))
	      {
		      return false;
	      }

	      var controllerString = controller as string;
	      if (!"RestApi".Equals(controllerString, StringComparison.OrdinalIgnoreCase)
	          && !"Rest".Equals(controllerString, StringComparison.OrdinalIgnoreCase)
	          && !"Automation".Equals(controllerString, StringComparison.OrdinalIgnoreCase))
	      {
		      object controllerType;
		      if (!routeData.DataTokens.TryGetValue("ControllerType", out controllerType))
		      {
			      return false;
		      }

		      var type = controllerType as Type;
		      if (type == null || !typeof(ApiController).IsAssignableFrom(type))
		      {
			      return false;
		      }
	      }

	      if (!AutomationUtility.TryGetAutomationEntity(context, automationId, out var _))
	      {
		      return false;
	      }
      }
      else
      {
	      return IsSpecificAutomationTaskCallAllowed(automationId, routeData, context, iuser);
      }

      return true;
    }

    /// <summary>
    /// With an "id" route value, the automation it names must exist and its origin key must equal
    /// the token's automation id. Without one, a "runId" value is required, and that run must be
    /// assigned (ATX_ASSIGNED_TO) to the token user. A route with neither value is refused.
    /// </summary>
    private static bool IsSpecificAutomationTaskCallAllowed(string automationId, RouteData routeData, IContext context, IUser iuser)
    {
      object id;
      if (routeData.Values.TryGetValue("id", out id))
      {
	      if (!AutomationUtility.TryGetAutomationEntity(context, string.Format("{0}", id), out var automationTask))
	      {
		      return false;
	      }

	      if (!StringComparer.OrdinalIgnoreCase.Equals(automationId, automationTask.OriginKey))
	      {
		      return false;
	      }
      }

      else
      {
	      object runId;
	      if (routeData.Values.TryGetValue("runId", out runId))
	      {
		      IEntity automationRun = context.Storage.LoadByOriginKey<IEntity>(string.Format("{0}", runId));
		      if (automationRun == null)
		      {
			      return false;
		      }

		      if (RelatedEntitiesContext.GetOriginKey(automationRun, "ATX_ASSIGNED_TO") !=
		          iuser.OriginKey)
		      {
			      return false;
		      }
	      }
	      else
	      {
		      return false;
	      }
      }

      return true;
    }

    private static bool IsValidUser(IUser iuser)
    {
      if (iuser == null)
      {
        return false;
      }

      // Compares dates only, so a token valid until a given day still works for all of that day.
      if (iuser.GetAttributeValue<DateTime>("AT_VALID_UNTIL", CultureInfo.InvariantCulture).Date < DateTime.Now.Date)
      {
        return false;
      }

      // A user with no roles, or with ATX_ROLE_INACTIVE set, is refused.
      if (UserUtility.GetRoles(iuser).IsEmpty() || iuser.GetAttributeValue<bool>("ATX_ROLE_INACTIVE"))
      {
        return false;
      }

      return true;
    }

    /// <inheritdoc />
    public bool? AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
	    return IsAuthorized(httpContext, out principal);
    }

    /// <inheritdoc />
    public HttpValidationStatus? OnCacheAuthorization(HttpContextBase httpContext)
    {
	    // Runs the full check, including any 401 response, and maps null to null, true to Valid
	    // and false to Invalid.
	    bool? hasAttribute = AuthorizeCore(httpContext, out _);
	    if (hasAttribute == null)
	    {
		    return null;
	    }

	    if (hasAttribute.Value)
	    {
		    return HttpValidationStatus.Valid;
	    }

	    return HttpValidationStatus.Invalid;
    }

    /// <summary>
    ///   Creates an auth token host
    /// </summary>
    /// <param name="host">IP address</param>
    /// <param name="authTokenProxy">Proxy to be used when creating the token host</param>
    /// <returns>Created auth token host</returns>
    internal static IEntity CreateAuthTokenHost(string host, ProxyBase authTokenProxy)
    {
      if (authTokenProxy == null)
      {
	      throw new ParameterException(nameof(authTokenProxy), nameof(CreateAuthTokenHost));
      }

      // Acts on the "Automation" facet as Administrator with the storage's system user rather than
      // as the token user.
      ContextToken contextToken = ContextToken.CreateContextToken(authTokenProxy.Context.Facets["Automation"], authTokenProxy.Context, Role.Administrator, authTokenProxy.Context.Storage.GetSystemUser());
      // Inserts an "AuthTokenHost" under the token proxy and stores the address in AT_ID, which
      // FindAuthTokenHost matches against. Auto transitions run before the count starts at 1 and
      // the timestamp is set.
      IEntity item = contextToken.FacetView.DataSource.Insert(contextToken, authTokenProxy, "AuthTokenHost", host).PrimaryEntity;
      item.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, host);
      authTokenProxy.Context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(item);
      item.SetAttributeValue("ATX_AUTH_COUNT", CultureInfo.InvariantCulture, 1);
      item.SetAttributeValue("ATX_AUTH_ON", CultureInfo.InvariantCulture, DateTime.Now);
      return item;
    }

    /// <summary>
    ///   Finds auth token host
    /// </summary>
    /// <param name="host">IP address</param>
    /// <param name="authTokenProxy">Proxy to be used for finding the token host</param>
    /// <returns>Found auth token host or null when not found</returns>
    internal static IEntity FindAuthTokenHost(string host, ProxyBase authTokenProxy)
    {
      if (authTokenProxy == null)
      {
	      throw new ParameterException(nameof(authTokenProxy), nameof(FindAuthTokenHost));
      }

      ContextToken contextToken = ContextToken.CreateContextToken(authTokenProxy.Context.Facets["Automation"], authTokenProxy.Context, Role.Administrator, authTokenProxy.Context.Storage.GetSystemUser());
      // Takes the first related entity of type OTX_AUTH_TOKEN_HOST whose AT_ID equals the address
      // exactly, with case and spaces included.
      IEntity item = contextToken.FacetView.DataSource.GetProxies(contextToken, authTokenProxy).Select(proxy => proxy.PrimaryEntity).FirstOrDefault(ath => ath.GetAttributeValue<string>("AT_ID", CultureInfo.InvariantCulture) == host && (ath.Type == "OTX_AUTH_TOKEN_HOST"));
      if (item != null)
      {
	      // Each lookup that finds a host counts as one authorization, for example 4 becomes 5,
	      // and also refreshes ATX_AUTH_ON.
	      item.SetAttributeValue("ATX_AUTH_COUNT", CultureInfo.InvariantCulture, item.GetAttributeValue<int>("ATX_AUTH_COUNT", CultureInfo.InvariantCulture) + 1);
      }

      if (item != null)
      {
	      item.SetAttributeValue("ATX_AUTH_ON", CultureInfo.InvariantCulture, DateTime.Now);
      }

      return item;
    }
	}
}
