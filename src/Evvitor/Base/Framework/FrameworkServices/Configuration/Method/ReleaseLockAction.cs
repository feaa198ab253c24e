/*
 * Decides whether the current user may release an exclusive checkout on the selected element and,
 * when executed, writes the element's checked-out-by attribute. CanExecute and Execute repeat the
 * same guard chain: selection, context, an activated ExclusiveCheckoutFeature, then stripping
 * selection keys before resolving the proxy. Any failed guard yields an Error result. CanExecute
 * also requires the element type to demand exclusive checkout and the stored checkout user to
 * equal the token's user. As a result, it reports true with Recommended only to the user holding
 * the checkout.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
    internal class ReleaseLockAction : IViewContentAction
    {
        /// <summary>
        /// Attribute on the primary entity that holds the origin key of the user who checked the
        /// element out; CanExecute reads it and Execute writes it.
        /// </summary>
        private const string CHECKED_OUT_ATTRIBUTE = "ATX_CHECKED_OUT_BY";

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error);
            }

            IContext context = selection.Token.Context;
            if (context == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error);
            }

            if (!context.ActivatedFeatures.Contains("ExclusiveCheckoutFeature"))
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error);
            }

            // Selection keys are stripped before the proxy lookup, and every later step works with
            // this reassigned selection.
            selection = FacetViewDataSourceUtility.GetSelectionWithoutSelectionKeys(selection);

            ProxyBase proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error);
            }

            if (!proxy.ElementType.IsExclusiveCheckoutRequired)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error);
            }

            // A blank or whitespace value means nobody holds the checkout, which is rejected
            // below.
            string checkOutUser = RelatedEntitiesContext.GetOriginKey(proxy.PrimaryEntity, CHECKED_OUT_ATTRIBUTE, CultureInfo.InvariantCulture);

            if (string.IsNullOrWhiteSpace(checkOutUser))
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error);
            }

            // This is a plain ordinal string comparison, so a checkout held by any other user, or
            // one differing only in case, ends in false with Error.
            if (checkOutUser == selection.Token.User.OriginKey)
            {
                return new OperationDataResult<bool>(true, OperationResultType.Recommended);
            }

            return new OperationDataResult<bool>(false, OperationResultType.Error);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            if (selection == null)
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, StorageUtility.YieldThis(selection), null, null), OperationResultType.Error);
            }

            var context = selection.Token.Context;
            if (context == null)
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, StorageUtility.YieldThis(selection), null, null), OperationResultType.Error);
            }

            if (!context.ActivatedFeatures.Contains("ExclusiveCheckoutFeature"))
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, StorageUtility.YieldThis(selection), null, null), OperationResultType.Error);
            }

            // As in CanExecute; from here on the returned results wrap the stripped selection
            // rather than the one passed in.
            selection = FacetViewDataSourceUtility.GetSelectionWithoutSelectionKeys(selection);

            IEntity entity = selection.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity;
            if (entity == null)
            {
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, StorageUtility.YieldThis(selection), null, null), OperationResultType.Error);
            }

            // Calls SetOriginKeys for the checked-out attribute with no key values. Execute itself
            // does not compare the stored holder with the token's user; that comparison exists
            // only in CanExecute.
            RelatedEntitiesContext.SetOriginKeys(entity, CHECKED_OUT_ATTRIBUTE);

            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, StorageUtility.YieldThis(selection), null, null), OperationResultType.Success);
        }
    }
}
