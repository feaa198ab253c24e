/*
 * Offers a comparison-dialog action on a facet view selection. CanExecute allows it only when the
 * selection's facet view has a data source that resolves the selection to a proxy. Execute then
 * reports success with an empty view content result.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System.Collections.Generic;

    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

    public class OpenComparisonDialogAction : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection, facet view or data source each make the action unavailable before
            // the proxy lookup is tried.
            if (selection?.FacetView?.DataSource == null)
            {
                return false;
            }

            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return false;
            }

            // The plain bool is converted implicitly to OperationDataResult<bool>.
            return true;
        }

        public OperationDataResult<ViewContentActionResult> Execute(
            FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            // Success is reported with a result built from four null arguments.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, null, null, null), OperationResultType.Success);
        }
    }
}
