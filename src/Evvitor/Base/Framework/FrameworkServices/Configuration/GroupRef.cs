using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;
using Evvitor.Base.Framework.Utilities;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Generic reference to display sets
    /// </summary>
    public class GroupRef : TypeRef, ILocalizedDisplayName, IRoleFilters, IFilters
    {
        #region Instance Members

        /// <summary>
        /// New on each instance, including clones and each deserialization, so it identifies an
        /// object rather than a configuration entry.
        /// </summary>
        [XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();

        /// <summary>
        /// Gets or sets a value indicating whether the <see cref="GroupRef"/> is expanded or collapsed.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool Collapsed { get; set; }


        /// <summary>
        /// Gets or sets the localization key to be used for this text. If not configured, the one defined in code is used.
        /// </summary>
        /// <value> The text key. </value>
        [XmlAttribute("TextKey")]
        [DefaultValue(null)]
        public string ConfiguredTextKey { get; set; }

        /// <summary>
        /// Gets or sets the display name for the context. This value is set when the context gets executed 
        /// </summary>
        [XmlIgnore]
        public string DisplayName { get; internal set; }

        /// <summary>
        /// The group key
        /// </summary>
        [XmlAttribute("GroupKey")]
        [DefaultValue(null)]
        public string GroupKey { get; set; }

        /// <summary>
        /// Gets or sets a whether the group is always collapsed
        /// </summary>
        /// <value> <c> true </c> if this instance is always collapsed; otherwise, <c> false </c> . </value>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool IsAlwaysCollapsed { get; set; }

        /// <summary>
        /// Gets or sets a whether to swap 'to' with 'from' in all relations involved during execution.
        /// </summary>
        /// <value> <c> true </c> if this instance is reverse; otherwise, <c> false </c> . </value>
        [XmlAttribute]
        [DefaultValue(false)]
        public bool Reverse { get; set; }

        /// <summary>
        /// Order 0 puts Filters before RoleFilters in the XML; both come before a group's items.
        /// </summary>
        [XmlArray("Filters", Order = 0)]
        [XmlArrayItem("Filter")]
        public HashSet<Filter> Filters { get; set; } = new HashSet<Filter>();

        /// <summary>
        /// Gets the information validating the access rights of the object in current context.
        /// </summary>
        [XmlArray("RoleFilters", Order = 1)]
        [XmlArrayItem("RoleFilter")]
        public SyncableLinkedList<RoleFilter> RoleFilters { get; set; }

        #endregion
        #region Public Presentation Properties
        /// <summary>
        /// Gets the text key of the group used for localization. If not configured, the one defined in code is used.
        /// </summary>
        /// <value> The text key. </value>
        [XmlIgnore]
        public string TextKey
        {
            // Example: Key "General" without a TextKey gives "Views.Group.General".
            get { return ConfiguredTextKey ?? string.Format("Views.Group.{0}", Key); }
        }

        IEnumerable<Filter> IFilters.Filters => Filters;
        IEnumerable<RoleFilter> IRoleFilters.RoleFilters => RoleFilters;
    }
}

#endregion
