using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders {

    /// <summary>
    /// Attribute value provider for the document links.
    /// </summary>
    public class DocumentLinksProvider : IAttributeValueProvider {

        /// <summary>
        /// The document item type.
        /// </summary>
        private const string DOCUMENT_TYPE = "OTX_EvvitorDocument";

        /// <summary>
        /// Returns a value indicating if the value for the specified attribute can be written.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to validate.</param>
        /// <param name="culture">The culture to validate.</param>
        /// <param name="type">The attribute type to validate.</param>
        /// <returns>Always <c>false</c>, the value is read-only.</returns>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) {
            return false;
        }

        /// <summary>
        /// Returns the value for the specified attribute of the current entity, based on the specified context.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to get the attribute value for.</param>
        /// <param name="culture">The culture to get the attribute value for.</param>
        /// <param name="type">The attribute type to get the value for.</param>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type) {
            // Only diagrams carry document links. Any other entity gives null.
            var diagram = entity as IDiagram;

            if (diagram == null) {
                return null;
            }

            var binaryLinks = diagram.GetLinkedItems(DOCUMENT_TYPE);

            if (binaryLinks.IsEmpty()) {
                return null;
            }

            // for non-invariant cultures, filter on language
            if (!CultureInfo.InvariantCulture.Equals(culture)) {
                binaryLinks = binaryLinks.Where(x => culture.LCID.ToString().Equals(StorageUtility.GetAttributeValue(x as IEntity, "ATX_LCID", CultureInfo.InvariantCulture)));
            }

            var links = new LinksValue();

            // When the filter leaves no documents, an empty LinksValue is returned, not null.
            foreach (var binaryLink in binaryLinks) {
                var binary = StorageUtility.GetAttributeValue<LinksValue>(binaryLink, "ATX_LINK", CultureInfo.InvariantCulture);
                // Only the first link of each document is used.
                var link = binary?.Links.FirstOrDefault();
                if (link != null) {
                    // get file protocol
                    context.FileProtocols.TryGetProtocol(link.Value.FileProtocolKey, out var fileProtocol);
                    links.AddLink(fileProtocol, link.Value.Title, link.Value.Locator, link.Value.MimeType);
                }
            }

            return links;
        }

        /// <summary>
        /// Returns a value indicating if the value for the specified attribute is empty or not.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="type">The attribute type.</param>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) {
            IAttributeType attributeType;

            // When the attribute type is unknown, only null counts as empty. Otherwise the type's
            // own emptiness rule applies.
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out attributeType)) {
                return GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, GetValue(context, entity, culture, type));
        }

        /// <summary>
        /// Setting the value is not supported, the value is read-only.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to set the attribute value for.</param>
        /// <param name="culture">The culture to set the attribute value for.</param>
        /// <param name="type">The attribute type to set the value for.</param>
        /// <param name="value">The attribute value to set.</param>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) {
            throw new NotSupportedException();
        }

    }

}
