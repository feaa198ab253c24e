/*
 * Action filter, separate from the storage-context filters, that requires the current principal to
 * be an EvvitorPrincipal in the role named by the route value "data". On success the principal
 * reaches the action through validatedUser. Otherwise an unauthorized result is set.
 */
using System.Web;
using System.Web.Mvc;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security; 

namespace Evvitor.Web.Interfaces.Filters
{
    public class CheckCurrentUserAttribute : ActionFilterAttribute
    {        
        protected virtual string Message
        {
            get
            {
                return "The current user is not valid!";
            }
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var user = filterContext.HttpContext.User as EvvitorPrincipal;
            // A principal of any other type, or no principal at all, counts as not authenticated.
            bool isAuthenticated = user != null;
            // The role name is the route value "data" read as a string; without a principal this
            // is false.
            bool isAuthorized = user?.IsInRole(filterContext.RouteData.Values["data"] as string) ?? false;                               

            if (!isAuthenticated || !isAuthorized)
            {
                SetError(filterContext, isAuthenticated, isAuthorized);
                return;
            }
            if (filterContext.ActionParameters.ContainsKey("validatedUser"))
            {
                filterContext.ActionParameters["validatedUser"] = user;
            }
        }

        protected void SetError(ActionExecutingContext filterContext, bool isAuthenticated, bool isAuthorized)
        {            
            ActionResult result;
            // Both flags are passed on to TrySetError together with the UnAuthorized result type.
            if (new OperationResult(OperationResultType.UnAuthorized).AppendFormat(Message).TrySetError(filterContext, out result, isAuthenticated: isAuthenticated, isAuthorized: isAuthorized))
            {                
                filterContext.Result = result;
            }
        }
    }
}
