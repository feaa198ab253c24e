using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Evvitor.Base.Model.Entities
{
    /// <summary>
    /// The content of a BasicXml file: entities with their attributes, the relations between them and
    /// their places in hierarchies. Written by the XML exporter, read by the XML importer (DataUtility
    /// builds it from a selection and creates entities from it).
    /// </summary>
    [XmlRoot("Data")]
    public class Data
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(Data));

        [XmlArray("Entities")]
        [XmlArrayItem("Entity")]
        public List<Entity> Entities { get; } = new List<Entity>();

        [XmlArray("Relations")]
        [XmlArrayItem("Relation")]
        public List<Relation> Relations { get; } = new List<Relation>();

        [XmlArray("HierarchyRelations")]
        [XmlArrayItem("HierarchyRelation")]
        public List<HierarchyRelation> HierarchyRelations { get; } = new List<HierarchyRelation>();

        /// <summary>
        /// Reads a BasicXml document.
        /// </summary>
        public static Data Deserialize(Stream stream)
        {
            return (Data)_serializer.Deserialize(stream);
        }

        /// <summary>
        /// Writes this content as a BasicXml document.
        /// </summary>
        public void Serialize(Stream stream)
        {
            _serializer.Serialize(stream, this);
        }
    }
}
