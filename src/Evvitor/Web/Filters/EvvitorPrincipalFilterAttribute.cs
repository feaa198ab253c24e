/*
 * Before each action, copies the Evvitor principal kept in session onto the request when the
 * request does not already carry one. The session entry is used only if it is valid and its user
 * is not a barred web user. RouteRoleAuthorizeAttribute reuses the same barring check.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.Authentication;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using System;
using System.Web.Mvc;

namespace Evvitor.Web.Filters
{
    public class EvvitorPrincipalFilterAttribute : ActionFilterAttribute
    {
        #region Public Methods

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Restores a valid session principal onto the request, but only when the request user
            // is not already a EvvitorPrincipal.
            if (!(filterContext.HttpContext.User is EvvitorPrincipal) && filterContext.HttpContext.Session[typeof(EvvitorPrincipal).FullName] is EvvitorPrincipal evvitorPrincipal && evvitorPrincipal?.IsValid == true)
            {
                if (!IsDisallowedAuthMethodsUser(evvitorPrincipal.User))
                    filterContext.HttpContext.User = evvitorPrincipal;
            }
            base.OnActionExecuting(filterContext);
        }

        /// <summary>
        /// Returns true only for users whose type is exactly UTX_WebUser, and only when the storage
        /// context is present and valid and has no standard login enabled. A null or invalid
        /// storage context leaves the user allowed.
        /// </summary>
        internal static bool IsDisallowedAuthMethodsUser(IUser user)
        {
            if (string.Equals(user.Type, "UTX_WebUser", StringComparison.InvariantCulture))
            {
                var storageContext = WebApplication.Current.StorageContext;
                if (storageContext != null && storageContext.IsValid && !AuthenticationHelper.HasAtLeastOneStandardLoginEnabled(storageContext))
                {
                    return true;
                }

            }
            return false;
        }

        #endregion Public Methods
    }
}
