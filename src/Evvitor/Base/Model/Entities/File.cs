using System.Xml.Serialization;

namespace Evvitor.Base.Model.Entities
{
    /// <summary>
    /// The content of a file entity of a BasicXml file; the data is written in base 64.
    /// </summary>
    public class File
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("extension")]
        public string Extension { get; set; }

        [XmlAttribute("mimeType")]
        public string MimeType { get; set; }

        [XmlElement("Data", DataType = "base64Binary")]
        public byte[] Data { get; set; }
    }
}
