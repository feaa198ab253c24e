/*
 * Authorizes a request from an EvvitorPrincipal that is already on HttpContext.User or, failing
 * that, one stored in the session under the principal type's full name. GetEvvitorPrincipal
 * restores a valid session principal onto HttpContext.User, except for UTX_WebUser users when the
 * storage context reports that no standard login is enabled. It then rejects principals that are
 * invalid, have no user, or carry the ATX_ROLE_INACTIVE flag. Unlike the token and connection
 * services, it never writes to the response.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using System;
using System.Web;
using SWI = Evvitor.Web.Interfaces;
using SWS = Evvitor.Web.Services;

namespace Evvitor.Web.Services
{
  public class EvvitorAuthorizeService : Evvitor.Base.Framework.Services.IServiceRegistrarServiceType, SWI.IAuthorizeService
  {
    public int Sequence
    {
      get
      {
        // The highest Sequence of the three authorize services here (token 15, connection 20).
        return 100;
      }
    }
    public string ServiceName
    {
      get
      {
        return "Evvitor Auth Service";
      }
    }

   /// <summary>
   /// True exactly when GetEvvitorPrincipal returns a principal; otherwise principal is null.
   /// </summary>
   public static bool IsAuthorized(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
      principal = GetEvvitorPrincipal(httpContext);
      return principal != null;
    }

    private static EvvitorPrincipal GetEvvitorPrincipal(HttpContextBase httpContext)
    {
      // A principal already on User is used as is, skipping the session lookup and the
      // login-enabled check.
      var contextPrincipal = httpContext?.User as EvvitorPrincipal;
      if (contextPrincipal == null && httpContext?.Session != null)
      {
        contextPrincipal = httpContext.Session[typeof(EvvitorPrincipal).FullName] as EvvitorPrincipal;
        if (contextPrincipal?.IsValid == true)
        {
          //If the user is an external user and the authentication mechanism is disabled, the user will be logged out.
          if (StringComparer.InvariantCulture.Equals(contextPrincipal.User.Type, "UTX_WebUser"))
          {
            // Only UTX_WebUser principals face this check. When the storage context is missing or
            // invalid the check is skipped and the session principal is restored.
            var ctx = WebApplication.Current.StorageContext;
            if (ctx != null && ctx.IsValid)
            {
              if (!AuthenticationHelper.HasAtLeastOneStandardLoginEnabled(ctx))
              {
                // Returns before User is assigned, so the session entry remains but the request is
                // not signed in.
                return null;
              }
            }
          }

          httpContext.User = contextPrincipal;
        }
      }
      // These final checks apply to both sources. For example, a session principal with
      // ATX_ROLE_INACTIVE set to true is restored onto User above but still yields null here.
      if (contextPrincipal?.IsValid != true)
        return null;
      else if (contextPrincipal.User == null || StorageUtility.GetAttributeValue<bool>(contextPrincipal.User, "ATX_ROLE_INACTIVE", false))
        return null;
      return contextPrincipal;
    }

    /// <summary>
    /// Yields true or null, never false.
    /// </summary>
    public System.Nullable<bool> AuthorizeCore(HttpContextBase httpContext, out IEvvitorPrincipal principal)
    {
      if (!IsAuthorized(httpContext, out principal))
        return new System.Nullable<bool>();
      else
        return true;
    }

    public System.Nullable<HttpValidationStatus> OnCacheAuthorization(HttpContextBase httpContext)
    {
      IEvvitorPrincipal principal;
      // Maps directly to Valid or Invalid, so this service never returns a null cache status.
      return IsAuthorized(httpContext, out principal) ? HttpValidationStatus.Valid : HttpValidationStatus.Invalid;
    }
  }
}
