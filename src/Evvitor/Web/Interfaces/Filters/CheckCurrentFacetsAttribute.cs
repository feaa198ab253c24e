/*
 * Action filter that extends the ruleset check by also requiring the ruleset to have a Facets
 * collection, and sets an error result otherwise.
 */
namespace Evvitor.Web.Interfaces.Filters
{
    using System.Web;
    using System.Web.Mvc;

    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.WebUtilities;

    public class CheckCurrentFacetsAttribute : CheckCurrentRulesAttribute
    {
        protected override string Message
        {
            get
            {
                return "A ruleset cannot be found!";
            }
        }
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            if (filterContext.Result == null)
            {
                var rules = WebApplication.Current.StorageContext.Rules;
                // The base filter already covers a null Rules when it sets a result; the case
                // added here is a null Facets.
                if (rules == null || rules.Facets == null)
                {
                    SetError(filterContext);
                }
            }
        }
    }
}
