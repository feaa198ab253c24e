// Stands in for ConfigurationElement of Microsoft.Web.Administration: one element of an IIS configuration file,
// its attributes by name and its child collections.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElement
    {
        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }

        public object this[string attributeName] => Element.Attribute(attributeName)?.Value;

        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(Element);

        public ConfigurationElementCollection GetCollection(string collectionName)
            => new ConfigurationElementCollection(Element.Element(collectionName) ?? new XElement(collectionName));
    }
}
