using System;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;

using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.WebUtilities.Security;
using Evvitor.Web.Interfaces;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Web.Filters
{
    /// <summary>
    /// Determines the access control based for a session started by a user with a certain role.
    /// </summary>
    /// <seealso cref="System.Web.Mvc.AuthorizeAttribute" />
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class RouteRoleAuthorizeAttribute : AuthorizeAttribute
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RouteRoleAuthorizeAttribute" /> class.
        /// </summary>
        /// <param name="role">The required role.</param>
        /// <exception cref="ParameterException">
        /// role
        /// </exception>
        public RouteRoleAuthorizeAttribute(string role, bool allowAnonymous = false)
        {
            // A null, empty or whitespace role is rejected when the attribute is constructed.
            if (String.IsNullOrWhiteSpace(role))
            {
                throw new ParameterException(nameof(role), ".ctor");
            }

            Role = role;
            AllowAnonymous = allowAnonymous;
        }

        public bool AllowAnonymous { get; }

        public string Role { get; }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// The check runs only for non-public controllers whose "data" route value equals Role,
        /// ignoring case. Every other request passes this filter unchecked.
        /// </summary>
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            // controllers which shall be authorized with this attribute have to be public solely (implementing interface IPublicController)
            // and the data route parameter have to contain the role information
            if (filterContext.Controller != null && !(filterContext.Controller is IPublicController)
                && filterContext.RouteData.Values.ContainsKey("data")
                && this.Role.Equals((string)filterContext.RouteData.Values["data"], StringComparison.OrdinalIgnoreCase))
            {
                base.OnAuthorization(filterContext);
            }
        }

        #endregion Public Methods

        #region Protected Methods

        protected override bool AuthorizeCore(System.Web.HttpContextBase httpContext)
        {
            // A principal already on the request wins. A principal stored in session is used only
            // when the request has none and it passes the principal filter's checks (valid, and not
            // a web user whose login method is disallowed); it is then copied onto the request.
            EvvitorPrincipal principal = httpContext.User as EvvitorPrincipal;
            if (principal == null)
            {
                principal = httpContext.Session[typeof(EvvitorPrincipal).FullName] as EvvitorPrincipal;
                if (principal?.IsValid != true || EvvitorPrincipalFilterAttribute.IsDisallowedAuthMethodsUser(principal.User))
                    principal = null;
                if (principal != null)
                    httpContext.User = principal;
            }
            // With no principal at all, access depends only on AllowAnonymous.
            if (principal == null)
                return this.AllowAnonymous;
            return principal.IsInRole(this.Role);
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            // Not written to the event log. When TrySetError gives no result, the base sets its
            // unauthorized result.
            if (ControllerUtility.TrySetError(OperationResultUtility.AppendFormat(new OperationResult(OperationResultType.UnAuthorized), "The request was not authorized!"), filterContext, out var result, isAuthenticated: filterContext.HttpContext.User is EvvitorPrincipal, isAuthorized: false))
            {
                filterContext.Result = result;
            }
            else
            {
                base.HandleUnauthorizedRequest(filterContext);
            }
        }

        #endregion Protected Methods
    }
}
