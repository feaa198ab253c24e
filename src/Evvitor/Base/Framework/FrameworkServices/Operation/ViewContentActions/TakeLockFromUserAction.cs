/*
 * Lets a user take over the exclusive checkout lock on a record by writing their own origin key
 * into its checked-out-by attribute. CanExecute and Execute apply the same gates: a selection with
 * a context, "ExclusiveCheckoutFeature" among the activated features, and a proxy with a primary
 * entity. Execute also strips selection keys from the selection before it resolves the entity. It
 * reports each failed gate as an Error result that still carries the selection.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Operation.ViewContentActions
{
    internal class TakeLockFromUserAction : IViewContentAction
    {
        /// <summary>
        /// Attribute that holds the key of the user who has the record checked out.
        /// </summary>
        private const string CHECKED_OUT_ATTRIBUTE = "ATX_CHECKED_OUT_BY";

        /// <summary>
        /// Boolean returns are converted to the operation result type, so callers get a result
        /// object rather than a bare bool.
        /// </summary>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return false;
            }

            var context = selection.Token.Context;
            if (context == null)
            {
                return false;
            }

            if (!context.ActivatedFeatures.Contains(
                    "ExclusiveCheckoutFeature"))
            {
                return false;
            }

            // The null-conditional covers both a missing proxy and a proxy without a primary
            // entity.
            if (selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity == null)
            {
                return false;
            }

            return true;
        }

        public OperationDataResult<ViewContentActionResult> Execute(
            FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            if (selection == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(
                        null,
                        StorageUtility.YieldThis(selection)),
                    OperationResultType.Error
                );
            }

            // From here on, the context lookup, the proxy lookup and every returned result use the
            // selection without its selection keys.
            selection = FacetViewDataSourceUtility.GetSelectionWithoutSelectionKeys(selection);

            var context = selection.Token.Context;
            if (context == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(
                        null,
                        StorageUtility.YieldThis(selection)),
                    OperationResultType.Error
                );
            }

            if (!context.ActivatedFeatures.Contains(
                    "ExclusiveCheckoutFeature"))
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(
                        null,
                        StorageUtility.YieldThis(selection)),
                    OperationResultType.Error
                );
            }

            // Same proxy resolution as in CanExecute, but done on the key-stripped selection.
            var originEntity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (originEntity == null)
            {
                return new OperationDataResult<ViewContentActionResult>(
                    new ViewContentActionResult(
                        null,
                        StorageUtility.YieldThis(selection)),
                    OperationResultType.Error
                );
            }

            // set lock
            RelatedEntitiesContext.SetOriginKeys(originEntity, CHECKED_OUT_ATTRIBUTE, new []{selection.Token.User.OriginKey});
            // The call above passes a one-element array holding only the current user's origin key
            // for the checked-out-by attribute.
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(
                    null,
                    StorageUtility.YieldThis(selection)),
                OperationResultType.Success
            );
        }
    }
}
