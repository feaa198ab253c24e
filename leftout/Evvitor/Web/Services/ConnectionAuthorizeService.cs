/*
 * Authorizes a request that carries an evvitor-distribution-token by finding a connection item in
 * the master or slave storage whose connection-target-token equals that token, then signs the
 * request in as the storage's system user. IsAuthorized does the work and stores the resulting
 * principal in the session and on HttpContext.User. AuthorizeCore and OnCacheAuthorization wrap
 * that result in the nullable values the authorize-service interface expects. A request without a
 * usable token is left untouched, while a token request that fails the lookup has its response
 * ended with status 403.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using System.Linq;
using System.Web;
using SW = Evvitor.Base.WebUtilities;
using SWI = Evvitor.Web.Interfaces;

namespace Evvitor.Web.Services
{
  public class ConnectionAuthorizeService : Evvitor.Base.Framework.Services.IServiceRegistrarServiceType, SWI.IAuthorizeService
  {
    public int Sequence
    {
      get
      {
        // Sits between the Sequence values of TokenAuthorizeService (15) and
        // EvvitorAuthorizeService (100) in this document.
        return 20;
      }
    }
    public string ServiceName
    {
      get
      {
        return "ConnectionAuthorizeService";
      }
    }
    /// <summary>
    /// Returns true only when a connection matches the token; the out principal stays null on every
    /// other path.
    /// </summary>
    public static bool IsAuthorized(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
      principal = null;
      HttpRequestBase httpRequestBase = httpContext != null ? httpContext.Request : null;
      if (httpRequestBase == null)
      {
        return false;
      }
      // 1. check whether this a distribution request
      if (!httpRequestBase.Headers.AllKeys.Contains("evvitor-distribution-token") && httpRequestBase.Form["evvitor-distribution-token"] == null)
      {
        return false;
      }
      // The form field wins over the header when both are sent. The check above passes if the
      // header key exists or the form field is non-null, so a header that is present but blank
      // arrives here as whitespace and is rejected without touching the response.
      string distributionToken = httpRequestBase.Form["evvitor-distribution-token"] ?? httpRequestBase.Headers["evvitor-distribution-token"];
      if (string.IsNullOrWhiteSpace(distributionToken))
      {
        return false;
      }
      // 2. check for connection token
      bool throwExcpetion = true;
      // From here on, any path that does not reach the success assignment leaves throwExcpetion
      // true, so the finally block ends the response with 403. This covers an empty connection
      // result and a missing or invalid storage context alike.
      try
      {
        SW.StorageContext context = WebApplication.Current.StorageContext;
        if (context != null && context.IsValid)
        {
          // Searches items of the two connection storage types whose connection-target-token
          // attribute equals the token, ordered by AT_ID; only whether any match exists is used.
          var connections = StorageFindEntitiesUtility.FindEntities(
            context.Storage,
            StorageUtility.YieldThis(new OrderByAttribute("AT_ID", true, AttributeDataType.String, true)),
            -1,
            StorageUtility.YieldThis(typeof(IItem)).ToArray(),
            new[] { "OTX_MASTER_STORAGE", "OTX_SLAVE_STORAGE" },
            new ViewAttributeFilter("application/x-attribute.connection-target-token", distributionToken)
          );
          if (connections == null || connections.IsEmpty())
          {
            return false;
          }
          // The principal is built for the storage's system user, not for a user taken from the
          // matched connection.
          var connectionTo = context.Storage.GetSystemUser();
          principal = new EvvitorPrincipal(context, connectionTo);
          // 3. update session and context
          if (httpContext.Session != null)
            httpContext.Session[typeof(Evvitor.Base.WebUtilities.Security.EvvitorPrincipal).FullName] = principal;

          // The session entry is stored under the same key that EvvitorAuthorizeService reads, so
          // later requests in the same session can find this principal there.
          httpContext.User = principal;
          throwExcpetion = false;
          return true;
        }
      }
      finally
      {
        if (throwExcpetion)
        {
          httpContext.Response.StatusCode = 403;
          httpContext.Response.StatusDescription = "Unauthorized";
          httpContext.Response.Write(Evvitor.Base.Resources.Log_Unauthorized);
          httpContext.Response.Flush();
          httpContext.Response.End();
        }
      }
      // Reached when the storage context is null or invalid, after the finally block has already
      // written and ended the 403 response.
      return false;
    }
    /// <summary>
    /// Maps a failed check to null rather than false, so this method yields only true or null.
    /// </summary>
    public System.Nullable<bool> AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
      if (!IsAuthorized(httpContext, out principal))
      {
        return new System.Nullable<bool>();
      }
      return true;
    }

    /// <summary>
    /// Runs the full check, including its response side effects. Because AuthorizeCore gives only
    /// true or null, the result here is Valid or null.
    /// </summary>
    public System.Nullable<HttpValidationStatus> OnCacheAuthorization(HttpContextBase httpContext)
    {
      IEvvitorPrincipal principal;
      var authorized = AuthorizeCore(httpContext, out principal);
      if (!authorized.HasValue)
        return new HttpValidationStatus?();
      if (authorized.Value)
        return HttpValidationStatus.Valid;
      return HttpValidationStatus.Invalid;
    }
  }
}
