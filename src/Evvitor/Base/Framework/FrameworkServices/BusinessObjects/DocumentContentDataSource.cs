/*
 * Extends document-template handling for document content parts. An insert sets the sort order of
 * a first child and carries the parent part's origin key onto new content subtypes. Removal is
 * refused under a read-only parent. Lookups by id prefer a stored item linked through the part's
 * document-content origin keys.
 */
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;


namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    using Configuration;
    using Configuration.Rules;
    using Storage;
    using Utilities;

    public class DocumentContentDataSource : DocumentTemplateDataSource
    {
        private const string DOCUMENT_CONTENT_ELEMENT_TYPE = "DocumentContent";

        public DocumentContentDataSource(SettingsBase settings) : base(settings)
        {
        }

        public override ProxyBase Insert(ContextToken token, ProxyBase proxy, string type, string title)
        {
            // A failed base insert yields null, and no further steps run.
            ProxyBase newProxy = base.Insert(token, proxy, type, title);
            if (newProxy == null)
                return null;


            // fix sortindex of first sutItem
            string elementType = newProxy.ElementType.Key;
            // An element of exactly the DocumentContent type returns at once and skips both later
            // steps. Otherwise, if the view now lists exactly one child under proxy, that child is
            // the new one and its sort order is set to 0.
            if (elementType == DOCUMENT_CONTENT_ELEMENT_TYPE)
                return newProxy;
            else if (token.FacetView.DataSource.GetProxies(token, proxy).Count() == 1)
                newProxy.SetAttributeValue("ATX_SORT_ORDER", CultureInfo.InvariantCulture, 0);

            if (elementType.StartsWith(DOCUMENT_CONTENT_ELEMENT_TYPE, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // 5459: keep the origin key of the original entity to restore the part origin key
                string oldPartOriginKey = proxy.PrimaryEntity.GetOriginKey("application/x-attribute.originkey");
                // When the parent part has no origin key, the new proxy is returned with its own
                // keys untouched.
                if (oldPartOriginKey == null)
                    return newProxy;

                // Replaces the new entity's origin keys with the single key of the parent part.
                newProxy.PrimaryEntity.SetOriginKeys("application/x-attribute.originkey", new[] { oldPartOriginKey });
            }

            return newProxy;
        }

        /// <summary>
        /// Removal is denied when the base denies it, when no parent is found, or when the parent's
        /// ATX_IS_READONLY is true. A null (undecided) base answer does not stop these checks.
        /// </summary>
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy)
        {
            if (base.CanRemoveInternal(token, proxy) == false)
                return false;

            var parentProxy = GetParentProxy(token, proxy);
            if (parentProxy == default)
                return false;

            return !parentProxy.PrimaryEntity.GetAttributeValue<bool>("ATX_IS_READONLY", CultureInfo.InvariantCulture);
        }

        protected override ProxyBase GetProxyInternal(ContextToken token, string id)
        {
            // The id is first treated as an entity origin key. If no such entity exists, the base
            // lookup decides.
            var part = token.Context.Storage.LoadByOriginKey<IEntity>(id);
            if (part == null)
                return base.GetProxyInternal(token, id);
            var proxy = ProxyBase.Get(token.Context, part);

            // The first ATX_DOCUMENT_CONTENT origin key that resolves to an item in the part's own
            // storage wins. If none resolves, the base lookup by id is used.
            foreach (string partOriginKey in proxy.PrimaryEntity.GetOriginKeys("ATX_DOCUMENT_CONTENT"))
            {
                // check for storage item, and return the corresponding proxy if available (full document implementation)
                var item = part.Storage.LoadByOriginKey<IItem>(partOriginKey);
                if (item != null)
                    return ProxyBase.Get(token.Context, item);
            }

            return base.GetProxyInternal(token, id);
        }
    }
}
