/*
 * Merges the selected item with items picked in a dialog, through the view's data source.
 * CanExecute rejects the viewer role and a missing selection or proxy. It then defers to the data
 * source's CanConsolidate, returning warnings with messages. Execute treats an empty dialog result
 * as an abort and reruns CanExecute. It builds the candidates from the picked selections, leaving
 * out the selected proxy and its root path. The data source's Consolidate runs inside one storage
 * transaction, and the transaction is committed only when that call reports success.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Consolidate action implementation
    /// </summary>
    public class ConsolidateAction : IViewContentAction
    {
        /// <summary>
        /// Checks weather action command can be executed.
        /// </summary>
        /// <param name="selection">Selection for which to check validation</param>
        /// <returns>Result of operation with indication of success as data</returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // The null-conditional access lets a null selection fall through to the next check
            // instead of throwing. Viewers get a plain false with no message.
            if (selection?.Token.Role == Role.Viewer)
            {
                return false;
            }
            if (selection == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_NoElementSelected);
            }

            IFacetViewDataSource dataSource = selection.FacetView.DataSource;

            ProxyBase proxy = dataSource.GetProxy(selection);
            if (proxy == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_NoElementSelected);
            }

            // The data source alone decides whether this proxy can be consolidated. Any refusal
            // becomes an "operation not supported" warning.
            if (dataSource.CanConsolidate(selection.Token, proxy))
            {
                return true;
            }

            return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_OperationNotSupported);
        }

        /// <summary>
        /// Executes consolidate action.
        /// </summary>
        /// <param name="selection">Selection on which operation is performed</param>
        /// <returns>
        /// Result of operation with selection to select based on operation result passed within operation data property.
        /// </returns>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // An empty dialog result counts as an abort: the original selection is returned as a
            // success and nothing is changed.
            if (dialogResult.IsEmpty())
            {
                // Abort
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selection.YieldThis()));
            }

            // CanExecute is run again here, so a selection it rejects gives an error result rather
            // than a merge. Its warning message is not passed on.
            if (!CanExecute(selection).Data)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            ReleaseCycleBehaviourBase releaseCycleBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            if (releaseCycleBehaviour == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // The proxies on the selected item's root path are excluded from the candidates below,
            // together with the item itself.
            IEnumerable<ProxyBase> sourcePath = selection.FacetView.DataSource.GetRootPath(selection.Token, proxy);

            // Only dialog selections that are set and resolve to a proxy through their own data
            // source count. Null selections and null proxies are both dropped.
            IEnumerable<ProxyBase> candidates = dialogResult
                .ExcludeNullValues()
                .Where(d => d.IsSelectionSet)
                .Select(d => d.Token.FacetView.DataSource.GetProxy(d))
                .ExcludeNullValues()
                .Except(proxy.YieldThis())
                .Except(sourcePath);

            // Single throws if the dialog selections carry tokens with more than one distinct Id,
            // so every picked item must come from one context.
            ContextToken contextToken = dialogResult.Select(d => d.Token).DistinctBy(t => t.Id).Single();

            using (TransactionScope ts = new TransactionScope(selection.Token.Context.Storage))
            {
                // The merge runs inside one storage transaction; on failure it is left without
                // Commit, so whatever the data source wrote before returning false is rolled back.
                if (!dialogResult.First().FacetView.DataSource.Consolidate(selection.Token, proxy, contextToken, candidates, out IEnumerable<string> addedSelection))
                {
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                // Commit is reached only after Consolidate reports success.
                ts.Commit();
                // Each id returned by Consolidate in addedSelection becomes a new selection on the
                // original token. These are passed along with the original selection, which is
                // given twice.
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selection.YieldThis(), selection.YieldThis(), addedSelection.Select(p => new FacetViewSelection(selection.Token, p, null, null, null, null, null))));
            }
        }
    }
}
