/*
 * Action filter that runs after the base storage-context checks pass. It resolves a content
 * definition from a type name held in an action parameter and a view definition named by the
 * request. If none is found it sets an error result, which stops the action. A definition that is
 * found reaches the action through a validatedContentDefinition parameter when the action declares
 * one.
 */
namespace Evvitor.Web.Interfaces.Filters
{
    using System.Web;
    using System.Web.Mvc;

    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.WebUtilities;

    public class CheckCurrentContentDefinitionAttribute : CheckCurrentContextAttribute
    {
        /// <summary>
        /// A null, empty or blank name falls back to "id", so the filter always reads some
        /// parameter.
        /// </summary>
        public CheckCurrentContentDefinitionAttribute(string parameterNameOfTypeName = "id")
        {
            ParameterName = string.IsNullOrWhiteSpace(parameterNameOfTypeName) ? "id" : parameterNameOfTypeName;
        }

        public string ParameterName { get; private set; }
        protected override string Message
        {
            get
            {
                return "The content definition cannot be found!";
            }
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            // A non-null Result means the base check already set an error, so the lookup is
            // skipped.
            if (filterContext.Result == null)
            {
                var storageContext = WebApplication.Current.StorageContext;
                // This is read with the indexer, so the action needs a parameter named
                // ParameterName; a non-string value becomes null.
                var typeName = filterContext.ActionParameters[ParameterName] as string;

                var rules = storageContext.Views;
                    
                object viewDefinitionNameObject;
                ViewDefinition viewDef;
                // The view definition name is the first non-null string among the route value
                // viewDefinitionName, the action parameter viewDefinitionName and the action
                // parameter facetViewKey. The short-circuiting || stops at that source, so the out
                // variable holds its value. If no source qualifies, or the name is not in
                // ViewDefinitions, the result is null.
                var contentDefinition = ((filterContext.RouteData.Values.TryGetValue("viewDefinitionName", out viewDefinitionNameObject) && (viewDefinitionNameObject as string) != null)
                || (filterContext.ActionParameters.TryGetValue("viewDefinitionName", out viewDefinitionNameObject) && (viewDefinitionNameObject as string) != null)
                || (filterContext.ActionParameters.TryGetValue("facetViewKey", out viewDefinitionNameObject) && (viewDefinitionNameObject as string) != null))
                && rules.ViewDefinitions.TryGetValue(viewDefinitionNameObject as string, out viewDef) ?
                    viewDef.FindContentDefinition(typeName) : null;

                if (contentDefinition == null)
                {
                    SetError(filterContext);
                    return;
                }
                // It is only written when the action declares this parameter, so actions without
                // it are unaffected.
                if (filterContext.ActionParameters.ContainsKey("validatedContentDefinition"))
                {
                    filterContext.ActionParameters["validatedContentDefinition"] = contentDefinition;
                }
            }
        }
    }
}
