using System.Xml.Serialization;

namespace Evvitor.Base.Model.Entities
{
    /// <summary>
    /// A relation of a BasicXml file from a source to a target entity. Each end is named by the entity
    /// key of an entity in the file or the storage, or by an origin attribute and the origin key it holds.
    /// </summary>
    public class Relation
    {
        [XmlAttribute("sourceKey")]
        public string SourceKey { get; set; }

        [XmlAttribute("sourceOriginAttribute")]
        public string SourceOriginAttribute { get; set; }

        [XmlAttribute("sourceOriginKey")]
        public string SourceOriginKey { get; set; }

        [XmlAttribute("targetKey")]
        public string TargetKey { get; set; }

        [XmlAttribute("targetOriginAttribute")]
        public string TargetOriginAttribute { get; set; }

        [XmlAttribute("targetOriginKey")]
        public string TargetOriginKey { get; set; }
    }
}
