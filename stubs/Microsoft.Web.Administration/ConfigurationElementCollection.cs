// Stands in for ConfigurationElementCollection of Microsoft.Web.Administration: the child elements (sites,
// bindings, ...) of an element; IIS's <clear/> and <remove/> entries are not elements of the collection.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationElementCollection : ConfigurationElement, IEnumerable<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element) : base(element)
        {
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
            => Element.Elements().Where(e => e.Name.LocalName != "clear" && e.Name.LocalName != "remove")
                .Select(e => new ConfigurationElement(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
