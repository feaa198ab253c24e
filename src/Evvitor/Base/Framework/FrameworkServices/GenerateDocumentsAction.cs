/*
 * Toolbar action that runs a fixed automation on the primary entity of the first selected element
 * and, when it succeeds, records the run in that entity's workflow history. CanExecute allows it
 * only for elements in a released state category. Execute runs the automation, appends the history
 * event, and returns a fresh selection built from the current one on the same context, variant and
 * version.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;

namespace Evvitor.Base.Framework.FrameworkServices

{
    /// <summary>
    /// Defines the <see cref="GenerateDocumentsAction" />
    /// </summary>
    public class GenerateDocumentsAction : IViewContentAction, ILongRunningAction
    {
        /// <summary>
        /// Origin key by which RunAutomation finds the automation to run.
        /// </summary>
        private const string AUTOMATIONORIGINKEY = "C9238774-48BC-4251-BD11-9AF2F183FF03";
        /// <summary>
        /// Item type of the history event appended after a successful run.
        /// </summary>
        private const string EVENTITEMTYPE = "OTX_EV_GENERATING_DOCS";

        /// <summary>
        /// The CanExecute.
        /// </summary>
        /// <param name="selection">The selection<see cref="FacetViewSelection"/>.</param>
        /// <returns>The <see cref="OperationDataResult{bool}"/>.</returns>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            // Only the first selected proxy is considered; further selected elements are ignored.
            var selectedProxy = selection?.GetAllSelectedProxys().FirstOrDefault();
            if (selectedProxy == null)
            {
                return false;
            }
            return releaseBehaviour.IsInStateCategoryReleased(selectedProxy.PrimaryEntity);
        }

        /// <summary>
        /// The Execute.
        /// </summary>
        /// <param name="selection">The selection<see cref="FacetViewSelection"/>.</param>
        /// <param name="dialogResult">The dialogResult<see cref="IEnumerable{FacetViewSelection}"/>.</param>
        /// <returns>The <see cref="OperationDataResult{ViewContentActionResult}"/>.</returns>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            var selectedProxy = selection?.GetAllSelectedProxys().FirstOrDefault();
            if (selectedProxy == null)
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selection), OperationResultType.Warning);

            var operationResult = selection.Token.Context.RunAutomation(AUTOMATIONORIGINKEY, new AutomationRunOptions(), selectedProxy.PrimaryEntity.YieldThis());


            // Any non-success automation result skips the history entry but still builds the
            // navigation result, and its type is passed through as the overall result type.
            if (operationResult.Type == OperationResultType.Success)
            {
                var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
                releaseBehaviour.AppendToWorkflowHistory(selectedProxy.PrimaryEntity, EVENTITEMTYPE, SetEventAttributes, false);
            }

            var selectionResult = new FacetViewSelection(selection.Token,
                                                            selection.ContextKey,
                                                            selection.FacetView.Type.HasFlag(FacetViewType.Related) ? selection.SelectionKey : null,
                                                            selection.VariantKey,
                                                            selection.VersionKey).YieldThis();

            var actionResult = new ViewContentActionResult(null, selectionResult, null);
            return new OperationDataResult<ViewContentActionResult>(actionResult, operationResult.Type);
        }
        private void SetEventAttributes(IEntity eventEntity)
        {
            // The event name is set per culture from the localized display text of a resource key,
            // using the standard culture variant.
            eventEntity.SetAttributeValue("AT_NAME", c => "Navigation.Toolbar.GenerateDocuments".AsLocalizable().GetLocalizedDisplayName(eventEntity.Storage, c, CultureVariant.Standard));
        }
    }
}
