/*
 * Search settings read from XML: excluded facets, excluded element types and attributes to index,
 * each kept as an ordered list with a read-only dictionary over it for lookup by key. The XML
 * Order values put facets first, then element types, then index attributes, whatever the
 * declaration order.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Search
{
    [XmlType(Namespace = "http://schemas.symbioworld.com/configuration/v3")]
    [XmlRoot(nameof(SearchConfig), Namespace = "http://schemas.symbioworld.com/configuration/v3", IsNullable = true)]
    [DotNetFrameworkXmlSerializer(true)]
    public class SearchConfig
    {
        [XmlArray("ExcludedElementTypes", Order = 5)]
        [XmlArrayItem("ElementType")]
        public SyncableLinkedList<TypeRef> OrderedExcludedElementTypes { get; } = new SyncableLinkedList<TypeRef>();

        public SearchConfig()
        {
            // Property initializers run before this body, so the lists already exist; each
            // dictionary is bound to its list here and has no setter.
            ExcludedFacets = OrderedExcludedFacets.CreateDictionary(a => a.Key);
            ExcludedElementTypes = OrderedExcludedElementTypes.CreateDictionary(a => a.Key);
            IndexAttributes = OrderedIndexAttributes.CreateDictionary(a => a.Key);
            // Index attributes are reachable by ShortKey or, without one, by Key: ShortKey "ttl"
            // on Key "Title" is found under "ttl", one without ShortKey under "Title".
            IndexAttributesByShortKey = OrderedIndexAttributes.CreateDictionary(a => a.ShortKey ?? a.Key);
        }

        [XmlArray("ExcludedFacets", Order = 4)]
        [XmlArrayItem("Facet")]
        public SyncableLinkedList<TypeRef> OrderedExcludedFacets { get; } = new SyncableLinkedList<TypeRef>();

        [XmlArray("IndexAttributes", Order = 10)]
        [XmlArrayItem("AttributeType")]
        public SyncableLinkedList<IndexAttribute> OrderedIndexAttributes { get; } = new SyncableLinkedList<IndexAttribute>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, TypeRef> ExcludedElementTypes { get; }

        [XmlIgnore]
        public ReadOnlyDictionary<string, TypeRef> ExcludedFacets { get; }

        [XmlIgnore]
        public ReadOnlyDictionary<string, IndexAttribute> IndexAttributes { get; }

        [XmlIgnore]
        public ReadOnlyDictionary<string, IndexAttribute> IndexAttributesByShortKey { get; }
    }
}
