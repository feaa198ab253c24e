/*
 * Offers the attribute types defined for the proxy's primary entity as mention candidates, so that
 * picking one inserts a bracketed attribute key. The entity type is looked up in the item types or
 * the diagram types of the context's method, depending on whether the entity is an item or a
 * diagram. The attribute types are then filtered by their localized display name.
 */
namespace Evvitor.Base.Framework.MentionProviders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using FrameworkServices.Configuration.Editor;
    using BusinessObjects;
    using FrameworkServices.Utilities;
    using Method;
    using Services.ContextService;
    using Storage;

    public class AttributeValueFormatMentionProvider : IMentionProvider
    {
        #region IMentionProvider Members

        public IEnumerable<MentionCandidate> Get(Mention mention, string filter, ProxyBase proxy)
        {
            // Without a proxy there is no entity type to take attribute types from, so no
            // candidates are offered.
            if (proxy == null)
            {
                return Enumerable.Empty<MentionCandidate>();
            }
            IMethod method = mention.Context.Method;
            string proxyType = proxy.PrimaryEntity.Type;
            if (proxy.PrimaryEntity is IItem)
            {
                // An item type that the method does not know yields null here; that case returns
                // at once, before the query would fail on it.
                var itemType = method.ItemTypes[proxyType];
                if (itemType == null)
                {
                    return null;
                }

                // The query is deferred, so names are only localized and matched when the caller
                // enumerates it. The match is a case-insensitive substring test on the display
                // name, and the key is inserted in brackets. Example: a filter of "nam" matches a
                // display name of "Name" and produces the text "[KEY]" for that attribute's key.
                return itemType.OrderedAttributeTypes.Select(a => method.GetAttributeType(a.Key)).Where(a => a.GetLocalizedDisplayName(mention.Context.Storage, culture: null).Contains(filter, StringComparison.OrdinalIgnoreCase)).Select(a => new MentionCandidate(mention, a.Key, "[" + a.Key + "]", a.GetLocalizedDescription(mention.Context.Storage), null, null) { Html = "[" + a.Key + "]" });
            }
            else if (proxy.PrimaryEntity is IDiagram)
            {
                var diagramType = method.DiagramTypes[proxyType];
                if (diagramType == null)
                {
                    return null;
                }

                // This matches the item branch exactly, except that the attribute types come from
                // the diagram type.
                return diagramType.OrderedAttributeTypes.Select(a => method.GetAttributeType(a.Key)).Where(a => a.GetLocalizedDisplayName(mention.Context.Storage, culture: null).Contains(filter, StringComparison.OrdinalIgnoreCase)).Select(a => new MentionCandidate(mention, a.Key, "[" + a.Key + "]", a.GetLocalizedDescription(mention.Context.Storage), null, null) { Html = "[" + a.Key + "]" });
            }

            return Enumerable.Empty<MentionCandidate>();
        }

        #endregion
    }
}
