/*
 * Decides whether a selected diagram may be localized as a flow and, once a dialog has supplied a
 * reason, localizes it through the context's release behaviour. CanExecute accepts only proxies
 * whose primary entity is a diagram and looks that diagram up by origin key in the facet's default
 * view. The release behaviour must then report variant management, an in-process state, no master
 * on the diagram or its root path, and no prior flow localization. Execute links the first dialog
 * item to the selection, requires a non-blank reason on that item, and then calls LocalizeFlow
 * with the selection's token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices {
	 public class LocalizeFlowAction : IViewContentAction {

        private const string HAS_LOCALIZE_REASON = "CTX_HAS_LOCALIZE_REASON";
        /// <summary>
        /// Attribute on the item chosen in the dialog; it must hold non-blank text before Execute
        /// localizes the flow.
        /// </summary>
        private const string LOCALIZE_REASON = "ATX_LOCALIZE_REASON";

        #region IViewContentAction Members
        /// <summary>Tests if this action can be executed. </summary>
        /// <param name="selection">The selection.</param>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection) { 
            // The null-conditional lets a null selection pass this test, because it compares
            // unequal to Viewer, and reach the error result below.
            if (selection?.Token.Role == Role.Viewer) { 
                return false; 
            }
            if (selection == null) {
                return new OperationDataResult<bool>(false, OperationResultType.Error, message: Resources.OpResult_InvalidOperation);
            }
            ProxyBase proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            if (proxy == null) {
                return new OperationDataResult<bool>(false, OperationResultType.Error, message: Resources.OpResult_InvalidOperation);
            }
            Evvitor.Base.Framework.Services.ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            // No shape fallback is used here: anything whose primary entity is not a diagram is
            // reported as an invalid operation.
            if (!(proxy.PrimaryEntity is IDiagram)) {
                return new OperationDataResult<bool>(false, OperationResultType.Error, message: Resources.OpResult_InvalidOperation);
            }
            IDiagram diag = (IDiagram)proxy.PrimaryEntity;

            var tok = new ContextToken(selection.Token.Context, selection.Token.Role, selection.Token.User, selection.Token.Facet, selection.Token.Facet.DefaultFacetView, selection.Token.CancellationToken);
            // The token copy uses the facet's default view, so both the lookup and the root path
            // come from that view.
            ProxyBase masterProxy = diag == null ? null : tok.FacetView.DataSource.GetProxy(tok, diag.OriginKey);
            // masterProxy is tested first so GetRootPath never receives null. Both the proxy's own
            // entity and every proxy on the root path must not be masters, and the state check is
            // made on the proxy's entity.
            return new OperationDataResult<bool>(masterProxy != null
            && releaseBehaviour.IsUnderVariantManagement(diag) 
            && !tok.FacetView.DataSource.GetRootPath(tok, masterProxy).Any(p => releaseBehaviour.IsMaster(p.PrimaryEntity))
            && !releaseBehaviour.IsMaster(proxy.PrimaryEntity)
            && releaseBehaviour.IsInStateInProcess(proxy.PrimaryEntity)
            && !releaseBehaviour.IsFlowLocalized(proxy),
            OperationResultType.Success);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult) {
            ProxyBase proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            if (proxy == null) {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, message: Resources.OpResult_InvalidOperation);

            }

            // The null-conditional after FirstOrDefault turns an empty dialog or a missing proxy
            // into a null item, which then fails the reason check.
            IItem item = dialogResult.Select(d => d.FacetView.DataSource.GetProxy(d)).FirstOrDefault()?.GetMappedItem();
            // Linking happens before the reason is checked, so it has already been applied when
            // the missing-description error is returned.
            if (proxy.GetMappedDiagram() != null && item != null) {
                item.AddLinkedDiagram(proxy.GetMappedDiagram());
            } else if (proxy.GetMappedItem() != null && item != null) {
                item.Connect(proxy.GetMappedItem());
            }

            if (item == null || String.IsNullOrWhiteSpace(item.GetAttributeValue<String>(LOCALIZE_REASON))) {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, message: Resources.OpResult_NoDesciptionGiven);
            }

            Evvitor.Base.Framework.Services.ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            releaseBehaviour.LocalizeFlow(selection.Token, proxy);
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selections: StorageUtility.YieldThis(selection)));
        }
        #endregion
    }
}
