/*
 * Base action filter that checks the web application's storage context exists and is valid. It can
 * also reject non-AJAX requests, and it passes the context to an action parameter named
 * validatedContext. Derived filters call this first and continue only while filterContext.Result
 * is still null; setting Result keeps MVC from running the action.
 */
namespace Evvitor.Web.Interfaces.Filters
{
    using System.Web;
    using System.Web.Mvc;

    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.WebUtilities;

    public class CheckCurrentContextAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// When true, a request that is not an AJAX request gets an error result.
        /// </summary>
        public bool AllowOnlyAjaxRequest { get; set; }
        /// <summary>
        /// Derived filters override this. SetError reads it, so a derived filter's text is used
        /// even for the context check made here.
        /// </summary>
        protected virtual string Message
        {
            get
            {
                return "The current storage context is not valid!";
            }
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var context = WebApplication.Current.StorageContext;
            if (context == null || !context.IsValid)
            {
                SetError(filterContext);
            }
            if (this.AllowOnlyAjaxRequest && !filterContext.RequestContext.HttpContext.Request.IsAjaxRequest())
            {
                ActionResult result;
                if (new OperationResult(OperationResultType.Error).AppendFormat("Only AJAX requests are allowed for this action.").TrySetError(filterContext, out result))
                {
                    filterContext.Result = result; return;
                }
            }
            if (filterContext.ActionParameters.ContainsKey("validatedContext"))
            {
                filterContext.ActionParameters["validatedContext"] = context;
            }
        }

        /// <summary>
        /// Result is assigned only when TrySetError reports that it built one.
        /// </summary>
        protected void SetError(ActionExecutingContext filterContext)
        {
            ActionResult result;
            if (new OperationResult(OperationResultType.Error).AppendFormat(Message).TrySetError(filterContext, out result))
                {
                    filterContext.Result = result;
                }
        }
    }
}
