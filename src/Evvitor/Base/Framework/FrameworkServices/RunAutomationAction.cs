/*
 * Offers a view action that runs the automation bound to the selected item's primary entity.
 * CanExecute refuses viewers and reports an error when the selection or its proxy is missing;
 * otherwise it defers to AutomationUtility.CanRunAutomation. Execute runs the automation through
 * the same utility and reports the started task, if there is one.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class RunAutomationAction : IViewContentAction
    {
        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // A null selection compares unequal to Viewer here and is handled by the error result
            // below.
            if (selection?.Token.Role == Role.Viewer)
            {
                return false;
            }

            if (selection == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error,
                    Resources.OpResult_InvalidOperation);
            }

            var proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            return proxy == null
                ? new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation)
                : AutomationUtility.CanRunAutomation(selection.Token.Context, proxy.PrimaryEntity);
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            var proxy = selection.Token.FacetView.DataSource.GetProxy(selection);

            // The run's result type and message are copied into the returned result, so its
            // outcome reaches the caller unchanged.
            var result = AutomationUtility.RunAutomation(selection.Token.Context, proxy.PrimaryEntity,
                new AutomationRunOptions(true));

            // The selection is not kept; taskIds is null when no task proxy came back, or
            // otherwise a single-item sequence holding its Id.
            var keepSelection = false;
            var taskProxy = result.Data.TaskProxy;
            var taskIds = taskProxy is null ? null : StorageUtility.YieldThis(taskProxy.Id);

            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(null, null, null, null, keepSelection, taskIds), result.Type, result.Message);
        }
    }
}
