/*
 * Offers and runs an update of a non-master variant through the release behaviour while its
 * version is still in process. CanExecute rejects viewers, selections without a proxy, entities
 * that are not versions, versions no longer in process, and proxies with no variant or with the
 * master variant. Execute only repeats the null checks. It then calls UpdateVariant inside a
 * transaction and commits only when that call returns a result.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class UpdateNonLocalizedAction : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // With a null selection the comparison becomes null == Viewer, which is false, so the
            // separate null check below still runs.
            if (selection?.Token.Role == Role.Viewer)
            {
                return false;
            }

            if (selection == null)
            {
                return false;
            }

            var proxy = selection.FacetView.DataSource?.GetProxy(selection);
            if (proxy == null)
            {
                return false;
            }

            var behaviours = selection.Token.Context.Behaviours;

            // if it is not a version, this action is not applicable.
            var releaseCycle = behaviours.ReleaseBehaviour;
            var versionType = releaseCycle.GetReleaseCycleElementType(proxy.PrimaryEntity);
            if (versionType == null || !versionType.IsVersionEntity(proxy.PrimaryEntity))
            {
                return false;
            }

            // if the version is no longer in staging, this action is not applicable.
            if (!releaseCycle.IsInStateInProcess(proxy.PrimaryEntity))
            {
                return false;
            }

            // A proxy without a variant is rejected in the same way as the master variant, since
            // only non-master variants can be updated.
            if (proxy.Variant == null || proxy.Variant.IsMaster)
            {
                return false;
            }

            return true;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            if (selection == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var context = selection.Token.Context;
            var storage = context.Storage;
            var dataSource = selection.FacetView.DataSource;
            var releaseCycle = selection.Token.Context.Behaviours.ReleaseBehaviour;
            // Unlike CanExecute, Execute checks the release behaviour for null, so a call without
            // a prior CanExecute fails with a message instead of an exception.
            if (releaseCycle == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
            }

            var proxy = dataSource.GetProxy(selection);
            if (proxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
            }

            // The version, state and variant checks from CanExecute are not repeated here; a null
            // result from UpdateVariant covers those cases.
            using (var transaction = new TransactionScope(storage))
            {
                // UpdateVariant gives null when it could not update (a master, a variant not in
                // process or no valid master); the transaction is then left without commit.
                var result = releaseCycle.UpdateVariant(selection.Token, proxy);
                if (result == null)
                {
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_ActionCouldNotBePerformed);
                }

                transaction.Commit();
                // Only the second argument of the result carries the selection.
                // UpdateExternalSystemFromTypeAction passes the selection in both.
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(null, selection.YieldThis()),
                    OperationResultType.Success);
            }
        }
    }
} //end namespace
