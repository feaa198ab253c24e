using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Model.Entities
{
    /// <summary>
    /// An entity of a BasicXml file. <see cref="EntityKey"/> is the entity's origin key, which relations
    /// name; <see cref="EntityType"/> the kind of storable ("IObjectItem", "IDiagram", "IEdge", "IFile" ...)
    /// and <see cref="Type"/> its entity type. An entity with <see cref="OriginAttribute"/> and
    /// <see cref="OriginKey"/> is matched to the storage entity whose origin attribute holds that key.
    /// </summary>
    public class Entity
    {
        [XmlAttribute("entityKey")]
        public string EntityKey { get; set; }

        [XmlAttribute("entityType")]
        public string EntityType { get; set; }

        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("originAttribute")]
        public string OriginAttribute { get; set; }

        [XmlAttribute("originKey")]
        public string OriginKey { get; set; }

        /// <summary>
        /// How <see cref="OriginKey"/> is compared with the origin attribute's value.
        /// </summary>
        [XmlAttribute("originKeyComparer")]
        [DefaultValue(StringComparison.Ordinal)]
        public StringComparison OriginKeyComparer { get; set; } = StringComparison.Ordinal;

        [XmlElement("Attribute")]
        public List<Attribute> Attributes { get; } = new List<Attribute>();

        /// <summary>
        /// The content of a file entity.
        /// </summary>
        [XmlElement("File")]
        public File File { get; set; }
    }
}
