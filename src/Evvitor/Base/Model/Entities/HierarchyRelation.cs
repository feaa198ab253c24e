using System.Xml.Serialization;

namespace Evvitor.Base.Model.Entities
{
    /// <summary>
    /// The place of a child entity under a parent entity in the hierarchy <see cref="Name"/>. Each end is
    /// named by an entity key, or by an origin attribute and the origin key it holds.
    /// </summary>
    public class HierarchyRelation
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("parentKey")]
        public string ParentKey { get; set; }

        [XmlAttribute("parentOriginAttribute")]
        public string ParentOriginAttribute { get; set; }

        [XmlAttribute("parentOriginKey")]
        public string ParentOriginKey { get; set; }

        [XmlAttribute("childKey")]
        public string ChildKey { get; set; }

        [XmlAttribute("childOriginAttribute")]
        public string ChildOriginAttribute { get; set; }

        [XmlAttribute("childOriginKey")]
        public string ChildOriginKey { get; set; }
    }
}
