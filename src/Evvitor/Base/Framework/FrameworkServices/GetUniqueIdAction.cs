using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.Configuration.Method.IViewContentAction" />
    public class GetUniqueIdAction : IViewContentAction, ILongRunningAction
    {
        /// <summary>
        /// Indicates whether the content action can be executed in the current context.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <returns>Returns a data result that indicates whether the content action can be executed in the current context.</returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Null-conditional access passes a null proxy or token through to the service instead
            // of failing here; the service decides what they mean.
            ProxyBase proxy = selection?.FacetView?.DataSource?.GetProxy(selection);
            ContextToken token = selection?.Token;
            IUniqueIdService service = ServiceLocator.Current.GetService<IUniqueIdService>();
            // Without a registered unique-ID service the action is never offered.
            if (service == null)
                return false;
            return service.CanGenerateId(proxy, token);
        }

        /// <summary>
        /// Executes this content action for a specific facet view selection.
        /// </summary>
        /// <param name="selection">The selection.</param>
        /// <param name="dialogResult">The dialog result.</param>
        /// <returns>Returns a data result that is filled with a view content action result that indicates if the selected elements should be pasted in their target location.</returns>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            ProxyBase proxy = selection?.FacetView?.DataSource?.GetProxy(selection);
            ContextToken token = selection?.Token;
            IUniqueIdService service = ServiceLocator.Current.GetService<IUniqueIdService>();
            // A failed generation returns an error with no message, and the selection is left as
            // it was.
            if (service == null || !service.TryGenerateId(proxy, token))
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()), OperationResultType.Success);
        }
    }
}
