using System.Xml.Serialization;

namespace Evvitor.Base.Model.Entities
{
    /// <summary>
    /// An attribute value of a BasicXml entity: its type, the LCID of its culture (0: not given), the
    /// value as written by the framework's serializer and the assembly-qualified name of the value's type.
    /// </summary>
    public class Attribute
    {
        [XmlAttribute("type")]
        public string Type { get; set; }

        [XmlAttribute("culture")]
        public int Culture { get; set; }

        [XmlAttribute("dataType")]
        public string DataType { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
