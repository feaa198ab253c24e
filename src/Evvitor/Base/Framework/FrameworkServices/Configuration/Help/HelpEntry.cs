using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Help
{
    /// <summary>
    /// Defines a help entry.
    /// </summary>
    public class HelpEntry : IRequiredLicense, IRoleFilters, IFilters
    {
        /// <summary>
        /// The instance identifier of this entry.
        /// </summary>
        [XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();
        /// <summary>
        /// Gets or sets the description of the entry.
        /// </summary>
        /// <value>The description of the entry.</value>
        [XmlAttribute("Description")]
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the filters.
        /// </summary>
        /// <value>The filters.</value>
        [XmlArray(Order = 0)]
        [XmlArrayItem("Filter")]
        public HashSet<Filter> Filters { get; set; }
        /// <summary>
        /// Gets or sets the key of the entry.
        /// </summary>
        /// <value>The key of the entry.</value>
        [XmlAttribute("Key")]
        public string Key { get; set; }
        /// <summary>
        /// Gets or sets the required license to view this entry.
        /// </summary>
        /// <value>The required license to view this entry.</value>
        [XmlAttribute("RequiredLicense")]
        public string RequiredLicense { get; set; }
        /// <summary>
        /// Gets a collection that defines for which roles and entity types the entry should be displayed.
        /// </summary>
        /// <value>A collection that defines for which roles and entity types the entry should be displayed.</value>
        [XmlArray(Order = 1)]
        [XmlArrayItem("RoleFilter")]
        public SyncableLinkedList<RoleFilter> RoleFilters { get; set; }
        /// <summary>
        /// Gets or sets the target type.
        /// </summary>
        /// <value>The target type.</value>
        [XmlAttribute("Target")]
        public HelpEntryTarget Target { get; set; }
        /// <summary>
        /// Gets or sets the title of the entry.
        /// </summary>
        /// <value>The title of the entry.</value>
        [XmlAttribute("Title")]
        public string Title { get; set; }
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        [XmlAttribute("Type")]
        public HelpEntryType Type { get; set; }
        /// <summary>
        /// Gets or sets the URI of the entry.
        /// </summary>
        /// <value>The URI of the entry.</value>
        [XmlAttribute("Uri")]
        public string Uri { get; set; }
        /// <summary>
        /// Gets a collection of filters that a private instance must match to be considered for display.
        /// </summary>
        /// <value>A collection of filters that a private instance must match to be considered for display.</value>
        IEnumerable<Filter> IFilters.Filters
        {
            // Returns the same set object without making a copy.
            get
            {
                return Filters;
            }
        }


        /// <summary>
        /// A collection that defines for which roles and entity types the entry should be displayed.
        /// </summary>
        IEnumerable<RoleFilter> IRoleFilters.RoleFilters
        {
            get
            {
                return RoleFilters;
            }
        }
    }
}
