/*
 * Action filter that, after the ruleset check, validates a facet and one of its facet views named
 * in action parameters. Both reach the action through validatedFacet and validatedFacetView. The
 * context comes from an IContextService resolved through ServiceLocator when the attribute is
 * constructed. The facet name always comes from the parameter "id"; the view name comes from
 * ParameterName.
 */
namespace Evvitor.Web.Interfaces.Filters
{
    using System.Web;
    using System.Web.Mvc;

    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.WebUtilities;

    public class CheckCurrentFacetView : CheckCurrentRulesAttribute
    {
        readonly IContextService _contextService;

        public CheckCurrentFacetView(string parameterNameOfFacetViewName = "render")
        {
            // The service is resolved once per attribute instance, so it must be registered before
            // the attribute is created.
            _contextService = ServiceLocator.Current.GetService<IContextService>();
            ParameterName = string.IsNullOrWhiteSpace(parameterNameOfFacetViewName) ? "render" : parameterNameOfFacetViewName;
        }

        public string ParameterName { get; private set; }
        protected override string Message
        {
            get
            {
                return "The facet view cannot be found!";
            }
        }
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            if (filterContext.Result == null)
            {
                var context = _contextService.Current;
                // This is checked again here because this context comes from the service rather
                // than from WebApplication.Current.
                if (context == null || !context.IsValid)
                {
                    SetError(filterContext);
                    return;
                }
                var rules = context.Rules;
                var facetName = filterContext.ActionParameters["id"] as string;
                var facetViewName = filterContext.ActionParameters[ParameterName] as string;
                // A blank facet name means "Processes", as in CheckCurrentFacetAttribute.
                if (string.IsNullOrWhiteSpace(facetName))
                {
                    facetName = "Processes";
                }
                var facet = rules.Facets.ContainsKey(facetName) ? rules.Facets[facetName] : null;
                FacetView facetView;
                // This fails when the facet is unknown, the view name is blank, or the facet's
                // type has no view of that name. Short-circuiting keeps TryGetValue from running
                // on a null facet.
                if (facet == null || string.IsNullOrWhiteSpace(facetViewName) || !facet.Type.FacetViews.TryGetValue(facetViewName, out facetView))
                {
                    SetError(filterContext);
                    return;
                }
                if (filterContext.ActionParameters.ContainsKey("validatedFacet"))
                {
                    filterContext.ActionParameters["validatedFacet"] = facet;
                }
                if (filterContext.ActionParameters.ContainsKey("validatedFacetView"))
                {
                    filterContext.ActionParameters["validatedFacetView"] = facetView;
                }
            }
        }
    }
}
