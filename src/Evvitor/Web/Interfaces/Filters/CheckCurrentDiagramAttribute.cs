/*
 * Action filter that, after the storage-context checks, resolves a diagram from an origin key in
 * an action parameter and gives it to the action through validatedDiagram. The key is tried both
 * as a diagram and as an item. An item stands for the first of its linked diagrams that is neither
 * an association nor a release-cycle diagram. An error result is set when neither load finds
 * anything, or when the item has no such diagram.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Evvitor.Base.WebUtilities;

using Evvitor.Base.Framework;

namespace Evvitor.Web.Interfaces.Filters
{
    public class CheckCurrentDiagramAttribute : CheckCurrentContextAttribute
    {
        public CheckCurrentDiagramAttribute(string parameterNameOfDiagramId = "id")
        {
            ParameterName = string.IsNullOrWhiteSpace(parameterNameOfDiagramId) ? "id" : parameterNameOfDiagramId;
        }

        public string ParameterName { get; private set; }
        protected override string Message
        {
            get
            {
                return "The current storage context is not valid or the current diagram cannot be found!";
            }
        }
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            if (filterContext.Result == null)
            {
                var storage = WebApplication.Current.StorageContext.Storage;
                var diagramId = filterContext.ActionParameters[ParameterName] as string;
                // Both loads run with the same key; the diagram is used when both are found.
                var diagram = StorageUtility.LoadByOriginKey<IDiagram>(storage, diagramId);
                var item = StorageUtility.LoadByOriginKey<IItem>(storage, diagramId);
                if (diagram == null && item == null)
                {
                    SetError(filterContext);                    
                }
                else if (diagram == null)
                {
                    // Example: the key names an item linked to an association diagram and one
                    // other diagram; the association diagram is filtered out and the other one is
                    // used.
                    diagram = item.GetLinkedDiagrams()
                        .ExcludeAssociationDiagrams()
                        .ExcludeReleaseCycleDiagrams()                        
                        .FirstOrDefault();
                    if (diagram == null)                    
                    {
                        SetError(filterContext);
                        return;
                    }
                }
                if (filterContext.ActionParameters.ContainsKey("validatedDiagram"))
                {
                    filterContext.ActionParameters["validatedDiagram"] = diagram;
                }
            }
        }
    }
}
