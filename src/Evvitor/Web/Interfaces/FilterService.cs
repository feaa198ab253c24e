/*
 * Wraps up to four optional MVC filter callbacks behind IFilterService, with a sequence chosen by
 * the caller. Each On method passes its filter context to the matching delegate and does nothing
 * when that delegate was not supplied. The callbacks are fixed at construction.
 */
using Evvitor.Base.Framework.Services;
using System;
using System.Web.Mvc;
using System.Web.Routing;

namespace Evvitor.Web.Interfaces
{
   
    public class FilterService : IFilterService
    {

        private Action<ActionExecutedContext> _onActionExecuted;
        private Action<ActionExecutingContext> _onActionExecuting;
        private Action<ResultExecutedContext> _onResultExecuted;
        private Action<ResultExecutingContext> _onResultExecuting;

        /// <summary>
        /// Every callback is optional, so a call such as new FilterService(10, onActionExecuting: c
        /// =&gt; ...) hooks only the action-executing stage and leaves the other three as no-ops.
        /// </summary>
        public FilterService(int sequence, Action<ActionExecutedContext> onActionExecuted = null, Action<ActionExecutingContext> onActionExecuting = null, Action<ResultExecutedContext> onResultExecuted = null, Action<ResultExecutingContext> onResultExecuting = null)
        {
            Sequence = sequence;
            _onActionExecuted = onActionExecuted;
            _onActionExecuting = onActionExecuting;
            _onResultExecuted = onResultExecuted;
            _onResultExecuting = onResultExecuting;

        }

        /// <summary>
        /// Set once by the constructor; it is the value that IFilterService consumers can use to
        /// order services.
        /// </summary>
        public int Sequence { get; private set; }
        
        public string ServiceName
        {
            get { return "Filter Service"; }
        }

        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (_onActionExecuted != null)
            {
                _onActionExecuted(filterContext);
            }
        }

        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (_onActionExecuting != null)
            {
                _onActionExecuting(filterContext);
            }
        }

        public void OnResultExecuted(ResultExecutedContext filterContext)
        {
            if (_onResultExecuted != null)
            {
                _onResultExecuted(filterContext);
            }
        }

        public void OnResultExecuting(ResultExecutingContext filterContext)
        {
            if (_onResultExecuting != null)
            {
                _onResultExecuting(filterContext);
            }
        }
    }
}
