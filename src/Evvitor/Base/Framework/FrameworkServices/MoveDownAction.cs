/*
 * Moves the selected item one step down among its siblings by swapping its ATX_SORT_ORDER value
 * with that of the next sibling. Both methods get the selected proxy, its parent and the parent's
 * child list from the facet view's data source, then find the item's position by scanning that
 * list. CanExecute decides whether the move is allowed. Execute relies on those checks, writes the
 * two swapped values and returns a selection built from the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;


namespace Evvitor.Base.Framework.FrameworkServices
{
    public class MoveDownAction : IViewContentAction
    {
        /// <summary>
        /// These are the entity types of cover pages; an item of either type is never moved down by
        /// this action.
        /// </summary>
        private const string CONTENT_COVER_PAGE = "OTX_DOC_CONTENT_COVER_PAGE";
        private const string READ_ONLY_ATTRIBUTE = "ATX_IS_READONLY";
        private const string SORT_ORDER_ATTRIBUTE = "ATX_SORT_ORDER";
        private const string TEMPLATE_COVER_PAGE = "OTX_DOC_TEMPLATE_COVER_PAGE";

        #region Public Methods

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {

            var selectedProxy = selection.FacetView.DataSource.GetProxy(selection);
            if (selectedProxy == null)
            {
                return false;
            }

            var parentProxy = selection.FacetView.DataSource.GetParentProxy(selection.Token, selectedProxy);
            if (parentProxy == null)
            {
                return false;
            }

            // A parent whose collection has any read-only context, or whose entity has
            // ATX_IS_READONLY set to true, blocks reordering of its children.
            if (parentProxy.ReadOnlyCollectionContext != Framework.Configuration.ReadOnlyCollectionContext.None
                || parentProxy.PrimaryEntity.GetAttributeValue<bool>(READ_ONLY_ATTRIBUTE, CultureInfo.InvariantCulture))
            {
                return false;
            }

            var entities = selection.FacetView.DataSource.GetProxies(selection.Token, parentProxy).ToList();
            // Each sibling is paired with its index, and the first one equal to the selected proxy
            // gives the position; siblings A, B, C with B selected give index 1.
            var selectedIndex = entities.Select((p, i) => new KeyValuePair<int, ProxyBase>(i, p)).First(t => t.Value == selectedProxy).Key;
            // The last sibling has nothing below it: with 3 siblings, index 2 is refused because 2
            // >= 3 - 1.
            if (selectedIndex >= entities.Count - 1)
            {
                return false;
            }

            if (selectedProxy.PrimaryEntity.Type.In(new string[] { CONTENT_COVER_PAGE, TEMPLATE_COVER_PAGE }))
            {
                return false;
            }

            return true;
        }


        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var selectedProxy = selection.FacetView.DataSource.GetProxy(selection);
            if (selectedProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
            }

            var parentProxy = selection.FacetView.DataSource.GetParentProxy(selection.Token, selectedProxy);
            if (parentProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
            }

            var entities = selection.FacetView.DataSource.GetProxies(selection.Token, parentProxy).ToList();
            var selectedIndex = entities.Select((p, i) => new KeyValuePair<int, ProxyBase>(i, p)).First(t => t.Value == selectedProxy).Key;

            var moveDownSortOrder = selectedProxy.PrimaryEntity.GetAttributeValue<int>(SORT_ORDER_ATTRIBUTE, CultureInfo.InvariantCulture);
            // CanExecute must have returned true so that a sibling exists at selectedIndex + 1;
            // for the last item, ElementAt would throw.
            var selectedBelow = entities.ElementAt(selectedIndex + 1);
            var moveUpSortOrder = selectedBelow.PrimaryEntity.GetAttributeValue<int>(SORT_ORDER_ATTRIBUTE, CultureInfo.InvariantCulture);

            // If the selected item holds 20 and the one below holds 30, the selected item gets 30
            // and the other gets 20; equal values leave the sort data unchanged.
            selectedProxy.SetAttributeValue(SORT_ORDER_ATTRIBUTE, CultureInfo.InvariantCulture, moveUpSortOrder);
            selectedBelow.SetAttributeValue(SORT_ORDER_ATTRIBUTE, CultureInfo.InvariantCulture, moveDownSortOrder);

            // The returned selection uses the parent's OriginKey, pointing the view at the
            // collection whose order changed.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, new[] {
            new FacetViewSelection(selection.Token, parentProxy.OriginKey, parentProxy.OriginKey)
        }));
        }

        #endregion
    }
}
