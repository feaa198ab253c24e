using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Help
{
    /// <summary>
    /// Holds all help categories that are part of an application configuration.
    /// </summary>
    [XmlType(Namespace = "http://schemas.vendor.example/configuration/v3"), XmlRoot("Index", Namespace = "http://schemas.vendor.example/configuration/v3", IsNullable = true), DotNetFrameworkXmlSerializer(true)]
    public class HelpIndex : IRequiredLicense
    {
        /// <summary>
        /// Gets a key-indexed collection of categories.
        /// </summary>
        /// <value>A key-indexed collection of categories.</value>
        [XmlIgnore]
        public ReadOnlyDictionary<string, HelpCategory> HelpCategories { get; private set; }

        /// <summary>
        /// Gets an ordered collection of categories.
        /// </summary>
        /// <value>An ordered collection of categories.</value>
        [XmlElement("Category", Order = 0)]
        public SyncableLinkedList<HelpCategory> OrderedHelpCategories { get; } = new SyncableLinkedList<HelpCategory>();

        /// <summary>
        /// Gets or sets the required license.
        /// </summary>
        /// <value>The required license.</value>
        [XmlAttribute("RequiredLicense")]
        public string RequiredLicense { get; set; }

        /// <summary>
        /// Constructs a new help index.
        /// </summary>
        public HelpIndex()
        {
            // Categories can be looked up by key ignoring case. When two keys differ only in case,
            // they collide in this map.
            HelpCategories = OrderedHelpCategories.CreateDictionary(e => e.Key, StringComparer.InvariantCultureIgnoreCase);
        }

    }
}
