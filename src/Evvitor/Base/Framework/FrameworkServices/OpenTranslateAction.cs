/*
 * Offers a view action that is available whenever the selection's data source can produce a proxy
 * for it. Running it reports success with a result built from two nulls and changes nothing in the
 * selection or storage.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class OpenTranslateAction : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // The null-conditional chain turns a missing selection, facet view or data source into
            // false instead of throwing.
            if (selection?.FacetView?.DataSource == null)
            {
                return false;
            }
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            return proxy != null;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, null), OperationResultType.Success);
        }
    }
} //end namespace
