// Stands in for System.Configuration.ConfigurationBuilder (.NET Framework 4.7.1), the base of the config builders:
// Mono 6.8's System.Configuration has no such type, and a class derived from the missing type makes every
// Assembly.GetTypes() of the application's assembly fail (PluginAreaRegistration.ControllerNamespaces at start).
// Same members; a builder passes the raw XML and the section through unchanged unless it overrides them.
using System.Configuration;
using System.Configuration.Provider;
using System.Xml;

namespace Microsoft.Configuration.ConfigurationBuilders
{
    public abstract class ConfigurationBuilder : ProviderBase
    {
        public virtual XmlNode ProcessRawXml(XmlNode rawXml) => rawXml;

        public virtual ConfigurationSection ProcessConfigurationSection(ConfigurationSection configSection) => configSection;
    }
}
