using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    /// <summary>
    /// The named plugin configurations of a storage (IContext.PluginConfigurations): each names a
    /// plugin and the settings it runs with. Names are looked up ignoring case; the first
    /// configuration of a name wins.
    /// </summary>
    [XmlType(Namespace = "http://schemas.vendor.example/configuration/v3")]
    [XmlRoot("PluginConfigurations", Namespace = "http://schemas.vendor.example/configuration/v3", IsNullable = true)]
    [DotNetFrameworkXmlSerializer(true)]
    public class PluginConfigurations
    {
        public PluginConfigurations()
        {
            this.Configurations = this.OrderedConfigurations.CreateDictionary(c => c.Name, StringComparer.InvariantCultureIgnoreCase);
        }

        [XmlElement("PluginConfiguration")]
        public SyncableLinkedList<PluginConfiguration> OrderedConfigurations { get; } = new SyncableLinkedList<PluginConfiguration>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, PluginConfiguration> Configurations { get; }

        /// <summary>
        /// A plugin with the settings it is run with under this configuration's name.
        /// </summary>
        public class PluginConfiguration
        {
            [XmlAttribute("Name")]
            public string Name { get; set; }

            /// <summary>
            /// The name the plugin is registered under in the PluginManager.
            /// </summary>
            [XmlAttribute("Plugin")]
            public string PluginName { get; set; }

            /// <summary>
            /// Key of the stored converter that is run over the entities an import with this
            /// configuration created; null runs none.
            /// </summary>
            [XmlAttribute("ConverterScript")]
            public string ConverterScript { get; set; }

            /// <summary>
            /// Groups of settings: one per entity type the plugin runs on, and one without type
            /// for all other types.
            /// </summary>
            [XmlElement("Settings")]
            public List<PluginSettings> Settings { get; } = new List<PluginSettings>();

            /// <summary>
            /// The plugin settings for the entities of one type, each setting with its culture.
            /// </summary>
            public class PluginSettings
            {
                /// <summary>
                /// The entity type the settings are for; empty for all types.
                /// </summary>
                [XmlAttribute("Type")]
                public string Type { get; set; }

                [XmlElement("Setting")]
                public List<KeyValueSetting> Settings { get; } = new List<KeyValueSetting>();
            }
        }
    }
}
