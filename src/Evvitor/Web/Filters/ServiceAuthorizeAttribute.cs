using System.Net;
using System.Web;
using System.Web.Mvc;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using Evvitor.Web.Services;

namespace Evvitor.Web.Filters
{
    /// <summary>
    /// Filters access to controls and actions depending
    /// on the caller of the control or action.
    /// </summary>
    public sealed class ServiceAuthorizeAttribute : AuthorizeAttribute
    {
        #region Public Methods

        /// <summary>
        /// Runs the authorization procedure if the context is no public context.
        /// </summary>
        /// <param name="filterContext">The filter context.</param>
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            // Public controllers skip the check unless the user is a EvvitorPrincipal whose
            // IsValid is false. An absent or non-Evvitor user counts as valid here.
            if (filterContext.Controller == null || !(filterContext.Controller is IPublicController) || !((filterContext.HttpContext?.User as EvvitorPrincipal)?.IsValid ?? true))
            {
                base.OnAuthorization(filterContext);
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Checks if the user is authorized at the current resource.
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        protected override bool AuthorizeCore(System.Web.HttpContextBase httpContext)
        {
            // The first service that gives a non-null answer decides, in the order the locator
            // returns them. If no service answers, access is denied.
            foreach (var authService in ServiceLocator.Current.GetAllServices<IAuthorizeService>())
            {
                var authResult = authService.AuthorizeCore(httpContext, out var principal);

                if (authResult != null)
                {
                    return authResult.Value;
                }
            }

            return false;
        }

        /// <summary>
        /// Redirects to an unauthorized result or calls the base.
        /// </summary>
        /// <param name="filterContext">The filter context.</param>
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            if(ControllerUtility.TrySetError(OperationResultUtility.AppendFormat(new OperationResult(OperationResultType.UnAuthorized), "The request was not authorized"),filterContext,out var result, isAuthenticated: filterContext.HttpContext.User is EvvitorPrincipal, isAuthorized: false))
            {
                filterContext.Result = result;

                // No-cache and a 401 status are set only when TrySetError produced a result.
                filterContext.HttpContext.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                filterContext.HttpContext.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            }
            else
            {
                base.HandleUnauthorizedRequest(filterContext);
            }
        }

        /// <summary>
        /// Decides whether a cached response may be served, using the same first-answer rule. It
        /// defaults to Invalid.
        /// </summary>
        protected override HttpValidationStatus OnCacheAuthorization(HttpContextBase httpContext)
        {
            foreach (var authService in ServiceLocator.Current.GetAllServices<IAuthorizeService>())
            {
                var authResult = authService.OnCacheAuthorization(httpContext);

                if (authResult != null)
                {
                    return authResult.Value;
                }
            }

            return HttpValidationStatus.Invalid;

        }

        #endregion Protected Methods
    }
}
