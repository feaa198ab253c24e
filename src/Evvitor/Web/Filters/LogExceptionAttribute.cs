/*
 * Handles unhandled action exceptions by logging them and turning the chain of exception messages
 * into an error result. A type-load failure logs a summary plus each of its loader exceptions. A
 * canceled SQL command is not logged. Every other exception is logged with the request URL. The
 * result is set only when ControllerUtility.TrySetError yields one; otherwise the filter context
 * is left as it was.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.WebUtilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Web;
using System.Web.Mvc;

namespace Evvitor.Web.Filters
{
    /// <summary>
    /// The exception handling attribute.
    /// </summary>
    public sealed class LogExceptionAttribute : HandleErrorAttribute
    {
        /// <summary>
        /// Invoked when an unhandled exception is thrown. Logs the exception with additional information.
        /// </summary>
        /// <param name="filterContext">The filter context.</param>
        public override void OnException(ExceptionContext filterContext)
        {
            if (filterContext.Exception is ReflectionTypeLoadException rtlEx)
            {
                WebApplication.Current.EventLog.LogEvent(this, TraceEventType.Error, 0, "Error on loading types.");

                // Each loader exception is logged on its own because these carry the details of
                // the individual failing types.
                foreach (Exception loaderEx in rtlEx.LoaderExceptions)
                {
                    LoggingUtility.LogException(loaderEx, 0, "Error on loading type.", TraceEventType.Error);
                }
            }
            else if (!(filterContext.Exception is SqlCommandCanceledException))
            {
                LoggingUtility.LogException(filterContext.Exception, 0, $"Error on executing request {filterContext.RequestContext.HttpContext.Request.Url.AbsoluteUri}.", TraceEventType.Error);// html encoded should not be logged
            }

            if (ControllerUtility.TrySetError(OperationResultUtility.AppendLine(new OperationResult(), GetExceptionText(filterContext.Exception)), filterContext, out var result))
            {
                filterContext.Result = result;
            }
        }

        /// <summary>
        /// Yields the message of the exception and then the message of each inner exception,
        /// outermost first; a null exception yields nothing. Example: an exception with message A
        /// wrapping one with message B gives A, then B.
        /// </summary>
        private IEnumerable<string> GetExceptionTextDetails(Exception ex)
        {
            if (ex != null)
            {
                yield return ex.Message;
                foreach (var m in this.GetExceptionTextDetails(ex.InnerException))
                {
                    yield return m;
                }
            }
        }

        private string GetExceptionText(Exception ex)
        {
            // Joined with newlines, so A wrapping B becomes two lines.
            return string.Join(Environment.NewLine, GetExceptionTextDetails(ex));
        }
    }
}
