/*
 * Moves the element behind a facet-view selection under a new parent chosen in a dialog, after
 * checking that the caller is not a viewer and that the data source allows reparenting. Execute
 * reads the element's old parent, that parent's element container and the container's own parent
 * before the move. It then reports those old locations together with the new parent, so the views
 * that show them can refresh.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ChangeParentAction : IViewContentAction
    {
        /// <summary>
        /// Returns plain false for viewers or a missing selection. It returns a warning with a
        /// message when no element resolves or when the data source refuses the move.
        /// </summary>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection?.Token.Role == Role.Viewer)
            {
                return false;
            }

            if (selection == null)
            {
                return false;
            }

            var dataSource = selection.FacetView.DataSource;
            var proxy = dataSource.GetProxy(selection);
            if (proxy == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_NoElementSelected);
            }

            if (!dataSource.CanChangeParent(selection.Token, proxy))
            {
                return new OperationDataResult<bool>(false, OperationResultType.Warning, Resources.OpResult_OperationNotSupported);
            }

            return true;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Only the first dialog selection is used as the new parent. An empty dialog result
            // gives a null parent, which leads to the error result below.
            IFacetViewDataSource dataSource = selection.FacetView.DataSource;

            FacetViewSelection newParentSelection = dialogResult.FirstOrDefault();
            ProxyBase newParent = newParentSelection?.FacetView.DataSource.GetProxy(newParentSelection);

            ReleaseCycleBehaviourBase relBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

            ProxyBase proxy = dataSource.GetProxy(selection);

            if (newParent == null || proxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            // The old parent, its element container and the container's own parent must be read
            // before ChangeParent runs, because afterwards the data source reports the new parent
            // instead.
            ProxyBase previousParent = dataSource.GetParentProxy(selection.Token, proxy);
            ProxyBase previousElementContainer = relBehaviour.InferElementContainerFromProxy(selection.Token, previousParent);
            ProxyBase previousBuilding = null;

            if (previousElementContainer != null)
            {
                previousBuilding = dataSource.GetParentProxy(selection.Token, previousElementContainer);
            }

            // CanChangeParent is checked again here, and because of the short-circuit,
            // ChangeParent is not called when the move is disallowed.
            if (dataSource.CanChangeParent(selection.Token, proxy)
                && dataSource.ChangeParent(selection.Token, proxy, newParent))
            {
                // Union drops repeats. For example, an element moved from parent A, whose
                // container sits under B, to parent C gives the affected list C, A, B.
                var affectedListViewSelections = StorageUtility.YieldThis(newParentSelection);
                if (previousParent != null)
                {
                    affectedListViewSelections = affectedListViewSelections.Union(StorageUtility.YieldThis(new FacetViewSelection(selection.Token, previousParent.Id)));
                    if (previousBuilding != null)
                    {
                        affectedListViewSelections = affectedListViewSelections.Union(StorageUtility.YieldThis(new FacetViewSelection(selection.Token, previousBuilding.Id)));
                    }
                }
                else
                {
                    // With no previous parent there are no old views to list. The result instead
                    // carries the moved selection itself in a different position and a trailing
                    // true flag.
                    return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, null, StorageUtility.YieldThis(selection), null, true), OperationResultType.Success);
                }

                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, affectedListViewSelections, null, null), OperationResultType.Success);
            }

            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
        }
    }
}
