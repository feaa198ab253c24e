/*
 * Removes the personal filters of a facet view by resetting every personalizable item of its
 * groups against the view's proxy. It then nulls ATX_EXCLUDE_EMPTY_SCOPEFILTER_VALUES on that
 * proxy and returns the selection to reselect, with a warning when any reset reported failure.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// <see cref="IViewContentAction"/> to remove all filters of the view.
    /// </summary>
    public class RemoveAllFiltersAction : IViewContentAction
    {
        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Always offered; no property of the selection is checked.
            return true;
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            // Without a proxy there is nothing to reset against, so an error without payload is
            // returned.
            if (proxy == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);

            // Flattens the ordered items of all groups for the token and keeps only
            // IPersonalizable items whose IsPersonizable is true.
            var items = selection.FacetView.DataSource.GetGroups(selection.Token).SelectMany(fvg => fvg.Group.OrderedItems).OfType<IPersonalizable>().Where(rec => rec.IsPersonizable);
            var r = true;
            foreach (var item in items)
            {
                // Because && short-circuits, once one Reset returns false the remaining items are
                // not reset at all, and r stays false.
                r = r && item.Reset(selection.Token, proxy);
            }

            // Remove the filter by explicitly setting the value
            if (string.IsNullOrWhiteSpace(selection.ContextKey)) selection = new FacetViewSelection(selection.Token, proxy.OriginKey);
            // Runs whatever the reset outcome was, using the invariant culture.
            proxy.SetAttributeValue("ATX_EXCLUDE_EMPTY_SCOPEFILTER_VALUES", CultureInfo.InvariantCulture, null);

            // Both branches carry the same result payload; only the Warning type and the
            // OpResult_RemoveFailed message differ when a reset failed.
            return !r ? new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()), OperationResultType.Warning, Resources.OpResult_RemoveFailed) : new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, selection.YieldThis()));
        }
    }
}
