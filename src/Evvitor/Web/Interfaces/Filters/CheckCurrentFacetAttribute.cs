/*
 * Action filter built on the rules and facets checks. It validates a facet name taken from an
 * action parameter against the ruleset's Facets. The facet found is passed to the action through
 * validatedFacet when that parameter exists.
 */
namespace Evvitor.Web.Interfaces.Filters
{
    using System.Web;
    using System.Web.Mvc;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Services;
    using Evvitor.Base.Framework.Services.ContextService;
    using Evvitor.Base.WebUtilities;

    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

    public class CheckCurrentFacetAttribute : CheckCurrentFacetsAttribute
    {
        public CheckCurrentFacetAttribute(string parameterNameOfFacetName = "id")
        {
            ParameterName = string.IsNullOrWhiteSpace(parameterNameOfFacetName) ? "id" : parameterNameOfFacetName;
        }

        public string ParameterName { get; private set; }
        protected override string Message
        {
            get
            {
                return "The facet cannot be found!";
            }
        }
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            if (filterContext.Result == null)
            {
                var rules = WebApplication.Current.StorageContext.Rules;
                var facetName = filterContext.ActionParameters[ParameterName] as string;
                // A missing or blank name means the "Processes" facet.
                if (string.IsNullOrWhiteSpace(facetName))
                {
                    facetName = "Processes";
                }
                var facet = rules.Facets.ContainsKey(facetName) ? rules.Facets[facetName] : null;
                // The name "all", in any letter case, passes even when no facet has that name, and
                // validatedFacet then receives null. Example: "ALL" with no such key passes, while
                // "Unknown" sets the error.
                if (facet == null && !facetName.Equals("all", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    SetError(filterContext);
                    return;
                }
                if (filterContext.ActionParameters.ContainsKey("validatedFacet"))
                {
                    filterContext.ActionParameters["validatedFacet"] = facet;
                }
            }
        }
    }
}
