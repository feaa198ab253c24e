/*
 * Holds a value with a hash string, serialized to XML with the hash as an attribute.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.Utilities
{
    [DotNetFrameworkXmlSerializer(false)]
    public class CachedValue<TValue>
    {
        [XmlAttribute]
        public string Hash { get; set; }

        [XmlElement]
        public TValue Value { get; set; }
    }
}
