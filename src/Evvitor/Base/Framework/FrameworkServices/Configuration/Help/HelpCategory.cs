using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Help
{
    /// <summary>
    /// Defines a help category.
    /// </summary>
    public class HelpCategory : IRequiredLicense
    {
        /// <summary>
        /// Gets a key-indexed collection of entries.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, HelpEntry> Entries { get; private set; }
        /// <summary>
        /// Gets an ordered collection of entries.
        /// </summary>
        /// <value>An ordered collection of entries.</value>
        [XmlElement("Entry")]
        public SyncableLinkedList<HelpEntry> OrderedEntries { get; } = new SyncableLinkedList<HelpEntry>();
        /// <summary>
        /// Gets or sets the key of the category.
        /// </summary>
        /// <value>The key of the category.</value>
        [XmlAttribute("Key")]
        public string Key { get; set; }
        /// <summary>
        /// Gets or sets the required license to view this category.
        /// </summary>
        /// <value>The required license to view this category.</value>
        [XmlAttribute("RequiredLicense")]
        public string RequiredLicense { get; set; }
        /// <summary>
        /// Gets or sets the title of the category.
        /// </summary>
        /// <value>The title of the category.</value>
        [XmlAttribute("Title")]
        public string Title { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HelpCategory"/> class.
        /// </summary>
        public HelpCategory()
        {
            // The keyed view is built over OrderedEntries, so entries added during deserialization
            // can be found by key without case sensitivity. Two entries that differ only in case
            // share one key.
            Entries = OrderedEntries.CreateDictionary(e => e.Key, StringComparer.InvariantCultureIgnoreCase);
        }
    }
}
