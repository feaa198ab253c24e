using System.Collections.Generic;
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Events;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Used to handle the propagation of the documentcontent to the new version or to a new variant.
    /// </summary>
    public class CopyDocumentContentOnNewVersionOrNewVariant : IVersionCreated, IVariantCreated
    {
        #region Public methods

        /// <summary>
        /// Executed if a new variant was created.
        /// </summary>
        /// <param name="proxy">The new business object variant proxy.</param>
        /// <param name="createdFrom">The variant on which the new variant is based.</param>
        public void OnVariantCreated(ProxyBase proxy, ProxyBase createdFrom)
        {
            OnCopyCreated(proxy);
        }

        /// <summary>
        /// Executed, if a new version is created.
        /// </summary>
        /// <param name="proxy">The new version.</param>
        /// <param name="createdFrom">The version on which the new version is based.</param>
        public void OnVersionCreated(ProxyBase proxy, ProxyBase createdFrom)
        {
            OnCopyCreated(proxy);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Creates a copy of the content item and all related items.
        /// </summary>
        /// <param name="originalContentItem">Original item to copy.</param>
        /// <param name="hierarchicalConnectionType">
        /// The hierarchical connection type by which the content items are connected.
        /// </param>
        /// <param name="contextProxy">The Proxy.</param>
        /// <param name="contentHierarchyName">
        /// The name of the content hierarchy holding the document content information in the storage.
        /// </param>
        /// <param name="ancestors">The original items on the path down to this one.</param>
        /// <returns>Returns an instance of type <see cref="IItem"/>.</returns>
        private IItem CreateCopy(IItem originalContentItem, IItemType hierarchicalConnectionType, ProxyBase contextProxy, string contentHierarchyName, HashSet<IItem> ancestors)
        {
            // Each copy gets its own origin key, so the new version or variant does not share
            // content items with its source.
            var copyTemplateItem = originalContentItem.Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();

            copyTemplateItem.Type = originalContentItem.Type;

            Evvitor.StorageCopyUtility.CopyAttributesTransient(
                originalContentItem.Storage, originalContentItem.Storage, originalContentItem, copyTemplateItem, true, null);

            // The copy is bound to the new proxy's read-only contexts and origin key before it is
            // stored; otherwise it would stay associated with the source object.
            copyTemplateItem.SetAttributeValue("application/x-attribute.readonly-context", contextProxy.ReadOnlyContext);
            copyTemplateItem.SetAttributeValue("application/x-attribute.readonly-collection-context", contextProxy.ReadOnlyCollectionContext);
            RelatedEntitiesContext.SetOriginKeys(copyTemplateItem, "application/x-attribute.originkey", new[] { contextProxy.OriginKey });

            // The copy must be stored before it is connected to other items and before the
            // hierarchy is updated.
            originalContentItem.Storage.StoreWithDependencies(copyTemplateItem);

            // Templates are shared rather than copied: the copy connects to the same template
            // items as the original.
            foreach (var relatedItem in originalContentItem.GetConnectedTargetItems(null, "CTX_HAS_TEMPLATE"))
            {
                copyTemplateItem.Connect(relatedItem, out _, out _, out _, out _, it => it.Key == "CTX_HAS_TEMPLATE", Method.Direction.Both, false);
            }

            // Recurses depth-first down the content hierarchy. An item already on the path down to
            // this one is skipped, so a cycle in the hierarchical connections ends.
            ancestors.Add(originalContentItem);
            foreach (var documentContentItem in originalContentItem.GetConnectedTargetItems(null, hierarchicalConnectionType.Name))
            {
                if (ancestors.Contains(documentContentItem))
                    continue;

                var copyContentItem = CreateCopy(documentContentItem, hierarchicalConnectionType, contextProxy, contentHierarchyName, ancestors);
                copyTemplateItem.Connect(copyContentItem);
                // Registers each child copy under its parent in the named content hierarchy so the
                // copied tree has the same shape as the original.
                originalContentItem.Storage.UpdateHierarchy(copyTemplateItem, copyContentItem, contentHierarchyName);
            }
            ancestors.Remove(originalContentItem);

            return copyTemplateItem;
        }

        /// <summary>
        /// Called when copy of <see cref="ProxyBase"/> created.
        /// </summary>
        /// <param name="copy">The new <see cref="ProxyBase"/>.</param>
        private void OnCopyCreated(ProxyBase copy)
        {
            // All copies and the reassignment of origin keys happen in one transaction. Nothing is
            // committed if any step throws before Commit.
            using (var context = new TransactionScope(copy.Storage))
            {
                var documentContentFacet = copy.Context.Facets["DocContent"];
                var documentContentTypeName = documentContentFacet.Type.Name;

                var originKeys = new List<string>();

                foreach (var originalContentKey in RelatedEntitiesContext.GetOriginKeys(copy.PrimaryEntity, "ATX_DOCUMENT_CONTENT", null))
                {
                    var originalContentItem = StorageUtility.LoadByOriginKey<IItem>(copy.Storage, originalContentKey);

                    // Origin keys that no longer resolve to an item are dropped from the new
                    // object's content list.
                    if (originalContentItem == null)
                        continue;

                    var copyContentItem = CreateCopy(originalContentItem, copy.Method.GetItemType("CTX_CONTAINS_CONTENT"), copy, documentContentTypeName, new HashSet<IItem>());

                    originKeys.Add(copyContentItem.OriginKey);
                }

                // Replaces the inherited content references with the keys of the new copies, so
                // the new object and its source do not point at the same content items.
                RelatedEntitiesContext.SetOriginKeys(copy.PrimaryEntity, "ATX_DOCUMENT_CONTENT", originKeys, null);

                context.Commit();
            }
        }

        #endregion
    }
}
