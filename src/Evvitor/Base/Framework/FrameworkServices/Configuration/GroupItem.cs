using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.Customizations;
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using System.Security;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Security;
using System.Diagnostics;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Represents an item of a UI Group, e.g. WPF ExpanderItem
    /// </summary>
    [XmlInclude(typeof(ParticipantsContext))]
    [XmlInclude(typeof(ActionDefinition))]
    [XmlInclude(typeof(LinkedEntitiesContext))]
    [XmlInclude(typeof(TransitiveConnectedItemsContext))]
    [XmlInclude(typeof(CustomData))]
    [XmlInclude(typeof(ConnectedItemsContext))]
    [XmlInclude(typeof(FavoritesContext))]
    [XmlInclude(typeof(UsersContext))]
    [XmlInclude(typeof(UserGroupsContext))]
    [XmlInclude(typeof(RelatedEntitiesContext))]
    [XmlInclude(typeof(SubscriptionsContext))]
    [XmlInclude(typeof(RelatedEntitiesReverseContext))]
    [XmlInclude(typeof(RelatedEntitiesSynchronizingConnectedItemsContext))]
    [DebuggerDisplay("{Debug}")]
    public abstract class GroupItem : IRequiredLicense, ILocalizedDisplayName, IFilters
    {
        #region Private Members

        private string _key;
        private int _maxWidth;
        private int _minWidth;

        #endregion

        #region Public Properties

        [XmlIgnore]
        public abstract string DefaultTextKey { get; }

        [XmlAttribute ("TextKey")]
        [DefaultValue(null)]
        public string ConfiguredTextKey { get; set; }

        /// <summary>
        /// Gets or sets the display format.
        /// </summary>
        [XmlAttribute("Format")]
        [DefaultValue(DisplayFormat.TitleValue)]
        public DisplayFormat Format { get; set; }

        [XmlAttribute("IsExportDisabled")]
        [DefaultValue(false)]
        public bool IsExportDisabled { get; set; }

        /// <summary>
        /// Gets or sets the key this item is referenced by. If more then one item are displayed in a group, the key must be unique within the group.
        /// </summary>
        [XmlAttribute("Key")]
        public string Key
        {
            get { return _key; }
            // Trimmed so that leading or trailing spaces in XML do not make keys fail to match.
            set { _key = value?.Trim(); }
        }

        [XmlAttribute("MaxWidth")]
        [DefaultValue(0)]
        public int MaxWidth
        {
            get { return _maxWidth; }
            // If the new maximum is below a positive minimum the two swap. Example: Min 200 then
            // Max 100 gives Min 100, Max 200.
            set
            {
                _maxWidth = value;
                // A minimum of 0 means unset and never causes a swap.
                if (_minWidth > 0 && _minWidth > value)
                {
                    _maxWidth = _minWidth;
                    _minWidth = value;
                }
            }
        }

        [XmlAttribute("MinWidth")]
        [DefaultValue(0)]
        public int MinWidth
        {
            get { return _minWidth; }
            // Mirror of MaxWidth: Max 100 then Min 200 gives Min 100, Max 200; a maximum of 0
            // never causes a swap.
            set
            {
                _minWidth = value;
                if (_maxWidth > 0 && _maxWidth < value)
                {
                    _minWidth = _maxWidth;
                    _maxWidth = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the license whose presence is needed in order to display the item.
        /// </summary>
        [XmlAttribute("RequiredLicense")]
        public string RequiredLicense { get; set; }
        #endregion

        #region Public Presentation Properties

        /// <summary>
        /// Gets the text key of the group item used for localization. If not configured, the one defined in code is used.
        /// </summary>
        /// <value> The text key. </value>
        [XmlIgnore]
        public string TextKey
        {
            // A configured key of null falls back to the default, while an empty configured key is
            // used as it stands.
            get { return ConfiguredTextKey ?? DefaultTextKey; }
        }

        /// <summary>
        /// Gets or sets the width in pixel this item should be displayed. 0 means automatic size.
        /// </summary>
        [XmlAttribute("Width")]
        [DefaultValue(0)]
        public int Width { get; set; }

        #endregion


        public virtual string GetTitle(ProxyBase proxy)
        {
            return string.Empty;
        }

        /// <summary>
        /// Order 1 places Filters before the child items, which use Order 10.
        /// </summary>
        [XmlArray("Filters", Order = 1)]
        [XmlArrayItem("Filter")]
        public HashSet<Filter> Filters { get; set; } = new HashSet<Filter>();
        [XmlIgnore]
        public CustomizationData CustomizationData { get; } = new CustomizationData();
        IEnumerable<Filter> IFilters.Filters => this.Filters;
        /// <summary>
        /// Shown by DebuggerDisplay as the type name with the key, e.g. "DynamicContent (Owners)".
        /// </summary>
        private string Debug => this.GetType().Name + " (" + this.Key + ")";

        /// <summary>
        /// A shallow copy; lists, dictionaries and filters are shared with the original.
        /// </summary>
        public GroupItem Clone()
        {
            return (GroupItem)MemberwiseClone();
        }
    }
}
