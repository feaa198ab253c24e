// Stands in for ConfigurationSection of Microsoft.Web.Administration: a section such as system.applicationHost/sites.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }
    }
}
