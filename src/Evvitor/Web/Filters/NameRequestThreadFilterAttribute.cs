/*
 * An action filter whose pre-action hook only calls the base, so it adds no behaviour of its own.
 */
using System.Web.Mvc;

namespace Evvitor.Web.Filters
{
    public class NameRequestThreadFilterAttribute : ActionFilterAttribute
    {
        #region Public Methods

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
        }

        #endregion Public Methods
    }
}
