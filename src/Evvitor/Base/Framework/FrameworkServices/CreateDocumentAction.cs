/*
 * Creates a document content tree from a template chosen in a dialog and attaches it to the
 * selected element. CanExecute requires at least one selected proxy whose element type has digital
 * documents enabled. Execute takes the first such proxy, picks the first "Template" proxy from the
 * first dialog selection, and checks that the release behaviour shows that template. Inside one
 * storage transaction, CreateCopy copies the template item and its hierarchical children
 * recursively, changing "_TEMPLATE" to "_CONTENT" in each type. Before commit, the root copy's
 * origin key is stored on the selected proxy's entity.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CreateDocumentAction : IViewContentAction
    {
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
               => selection.GetAllSelectedProxys().Any(p => p.ElementType?.DigitalDocumentEnabled ?? false);

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            ProxyBase proxy = selection.GetAllSelectedProxys().FirstOrDefault(p => p.ElementType?.DigitalDocumentEnabled ?? false);
            (ProxyBase templateProxy, ContextToken contextToken) = dialogResult.Select(s => (templateProxy: s.GetAllSelectedProxys().FirstOrDefault(p => p.ElementType.Name == DOCUMENT_TEMPLATE_ELEMENT_TYPE), s.Token)).FirstOrDefault();
            if(templateProxy == null || contextToken == null)
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, "No template had been selected");
            }

            var context = selection.Token.Context;
            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;
            if (!releaseCycleBehaviour.IsInStateShow(templateProxy.PrimaryEntity))
            {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, "The selected template is not visible");
            }
            
            // The content hierarchy name comes from the selection's "DocContent" facet, while the
            // method used to resolve item types comes from the dialog token's context.
            var contentHierarchyFacet = selection.Token.Context.Facets["DocContent"];
            string contentHierarchyName = contentHierarchyFacet.Type.Name;
            var method = contextToken.Context.Method;

            // create the new document
            using (var ts = new TransactionScope(selection.Token.Context.Storage))
            {
                // Returning here skips ts.Commit().
                IItem templateItem = templateProxy.GetMappedItem();
                if (templateItem == null)
                {
                    return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
                }

                // For example, a template type "X_TEMPLATE" becomes "X_CONTENT". Replace changes
                // every occurrence, and a type without "_TEMPLATE" is kept as it is.
                string newType = templateItem.Type.Replace("_TEMPLATE", "_CONTENT");
                IItem documentContent = CreateCopy(method, templateItem, method.GetItemType("CTX_CONTAINS_CONTENT"), newType, proxy, contentHierarchyName);
                // This runs only after the whole tree has been built, so the selected entity
                // points at the root copy.
                RelatedEntitiesContext.SetOriginKeys(proxy.PrimaryEntity, "ATX_DOCUMENT_CONTENT", documentContent.OriginKey);
                ts.Commit();
            }

            return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Success);
        }

        private IItem CreateCopy(IMethod method, IItem templateItem, IItemType hierarchicalConnectionType
            , string newType, ProxyBase contextProxy, string contentHierarchyName)
        {
            // Each copy starts as a transient object item with an origin key and takes all the
            // template's attributes. It then records the context proxy's read-only contexts and
            // origin key before it is stored with its dependencies.
            var copyItem = templateItem.Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey<IItem>();
            copyItem.Type = newType;
            templateItem.Storage.CopyAttributesTransient(templateItem.Storage, templateItem, copyItem, true, null);
            copyItem.SetAttributeValue("application/x-attribute.readonly-context", contextProxy.ReadOnlyContext);
            copyItem.SetAttributeValue("application/x-attribute.readonly-collection-context", contextProxy.ReadOnlyCollectionContext);
            RelatedEntitiesContext.SetOriginKeys(copyItem, "application/x-attribute.originkey", contextProxy.OriginKey);
            templateItem.Storage.StoreWithDependencies(copyItem);

            // link to template
            StorageUtility.Connect(copyItem, templateItem, out _, out _, out _, out _, connectionType => connectionType.Name == "CTX_HAS_TEMPLATE", Direction.Target, false);
            // Recursion follows only the hierarchical connection type. Each child is copied by the
            // same rules, connected below its parent copy and registered in the content hierarchy,
            // so the content tree takes the same shape as the template tree.
            foreach (IItem itemTemplateChild in templateItem.GetConnectedTargetItems(null, hierarchicalConnectionType.Name))
            {
                string childType = itemTemplateChild.Type.Replace("_TEMPLATE", "_CONTENT");
                var childCopy = CreateCopy(method, itemTemplateChild, hierarchicalConnectionType, childType, contextProxy, contentHierarchyName);
                StorageUtility.Connect(copyItem, childCopy);
                                
                templateItem.Storage.UpdateHierarchy(copyItem, childCopy, contentHierarchyName);
            }

            return copyItem;
        }

        /// <summary>
        /// Element type name that marks a template proxy in the dialog selection.
        /// </summary>
        private const string DOCUMENT_TEMPLATE_ELEMENT_TYPE = "Template";
    }
}
