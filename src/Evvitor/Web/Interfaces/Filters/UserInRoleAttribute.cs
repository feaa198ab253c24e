/*
 * Action filter that lets the action run only if the current user is an EvvitorPrincipal in one of
 * the configured roles. Roles are given either as strings or as Role enum values, which are turned
 * into their names. On refusal it builds an UnAuthorized OperationResult and passes it to
 * ControllerUtility.TrySetError. When that call returns true, its result replaces the action's
 * result and the action does not run.
 */
using System;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.WebUtilities.Security;

namespace Evvitor.Web.Interfaces.Filters {
    public class UserInRoleAttribute : ActionFilterAttribute {
        public UserInRoleAttribute(params string[] roles) {
            // A null array, which is only possible when null is passed explicitly, becomes empty
            // and therefore means no restriction.
            Roles = roles ?? new string[0];
        }

        public UserInRoleAttribute(params Role[] roles) {
            Roles = roles == null ? new string[0] : roles.Select(r => Enum.GetName(typeof(Role), r)).ToArray();
        }

        public string[] Roles { get; }

        public override void OnActionExecuting(ActionExecutingContext filterContext) {
            var user = filterContext.HttpContext.User as EvvitorPrincipal;
            // No roles means no restriction. Otherwise the user must be a EvvitorPrincipal holding
            // at least one listed role; any other principal type is refused.
            if (!(Roles.Length == 0 || (user != null && Roles.Any(user.IsInRole)))) {
                ActionResult result;
                // The argument user != null tells TrySetError whether the request carried an
                // EvvitorPrincipal at all.
                if (ControllerUtility.TrySetError(new OperationResult(OperationResultType.UnAuthorized).AppendFormat("The request was not authorized"), filterContext, out result, HttpStatusCode.Unused, user != null, false)) {
                    filterContext.Result = result;
                }
            } else {
                base.OnActionExecuting(filterContext);
            }
        }
    }
}
