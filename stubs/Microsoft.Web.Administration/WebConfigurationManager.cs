// Stands in for WebConfigurationManager of Microsoft.Web.Administration (IIS configuration; not served): reads a
// section of IIS's applicationHost.config when the machine has one (the path in the environment variable
// APPLICATIONHOST_CONFIG, else IIS's own place); without IIS (Mono, nginx) the section is empty.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public static class WebConfigurationManager
    {
        public static ConfigurationSection GetSection(string siteName, string locationPath, string sectionPath)
        {
            var file = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config");
            XElement element = File.Exists(file) ? XDocument.Load(file).Root : null;
            foreach (var name in sectionPath.Split('/'))
                element = element?.Element(name);
            return new ConfigurationSection(element ?? new XElement(sectionPath.Split('/').Last()));
        }
    }
}
