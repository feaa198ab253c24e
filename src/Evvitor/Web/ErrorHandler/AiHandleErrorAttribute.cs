/*
 * MVC exception filter that, when custom errors are enabled, sends the exception to a telemetry
 * client resolved from the service locator, then continues with the standard error handling.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;
using System.Web.Mvc;


namespace Evvitor.Web.ErrorHandler
{
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
    public class AiHandleErrorAttribute : HandleErrorAttribute
    {
        public override void OnException(ExceptionContext filterContext)
        {
            if (filterContext != null && filterContext.HttpContext != null && filterContext.Exception != null)
            {
                if (filterContext.HttpContext.IsCustomErrorEnabled)
                {
                    var ai = ServiceLocator.Current.GetService<Base.Framework.FrameworkServices.ApplicationInsights.ITelemetryClient>();

                    ai.TrackException(filterContext.Exception);
                }
            }

            // Runs in every case, including when nothing was tracked.
            base.OnException(filterContext);
        }
    }
}
