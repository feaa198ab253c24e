namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.Security;
    using Evvitor.Base.Framework.Serialization;
    using Evvitor.Base.Framework.Utilities;
    using System.Xml.Serialization;

    using Evvitor;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using System.Collections.Generic;

    /// <summary>
    /// Defines a view configuration as a structured set of content sections.
    /// </summary>
    public class ViewDefinition : IRequiredLicense
    {
        /// <summary>
        /// The list is license-checked, so the items it holds may be filtered by license;
        /// ContentDefinitions is a keyed view built over this same list.
        /// </summary>
        readonly LicenseCheckedSyncableLinkedList<ContentDefinition> _orderedContentDefinitions = new LicenseCheckedSyncableLinkedList<ContentDefinition>();

        /// <summary>
        /// Gets the sections of the view.
        /// </summary>
        /// <value>The sections of the view.</value>
        [XmlIgnore]
        public ReadOnlyDictionary<string, ContentDefinition> ContentDefinitions
        {
            get;
            private set;
        }
        /// <summary>
        /// Gets or sets the key of the view.
        /// </summary>
        /// <value>The key of the view.</value>
        [XmlAttribute("Key")]
        public string Key
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the contents of the view according to their intended appearance order.
        /// </summary>
        /// <value>The contents of the view according to their intended appearance order.</value>
        [XmlArray("ContentDefinitions")]
        [XmlArrayItem("ContentDefinition")]
        public SyncableLinkedList<ContentDefinition> OrderedContentDefinitions
        {
            get
            {
                return _orderedContentDefinitions;
            }
        }

        /// <summary>
        /// Gets or sets the required license to use the view.
        /// </summary>
        /// <value>The required license to use the view.</value>
        [XmlAttribute("RequiredLicense")]
        public string RequiredLicense
        {
            get;
            set;
        }

        /// <summary>
        /// Write-only: it pushes the storage into every section present now, so sections added
        /// afterwards do not receive it.
        /// </summary>
        internal ApplicationLayerStorage Storage
        {
            set
            {
                foreach (var contentDefinition in OrderedContentDefinitions)
                {
                    contentDefinition.Storage = value;
                }
            }
        }

        /// <summary>
        /// Constructs a new view.
        /// </summary>
        public ViewDefinition()
        {
            // Keys are compared ignoring case with the invariant culture, so "Detail" and "detail"
            // resolve to the same section.
            ContentDefinitions = _orderedContentDefinitions.CreateDictionary(c => c.Key, StringComparer.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Finds the content definition that is most appropriate to handle the given filter
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <returns>ContentDefinition.</returns>
        public ContentDefinition FindContentDefinition(string filter)
        {
            // An exact filter match (ordinal, ignoring case) wins over any section without
            // filters; the first filterless section is the fallback, and null is returned when
            // neither exists.
            return OrderedContentDefinitions.FirstOrDefault(d => d.OrderedFilters.Any(f => f.Key.Equals(filter, StringComparison.OrdinalIgnoreCase))) ?? OrderedContentDefinitions.FirstOrDefault(d => d.OrderedFilters.IsEmpty());
        }


    }

    /// <summary>
    /// Holds all views that are part of an application configuration.
    /// </summary>
    [XmlType(Namespace = "http://schemas.vendor.example/configuration/v3"), XmlRoot("Views", Namespace = "http://schemas.vendor.example/configuration/v3", IsNullable = true), DotNetFrameworkXmlSerializer(true)]
    public class Views : IRequiredLicense, IAfterDeserialization, IApplicationObject
    {
        ApplicationLayerStorage _storage;
        /// <summary>
        /// Both lists are license-checked; the dictionaries built in the constructor are views over
        /// them.
        /// </summary>
        readonly LicenseCheckedSyncableLinkedList<GroupDefinition> _orderedGroupDefinitions = new LicenseCheckedSyncableLinkedList<GroupDefinition>();
        readonly LicenseCheckedSyncableLinkedList<ViewDefinition> _orderedViewDefinitions = new LicenseCheckedSyncableLinkedList<ViewDefinition>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Views"/> class.
        /// </summary>
        public Views()
        {
            // Lookups by key ignore case with the invariant culture.
            ViewDefinitions = _orderedViewDefinitions.CreateDictionary(v => v.Key, StringComparer.InvariantCultureIgnoreCase);
            GroupDefinitions = _orderedGroupDefinitions.CreateDictionary(g => g.Key, StringComparer.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Gets the groups.
        /// </summary>
        /// <value>The groups.</value>
        [XmlIgnore]
        public ReadOnlyDictionary<string, GroupDefinition> GroupDefinitions
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets an ordered collection of groups.
        /// </summary>
        /// <value>An ordered collection of groups.</value>
        /// <remarks>Changes made to the returned collection will not be propagated into <see cref="GroupDefinitions"/></remarks>
        [XmlArray("GroupDefinitions", Order = 1)]
        [XmlArrayItem("GroupDefinition")]
        public SyncableLinkedList<GroupDefinition> OrderedGroupDefinitions
        {
            get
            {
                return _orderedGroupDefinitions;
            }
        }

        /// <summary>
        /// Gets an ordered collection of views.
        /// </summary>
        /// <value>An ordered collection of views.</value>
        /// <remarks>Changes made to the returned collection will not be propagated into <see cref="ViewDefinitions"/></remarks>
        [XmlArray("ViewDefinitions", Order = 0)]
        [XmlArrayItem("ViewDefinition")]
        public SyncableLinkedList<ViewDefinition> OrderedViewDefinitions
        {
            get
            {
                return _orderedViewDefinitions;
            }
        }

        /// <summary>
        /// Gets or sets the required license.
        /// </summary>
        /// <value>The required license.</value>
        [XmlAttribute("RequiredLicense")]
        public string RequiredLicense
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the views.
        /// </summary>
        /// <value>The views.</value>
        [XmlIgnore]
        public ReadOnlyDictionary<string, ViewDefinition> ViewDefinitions
        {
            get;
            private set;
        }

        /// <summary>
        /// Setting the storage also passes it to every current view, which passes it on to their
        /// sections.
        /// </summary>
        ApplicationLayerStorage IApplicationObject.Storage
        {
            get
            {
                return _storage;
            }
            set
            {
                _storage = value;
                foreach (var viewDefinition in OrderedViewDefinitions)
                {
                    viewDefinition.Storage = _storage;
                }
            }
        }

        /// <summary>
        /// Runs only after the whole document is read, so every section can resolve its groups
        /// against the complete GroupDefinitions map, even groups listed after the views.
        /// </summary>
        public void AfterDeserialization()
        {
            foreach (var viewDefinition in OrderedViewDefinitions)
            {
                foreach (var contentDefinition in viewDefinition.OrderedContentDefinitions)
                {
                    contentDefinition.AfterDeserialization(GroupDefinitions);
                }
            }
        }
    }

    /// <summary>
    /// Defines names of default views.
    /// </summary>
    public class ViewDefinitionNames
    {
        /// <summary>
        /// View name for consolidations via links and lists
        /// </summary>
        public const string CONSOLIDATION = "Consolidation";
        /// <summary>
        /// View name for properties and consolidations of an entity
        /// </summary>
        public const string DETAIL = "Detail";
        /// <summary>
        /// View name for entity diagrams
        /// </summary>
        public const string DIAGRAM = "Diagram";
        /// <summary>
        /// View name for excel reports
        /// </summary>
        public const string EXCELREPORTS = "ExcelReports";
        /// <summary>
        /// View name for extended AEs with many columns, search option, and option for showing links
        /// </summary>
        public const string GRID = "Grid";
        /// <summary>
        /// Has no summary of its own; the value is used as a view key like the others.
        /// </summary>
        public const string GRIDVIEWDIALOG = "GridViewDialog";
        /// <summary>
        /// View name for inserts and edits of entities
        /// </summary>
        public const string INSERT = "Insert";
        /// <summary>
        /// View name for simple lists
        /// </summary>
        public const string LIST = "List";
        /// <summary>
        /// View name for specific menu layout, needed for Versioning
        /// </summary>
        public const string MENU = "Menu";
        /// <summary>
        /// View name for Versionings Advanced Assign, allows setting Version assignment and FacetInstances
        /// </summary>
        public const string PROFILES = "Profiles";
        /// <summary>
        /// View name for a grid with specified properties (columns), indexing targets can be added
        /// </summary>
        public const string PROPERTYGRID = "PropertyGrid";
        /// <summary>
        /// View name for entity model-specific search
        /// </summary>
        public const string SEARCH = "Search";
        /// <summary>
        /// Has no summary of its own; the value is used as a view key like the others.
        /// </summary>
        public const string TABLE = "Table";
        /// <summary>
        /// View name for showing thumbs of e.g. art icons and images
        /// </summary>
        public const string TILES = "Tiles";
        /// <summary>
        /// View name for showing items within a defined tree, Shapes / Structures or Folders / Diagrams
        /// </summary>
        public const string TREELIST = "TreeList";
        /// <summary>
        /// View name for showing a TreeList within enabled Dialog functionality
        /// </summary>
        public const string TREELISTDIALOG = "TreeListDialog";
    }
}
