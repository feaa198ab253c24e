/*
 * Decides whether a selected localize-flow item can be delocalized and, when it runs, carries out
 * the delocalization. Both CanExecute and Execute find the item's single linked diagram the same
 * way. They turn it into a proxy, pick a facet, and build an administrator diagram-view token that
 * loads the diagram's proxy through its default view. Execute then copies the attributes from the
 * dialog's proxy onto the selected proxy and hands the diagram proxy to the release behaviour's
 * DelocalizeFlow. Finally it returns a selection that switches to the latest version of the
 * diagram's container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Delocalizes flow action.
    /// </summary>
    public class DelocalizeFlowAction : IViewContentAction
    {
        /// <summary>
        /// Attribute holding the delocalize reason; a non-blank value on the selected item blocks
        /// CanExecute, while Execute requires the dialog to supply one.
        /// </summary>
        private const string _delocalizeAttributeType = "ATX_DELOCALIZE_REASON";
        /// <summary>
        /// Name the selected proxy's primary entity type must carry; string.Equals compares it
        /// ordinally and case-sensitively.
        /// </summary>
        private const string _localizeElementType = "OTX_LOCALIZE_FLOW";

        /// <inheritdoc/>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // When selection is null the null-conditional comparison is false, so control reaches
            // the next line's error result instead of returning here.
            if (selection?.Token.Role == Role.Viewer) return false;
            if (selection == null) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            ProxyBase proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            if (proxy == null) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            IItem proxyItem = proxy.GetMappedItem();
            // A reason already present on the mapped item means the action is not offered.
            if (proxyItem != null && !string.IsNullOrWhiteSpace(proxyItem.GetAttributeValue<string>(_delocalizeAttributeType))) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            ReleaseCycleBehaviourBase behaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            if (behaviour == null) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            ProxyBase mappedUpdatedProposal = null;

            IEntity diagram = null;


            // Only localize-flow elements qualify; every other type ends here with an error
            // result.
            if (!proxy.PrimaryEntityType.Name.Equals(_localizeElementType)) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            // Resolves the attribute type from the application layer's method, so the proxy-level
            // value is checked as well as the mapped item's string above.
            IAttributeType delocalizeAttributeType = selection.Token.Context.Storage.GetFromApplicationLayerStorage(als => als.Context.Method).GetAttributeType(_delocalizeAttributeType);
            if (proxy.GetAttributeValue(delocalizeAttributeType) != null) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            IEnumerable<IDiagram> linkedDiagrams = proxy.PrimaryEntity is IItem item ? item.GetLinkedDiagrams() : null;
            // Exactly one linked diagram is required; zero, or two and more, give an error result.
            if (!linkedDiagrams.IsNotEmpty() || linkedDiagrams.Count() > 1) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            if (linkedDiagrams.First() == null) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            diagram = linkedDiagrams.First();
            if (diagram == null) return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            mappedUpdatedProposal = ProxyBase.Get(selection.Token.Context, diagram);
            // Picks the diagram for facet lookup: the primary entity if it is a diagram, otherwise
            // the diagram of the defining or hierarchical shape, and finally the linked diagram
            // itself.
            var proxyEntity = mappedUpdatedProposal.PrimaryEntity is IDiagram ? (IDiagram)mappedUpdatedProposal.PrimaryEntity : (mappedUpdatedProposal.DefiningShape ?? mappedUpdatedProposal.HierarchicalShape)?.Diagram ?? diagram;
            var facet = selection.Token.Context.Rules.DetermineFacet(proxyEntity);
            // The token is created with the administrator role for the diagram element type's
            // default view, whatever role the selecting user has.
            var newToken = ContextToken.CreateDiagramViewContextToken(selection.Token.Context, Role.Administrator, selection.Token.Context.Storage.CurrentUserEntity, facet, mappedUpdatedProposal.ElementType.DefaultView, selection.Token.CancellationToken);
            var diagramEntity = mappedUpdatedProposal.PrimaryEntity is IDiagram ? (IDiagram)mappedUpdatedProposal.PrimaryEntity : mappedUpdatedProposal.DefiningShape?.Diagram ?? mappedUpdatedProposal.HierarchicalShape?.Diagram;
            // Unlike the facet lookup, this has no fallback to the linked diagram, so newProxy is
            // null and the result false when neither shape yields a diagram.
            ProxyBase newProxy = diagramEntity == null ? null : newToken.FacetView.DataSource.GetProxy(newToken, diagramEntity.OriginKey);


            // The result is true only if the primary entity is an item and the diagram proxy loads
            // in the new view. No proxy on its root path and not the diagram itself may be master,
            // the diagram must be in process, and the behaviour must report the flow as localized.
            // This false is typed Success, unlike the earlier Error results.
            return new OperationDataResult<bool>(
                proxy.PrimaryEntity is IItem &&
                newProxy != null &&
                !newToken.FacetView.DataSource.GetRootPath(newToken, newProxy).Any(p => behaviour.IsMaster(p.PrimaryEntity)) &&
                !behaviour.IsMaster(mappedUpdatedProposal.PrimaryEntity) && behaviour.IsInStateInProcess(mappedUpdatedProposal.PrimaryEntity) &&
                behaviour.IsFlowLocalized(mappedUpdatedProposal),
                OperationResultType.Success);
        }

        /// <inheritdoc/>
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Viewers never get the action.
            if (selection?.Token.Role == Role.Viewer) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            ProxyBase proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            IItem proxyItem = proxy.GetMappedItem();
            // The dialog must yield exactly one selection as judged by One(), which supplies the
            // edited copy of the item.
            if (proxyItem == null || !dialogResult.One()) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            FacetViewSelection dialogSelection = dialogResult.First();
            ProxyBase updatedDialogProxy = dialogSelection.FacetView.DataSource.GetProxy(dialogSelection);
            IItem updatedProxyItem = updatedDialogProxy.GetMappedItem();
            // The dialog proxy must have the same entity type as the selection, so its attributes
            // fit the target.
            if (updatedDialogProxy.PrimaryEntityType != proxy.PrimaryEntityType) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            // An empty or blank reason in the dialog gives the no-description error before
            // anything is changed.
            if (string.IsNullOrWhiteSpace(updatedProxyItem.GetAttributeValue<string>(_delocalizeAttributeType))) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_NoDesciptionGiven);

            ReleaseCycleBehaviourBase behaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            if (behaviour == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            ProxyBase mappedUpdatedProposal = null;

            IEntity diagram = null;

            IEnumerable<IDiagram> linkedDiagrams = proxy.PrimaryEntity is IItem item ? item.GetLinkedDiagrams() : null;
            if (!linkedDiagrams.IsNotEmpty() || linkedDiagrams.Count() > 1) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            if (linkedDiagrams.First() == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            diagram = linkedDiagrams.First();
                if (diagram == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                mappedUpdatedProposal = ProxyBase.Get(selection.Token.Context, diagram);
            var proxyEntity = mappedUpdatedProposal.PrimaryEntity is IDiagram ? (IDiagram)mappedUpdatedProposal.PrimaryEntity : (mappedUpdatedProposal.DefiningShape ?? mappedUpdatedProposal.HierarchicalShape)?.Diagram ?? diagram; ;
            var facet = selection.Token.Context.Rules.DetermineFacet(proxyEntity);
            var newToken = ContextToken.CreateDiagramViewContextToken(selection.Token.Context, Role.Administrator, selection.Token.Context.Storage.CurrentUserEntity, facet, mappedUpdatedProposal.ElementType.DefaultView, selection.Token.CancellationToken);
            // Replaces the proxy from ProxyBase.Get with one loaded through the administrator
            // token; delocalization and the container lookup use this one.
            mappedUpdatedProposal = newToken.FacetView.DataSource.GetProxy(newToken, diagram.OriginKey);
            if(mappedUpdatedProposal == null) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            // Add Attribute to Proposal
            foreach (IAttribute attribute in updatedProxyItem.GetAttributes())
            {
                // Attributes that already have a value on the selected proxy are kept; only unset
                // ones are taken from the dialog.
                if (proxy.GetAttributeValue(attribute.Type) != null) continue;
                // For example, if the proxy already has a name but no reason, only the reason and
                // the other unset types are copied.
                proxy.SetAttributeValue(attribute.Type, attribute.Value);
            }


            var localizeProposalItem = dialogResult.Select(d => d.FacetView.DataSource.GetProxy(d)).FirstOrDefault()?.GetMappedItem();
            // Rechecks the reason on the selected entity after copying; if it already held a
            // non-null but blank reason, the loop skipped it and this returns the error.
            if (localizeProposalItem == null || string.IsNullOrWhiteSpace(proxy.PrimaryEntity.GetAttributeValue<string>(_delocalizeAttributeType))) return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_NoDesciptionGiven);

            // Delegate deLocalization.
            behaviour.DelocalizeFlow(selection.Token, mappedUpdatedProposal);

            // The switch target is the last version of the diagram's element container, resolved
            // with the administrator token.
            IEntity switchEntity = behaviour.GetLastVersionEntity(behaviour.GetElementContainer(mappedUpdatedProposal.PrimaryEntity), newToken);
            // Falls back to the diagram's own origin key when no last version is found; the
            // selection keeps the user's original token and carries the diagram's variant id.
            IEnumerable<FacetViewSelection> switchSelection = (new FacetViewSelection(selection.Token, switchEntity?.OriginKey ?? mappedUpdatedProposal.PrimaryEntity.OriginKey, null, behaviour.GetVariant(mappedUpdatedProposal.PrimaryEntity)?.Id, mappedUpdatedProposal.PrimaryEntity.OriginKey)).YieldThis();
            // The same selection is given as both parts of the result.
            return new OperationDataResult<ViewContentActionResult>(
                new ViewContentActionResult(switchSelection, switchSelection),
                OperationResultType.Success);
        }
    }
}
