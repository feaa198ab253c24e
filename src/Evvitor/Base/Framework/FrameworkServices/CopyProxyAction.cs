/*
 * Copies the selected proxy under a target picked in a dialog, using the data source's CanCopy and
 * Copy, and then selects the copy. CanExecute rejects the viewer role and a null selection;
 * otherwise it defers to CanCopy. Execute resolves both proxies, checks CanCopy again and wraps
 * the copy's Id in a new selection.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CopyProxyAction : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // The null-conditional access lets a null selection reach the next check instead of
            // throwing.
            if (selection?.Token.Role == Role.Viewer)
            {
                return false;
            }

            if (selection == null)
            {
                return false;
            }

            IFacetViewDataSource dataSource = selection.FacetView.DataSource;
            ProxyBase sourceProxy = dataSource.GetProxy(selection);

            return dataSource.CanCopy(selection.Token, sourceProxy);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            IFacetViewDataSource dataSource = selection.FacetView.DataSource;
            FacetViewSelection target = dialogResult.FirstOrDefault();
            // The target is looked up from the picked selection itself; an
            // empty dialog result gives a null target.
            ProxyBase targetProxy = target?.FacetView.DataSource.GetProxy(target);
            ProxyBase sourceProxy = dataSource.GetProxy(selection);

            // Both the target and the source must resolve to proxies; otherwise an error is
            // returned with no message.
            if (targetProxy == null || sourceProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            // Permission is checked again against the source proxy before anything is copied.
            if (dataSource.CanCopy(selection.Token, sourceProxy))
            {
                ProxyBase copy = dataSource.Copy(selection.Token, sourceProxy, targetProxy);
                if (copy != null)
                {
                    // The new selection uses the original token and the copy's Id, and it fills
                    // both the first and the fourth slots of the result.
                    FacetViewSelection newSelection = new FacetViewSelection(selection.Token, copy.Id);
                    return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(newSelection.YieldThis(), null, null, newSelection.YieldThis()));
                }
            }

            // This error is reached when CanCopy refuses or when Copy returns null.
            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
        }
    }
}
