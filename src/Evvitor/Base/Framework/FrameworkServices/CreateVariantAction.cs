/*
 * Creates a new variant of the selected element from a diagram picked in a dialog. CanExecute
 * gates the action on role, context, the release behaviour, and either authorship or the Architect
 * role. Execute does all storage work in one transaction. The release behaviour builds the
 * variant, the picked diagram item is deleted, and a localize element linked to the new variant's
 * diagram is stored before the new element is localized.
 */
using System;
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
    public class CreateVariantAction : IViewContentAction
    {
        private const string VARIANT_TYPE = "OTX_VARIANT";

        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            if (selection == null)
                return false;

            // Selection keys are stripped first, as Execute also does, so both methods resolve the
            // proxy from the same reduced selection.
            selection = FacetViewDataSourceUtility.GetSelectionWithoutSelectionKeys(selection);
            if (selection.Token.Role == Role.Viewer)
                return false;

            var context = selection.Token.Context;
            if (context == null)
                return false;
            
            var proxy = selection.FacetView.DataSource.GetProxy(selection);
            if (proxy == null)
                return false;

            var entity = proxy.PrimaryEntity;
            if (entity == null)
                return false;

            // The null-conditional chain turns a missing Behaviours or ReleaseBehaviour into
            // false, so without a release behaviour the action is never offered.
            var actionHasCurrentIntendedUse = context.Behaviours?.ReleaseBehaviour?.CanCreateNewVariant(entity) == true;

            // Even when a variant may be created, the user must be an author of the proxy
            // according to the data source, or hold the Architect role.
            return actionHasCurrentIntendedUse && (selection.Token.FacetView.DataSource.IsAuthor(selection.Token, proxy) || UserUtility.IsInRole(selection.Token.User, Role.Architect));
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            // Each early return below leaves the scope before Commit is reached.
            using (var transaction = new TransactionScope(selection.Token.Context.Storage))
            {
                selection = FacetViewDataSourceUtility.GetSelectionWithoutSelectionKeys(selection);
                var baseProxy = selection.FacetView.DataSource.GetProxy(selection);
                if (baseProxy == null)
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);

                if (dialogResult == null || dialogResult.IsEmpty())
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);

                // Only the first dialog selection is used, and its proxy must map to a diagram,
                // which becomes the source of the variant.
                var diagramSelection = dialogResult.FirstOrDefault();
                var diagram = diagramSelection?.FacetView.DataSource.GetProxy(diagramSelection.Token, diagramSelection.ContextKey)?.GetMappedDiagram();
                if (diagram == null)
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, null);

                var releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
                var addedProxies = releaseBehaviour.CreateNewVariant(selection.Token, baseProxy, diagram);
                // An empty result is a warning rather than an error, with a message reporting that
                // the creation was already executed.
                if (addedProxies.IsEmpty())
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning, message: Resources.OpResult_CreationOfNewVariantAlreadyExecuted);

                // The picked diagram item is deleted once the variant exists, but the diagram
                // object is still read below for its localize reason.
                selection.Token.Context.Storage.Delete(diagram.PrimaryKey);

                var newProxy = addedProxies.First();
                // The transient localize element copies the diagram's localize reason and links to
                // the new variant's diagram, and StoreWithDependencies persists it together with
                // that link.
                var tmpItem = selection.Token.Context.Storage.CreateTransientItem(ItemKind.OBJ);
                tmpItem.Type = "OTX_LOCALIZE_ELEMENT";
                tmpItem.SetAttributeValue("ATX_LOCALIZE_REASON", diagram.GetAttributeValue<string>("ATX_LOCALIZE_REASON"));
                tmpItem.AddLinkedDiagram(newProxy.GetMappedDiagram());
                selection.Token.Context.Storage.StoreWithDependencies(tmpItem);

                releaseBehaviour.LocalizeElement(selection.Token, newProxy);

                transaction.Commit();

                var token = selection.Token;
                var contextKey = selection.ContextKey;
                var id = newProxy.Id;
                // The result selects the new proxy by its id under the variant reported for its
                // primary entity, and is passed both as selection and as inserts.
                var newProxies = new FacetViewSelection(token, contextKey, variantKey: releaseBehaviour.GetVariant(newProxy.PrimaryEntity)?.Id, selectionKey: id).YieldThis();
                return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(newProxies, inserts: newProxies), OperationResultType.Success, Resources.OpResult_CreateVariantSuccessfully);
            }
        }
    }
}
