/*
 * Decides whether a selected diagram element may be localized and, once a dialog has supplied a
 * reason, localizes it through the context's release behaviour. CanExecute rejects viewers,
 * missing proxies, corona and interface shapes and connection items. It then looks up a proxy for
 * the element's diagram by origin key in the facet's default view, and asks the release behaviour
 * about variant management, process state and prior localization. Execute links the first dialog
 * item to the selected diagram or item, requires a non-blank reason on that item, and only then
 * calls LocalizeElement.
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
	 public class LocalizeElementAction : IViewContentAction {
        private const string HAS_LOCALIZE_REASON = "CTX_HAS_LOCALIZE_REASON";
        /// <summary>
        /// Attribute on the item chosen in the dialog; it must hold non-blank text before Execute
        /// localizes anything.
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

            // Prefers the defining shape and falls back to the hierarchical one; shape stays null
            // when neither exists, and the final check accepts that case.
            IShape shape = proxy.DefiningShape ?? proxy.HierarchicalShape;
            if (shape != null) {
                if (ShapeUtility.IsCoronaShape(shape) || ShapeUtility.IsInterfaceShape(shape)) {
                    return false;
                }
            }

            Evvitor.Base.Framework.Services.ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;

            // The mapped diagram wins over the shape's diagram; when both are missing, diag is
            // null and no lookup is made.
            IDiagram diag = proxy.GetMappedDiagram() ?? shape?.Diagram;
            // The copy differs from the selection's token only in using the facet's default view,
            // so the diagram is looked up there rather than in the current view.
            var tok = new ContextToken(selection.Token.Context, selection.Token.Role, selection.Token.User, selection.Token.Facet, selection.Token.Facet.DefaultFacetView, selection.Token.CancellationToken);
            ProxyBase masterProxy = diag == null ? null : tok.FacetView.DataSource.GetProxy(tok, diag.OriginKey);

            if(proxy.GetMappedItem() != null && proxy.GetMappedItem().Kind == ItemKind.CXN) { 
                return false;
            }

            // Order matters: masterProxy is non-null only when diag is, so every later call
            // receives a diagram and GetRootPath never receives null. The last clause passes when
            // there is no shape or when its base key differs from its own origin key; e.g. base
            // key A on shape B passes, base key B on shape B fails.
            return new OperationDataResult<bool>(masterProxy != null
            && releaseBehaviour.IsUnderVariantManagement(diag)
            && !tok.FacetView.DataSource.GetRootPath(tok, masterProxy).Any(p => releaseBehaviour.IsMaster(p.PrimaryEntity))
            && releaseBehaviour.IsInStateInProcess(diag)
            && !releaseBehaviour.IsElementLocalized(proxy)
            && (shape == null || releaseBehaviour.GetBaseShapeKey(shape) != shape?.OriginKey));
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult) {
            ProxyBase proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            if (proxy == null) {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, message: Resources.OpResult_InvalidOperation);
            }

            // Only the first dialog result counts; an empty dialog gives a null item, which fails
            // the reason check below.
            IItem item = dialogResult.Select(d => d.FacetView.DataSource.GetProxy(d).GetMappedItem()).FirstOrDefault();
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
            // The selection's own token is used here, not the default-view copy built in
            // CanExecute.
            releaseBehaviour.LocalizeElement(selection.Token, proxy);
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selections: StorageUtility.YieldThis(selection)));
        }
        #endregion
    }
}
