/*
 * Implements a view action that reverses the localization of a diagram element by working from a
 * localize-element entity. CanExecute and Execute run the same chain of checks: the selection's
 * entity must have type OTX_LOCALIZE_ELEMENT and no delocalize reason yet, and it must lead to
 * exactly one diagram element, through a single connected item or a single linked diagram. From
 * that element both methods build an administrator diagram-view token on the facet of the
 * element's containing diagram. CanExecute then asks the release behaviour whether delocalizing is
 * allowed. Execute takes the reason from a dialog selection, copies its attributes onto the
 * localize entity, delocalizes the element and returns selections for the result.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Storage;
using System;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <seealso cref="Evvitor.Base.Framework.FrameworkServices.Configuration.Method.IViewContentAction" />
    public class DelocalizeElementAction : IViewContentAction
    {
        #region Fields

        /// <summary>
        /// Attribute type name that holds the delocalize reason; a non-blank value means the entity
        /// has already been delocalized or has been given a reason.
        /// </summary>
        const string _delocalizeAttributeType = "ATX_DELOCALIZE_REASON";

        /// <summary>
        /// Primary entity type name that the selected proxy must have for either method to proceed.
        /// </summary>
        const string _localizeElementType = "OTX_LOCALIZE_ELEMENT";

        #endregion

        #region Methods

        /// <inheritdoc />
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Viewers are refused before the null check; the null-conditional makes a null
            // selection skip this test, so it reaches the error result below.
            if (selection?.Token.Role == Role.Viewer)
            {
                // Returns through the implicit conversion from bool, unlike the other exits, which
                // carry an Error type and message.
                return false;
            }

            if (selection == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var proxy = selection.Token.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var item = proxy.GetMappedItem();

            if (item != null)
            {
                // A reason already present on the mapped item blocks the action; a null item skips
                // this test.
                if (!string.IsNullOrWhiteSpace(item.GetAttributeValue<string>(_delocalizeAttributeType)))
                {
                    return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }
            }

            // Every later step calls the release behaviour, so without one the action is
            // unavailable.
            if (selection.Token.Context.Behaviours.ReleaseBehaviour == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            ProxyBase diagramElementProxy = null;

            IEntity selectedDiagramElement = null;

            if (proxy.PrimaryEntityType.Name != _localizeElementType)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // A second reason check, this time on the proxy, using the attribute type resolved
            // from the method stored in application-layer storage.
            if (proxy.GetAttributeValue(MethodHelper.GetAttributeType(selection.Token.Context.Storage.GetFromApplicationLayerStorage(als => als.Context.Method), _delocalizeAttributeType)) != null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var relations = proxy.GetConnectedItems();
            // Exactly one connected item is used directly. With zero or several connected items,
            // the code falls back to linked diagrams, which must number exactly one. For example,
            // two connected items and one linked diagram select that diagram, while two connected
            // items and no linked diagram end in an error.
            if (!relations.IsNotEmpty() || relations.Count > 1)
            {
                // The linked diagrams come from the proxy's primary entity cast to IItem; if the
                // cast fails, diagrams is null.
                var diagrams = (proxy.PrimaryEntity as IItem)?.GetLinkedDiagrams();
                if (!(diagrams).IsNotEmpty() || diagrams.Count() > 1)
                {
                    return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }
                else
                {
                    if (diagrams.First() == null)
                    {
                        return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                    }

                    selectedDiagramElement = diagrams.First();
                }
            }
            else
            {
                // Item3 of the connected-item tuple is the diagram element that the rest of the
                // method works on.
                if (relations.First().Item3 == null)
                {
                    return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                selectedDiagramElement = relations.First().Item3;
            }

            if (selectedDiagramElement == null)
            {
                return new OperationDataResult<bool>(false, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            diagramElementProxy = ProxyBase.Get(selection.Token.Context, selectedDiagramElement);

            // The container is the element itself when it is a diagram. Otherwise it is the
            // diagram of its defining shape, or of its hierarchical shape, and it falls back to
            // the element when neither shape gives a diagram. Its facet decides which facet the
            // new token uses.
            var container = diagramElementProxy.PrimaryEntity is IDiagram ? (IEntity)(IDiagram)diagramElementProxy.PrimaryEntity : (diagramElementProxy.DefiningShape ?? diagramElementProxy.HierarchicalShape)?.Diagram ?? selectedDiagramElement;

            var facetIteratedDiagram = selection.Token.Context.Rules.DetermineFacet(container);

            // The token is built with the Administrator role whatever the caller's role, and with
            // the element type's default view. It reuses the caller's context, current user and
            // cancellation token.
            var iteratedDiagramContextToken = ContextToken.CreateDiagramViewContextToken(
                selection.Token.Context,
                Role.Administrator,
                selection.Token.Context.Storage.CurrentUserEntity,
                facetIteratedDiagram,
                diagramElementProxy.ElementType.DefaultView,
                selection.Token.CancellationToken);

            // Unlike the container, this has no fallback to the element, so an element without a
            // diagram leaves diagram null and the result false.
            var diagram = diagramElementProxy.PrimaryEntity is IDiagram ? (IDiagram)diagramElementProxy.PrimaryEntity : diagramElementProxy.DefiningShape?.Diagram ?? diagramElementProxy.HierarchicalShape?.Diagram;
            var diagramProxy = diagram == null ? null : iteratedDiagramContextToken.FacetView.DataSource.GetProxy(iteratedDiagramContextToken, diagram.OriginKey);

            // The result is true only when the diagram resolves in the new view, no entity on its
            // root path is a master, the diagram is in process and the element is localized.
            return new OperationDataResult<bool>(
                diagramProxy != null &&
                    !iteratedDiagramContextToken.FacetView.DataSource.GetRootPath(
                        iteratedDiagramContextToken,
                        diagramProxy).Any(p => selection.Token.Context.Behaviours.ReleaseBehaviour.IsMaster(p.PrimaryEntity)) &&
                    selection.Token.Context.Behaviours.ReleaseBehaviour.IsInStateInProcess(diagram) &&
                    selection.Token.Context.Behaviours.ReleaseBehaviour.IsElementLocalized(diagramElementProxy), OperationResultType.Success);
        }

        /// <inheritdoc />
        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Viewers never get the action.
            if (selection?.Token.Role == Role.Viewer)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var proxy = selection.Token.FacetView.DataSource.GetProxy(selection);

            var item = proxy.GetMappedItem();

            // The dialog must return exactly one selection, which supplies the description and
            // reason.
            if (item == null || !dialogResult.One())
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var selectedItem = dialogResult.First();
            var selectedProxy = selectedItem.FacetView.DataSource.GetProxy(selectedItem);
            var selectedDescription = selectedProxy.GetMappedItem();

            // The description must have the same primary entity type as the localize entity,
            // because its attributes are copied onto it later.
            if (selectedProxy.PrimaryEntityType != proxy.PrimaryEntityType)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // A blank reason gets its own error message, so the user is told no description was
            // given rather than that the operation is invalid.
            if (string.IsNullOrWhiteSpace(selectedDescription.GetAttributeValue<string>(_delocalizeAttributeType)))
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_NoDesciptionGiven);
            }

            if (selection.Token.Context.Behaviours.ReleaseBehaviour == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            ProxyBase diagramElementProxy = null;

            IEntity selectedDiagramElement = null;

            if (proxy.PrimaryEntityType.Name != _localizeElementType)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            if (proxy.GetAttributeValue(MethodHelper.GetAttributeType(selection.Token.Context.Storage.GetFromApplicationLayerStorage(als => als.Context.Method), _delocalizeAttributeType)) != null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            var relations = proxy.GetConnectedItems();
            if (!relations.IsNotEmpty() || relations.Count > 1)
            {
                // Here the linked diagrams come from the mapped item, which was checked for null
                // above.
                var diagrams = item.GetLinkedDiagrams();
                if (!(diagrams).IsNotEmpty() || diagrams.Count() > 1)
                {
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }
                else
                {
                    if (diagrams.First() == null)
                    {
                        return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                    }

                    selectedDiagramElement = diagrams.First();
                }
            }
            else
            {
                if (relations.First().Item3 == null)
                {
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                selectedDiagramElement = relations.First().Item3;
            }

            if (selectedDiagramElement == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            diagramElementProxy = ProxyBase.Get(selection.Token.Context, selectedDiagramElement);

            var container = diagramElementProxy.PrimaryEntity is IDiagram ? (IEntity)(IDiagram)diagramElementProxy.PrimaryEntity : (diagramElementProxy.DefiningShape ?? diagramElementProxy.HierarchicalShape)?.Diagram ?? selectedDiagramElement;

            var facetIteratedDiagram = selection.Token.Context.Rules.DetermineFacet(container);

            var iteratedDiagramContextToken = ContextToken.CreateDiagramViewContextToken(
                selection.Token.Context,
                Role.Administrator,
                selection.Token.Context.Storage.CurrentUserEntity,
                facetIteratedDiagram,
                diagramElementProxy.ElementType.DefaultView,
                selection.Token.CancellationToken);

            // The element proxy is resolved again by OriginKey through the new token's data
            // source, so that delocalization acts on the proxy of the administrator diagram view.
            // The call returns null if the element is not present in that view.
            diagramElementProxy = iteratedDiagramContextToken.FacetView.DataSource.GetProxy(iteratedDiagramContextToken, selectedDiagramElement.OriginKey);

            if (diagramElementProxy == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            // Only attributes that the localize entity lacks are copied from the description, so
            // existing values, including any set earlier, are kept.
            foreach (var att in selectedDescription.GetAttributes())
            {
                if (proxy.GetAttributeValue(att.Type) == null)
                {
                    proxy.SetAttributeValue(att.Type, att.Value);
                }
            }

            var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            // The proxy from the iterated view is passed together with the caller's token, not the
            // administrator token.
            releaseBehaviour.DelocalizeElement(selection.Token, diagramElementProxy);

            IEnumerable<FacetViewSelection> elementSelections = Enumerable.Empty<FacetViewSelection>();
            // An element selection is built only when the diagram facet's type maps the element's
            // primary type; otherwise the selection list stays empty.
            if (iteratedDiagramContextToken.Facet.Type.ElementTypesByPrimaryType.ContainsKey(diagramElementProxy.PrimaryEntity.Type))
            {
                // When the element has a container, the selection points at the last version found
                // from the token's role; otherwise it points at the element itself.
                var elementContainer = releaseBehaviour.GetElementContainer(diagramElementProxy.PrimaryEntity);
                var lastVersion = elementContainer != null
                    ? releaseBehaviour.GetLastVersionEntity((IEntity)elementContainer, iteratedDiagramContextToken, LastVersionStrategy.DetectFromRole)
                    : diagramElementProxy.PrimaryEntity;

                // If no last version is found, the element's own OriginKey is used. The variant id
                // is null when the element has no variant.
                elementSelections = new FacetViewSelection(
                    selection.Token,
                    lastVersion?.OriginKey ?? diagramElementProxy.PrimaryEntity.OriginKey,
                    null,
                    releaseBehaviour.GetVariant(diagramElementProxy.PrimaryEntity)?.Id,
                    diagramElementProxy.PrimaryEntity.OriginKey).YieldThis();
            }

            // The first list holds only the element selection, while the second adds the original
            // selection through Union, which drops duplicates.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(elementSelections, selection.YieldThis().Union(elementSelections)), OperationResultType.Success);
        }
        #endregion
    }
}
