/*
 * Offers a view action that extends the selected item's validity by writing a date 90 days ahead
 * into its AT_VALID_UNTIL attribute. CanExecute refuses viewers, then reports an invalid-operation
 * error when there is no selection or no proxy for it. Execute writes the date through the proxy
 * and returns the same selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class RenewAuthTokenAction : IViewContentAction
    {
        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // The null-conditional makes a null selection compare unequal to Viewer, so it falls
            // through to the error result below.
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
                : true;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection,
            IEnumerable<FacetViewSelection> dialogResult)
        {
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            // Local time plus 90 days, formatted as year-month-day with the invariant culture so
            // the stored text does not depend on the thread culture.
            var validUntilDate = (DateTime.Now + TimeSpan.FromDays(90)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            proxy.SetAttributeValue("AT_VALID_UNTIL", validUntilDate);

            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(null, StorageUtility.YieldThis(selection)));
        }
    }
}
