using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    /// <summary>
    /// A view of a facet: its type, the data source that supplies its proxies, the element types
    /// it shows (PrimaryTypeFilters; none means all element types of the facet) and how they are
    /// sorted and filtered. CombinedFacetView, TabbedCombinedFacetView and LayoutFacetView are
    /// made of other views. RuleSet.Initialize sets FacetType and FacetViewFilterSet.
    /// </summary>
    public class FacetView : IKey<string>, IRoleFilters, IThumbnail
    {
        private FacetViewType _type;
        private IFacetViewDataSource _dataSource;

        public FacetView()
        {
            // Selectable types are looked up by key ignoring case.
            this.SelectableTypes = this.OrderedSelectableTypes.CreateDictionary(t => t.Key, StringComparer.InvariantCultureIgnoreCase);
        }

        [XmlAttribute("Key")]
        public string Key { get; set; }

        [XmlAttribute("Type")]
        public virtual FacetViewType Type
        {
            get => this._type;
            set => this._type = value;
        }

        [XmlAttribute("TextKey")]
        [DefaultValue(null)]
        public string ConfiguredTextKey { get; set; }

        /// <summary>
        /// The configured text key, else "FacetView." and the key.
        /// </summary>
        [XmlIgnore]
        public string TextKey => this.ConfiguredTextKey ?? $"FacetView.{this.Key}";

        [XmlAttribute("Thumbnail")]
        [DefaultValue(null)]
        public string Thumbnail { get; set; }

        [XmlAttribute("HideToolbar")]
        [DefaultValue(false)]
        public bool HideToolbar { get; set; }

        [XmlAttribute("IsCreationDisabled")]
        [DefaultValue(false)]
        public bool IsCreationDisabled { get; set; }

        [XmlAttribute("ShowPersonalProxies")]
        [DefaultValue(false)]
        public bool ShowPersonalProxies { get; set; }

        [XmlAttribute("IsExportable")]
        [DefaultValue(false)]
        public bool IsExportable { get; set; }

        /// <summary>
        /// Shown on the user information page.
        /// </summary>
        [XmlAttribute("ShowInUserInformation")]
        [DefaultValue(false)]
        public bool ShowInUserInformation { get; set; }

        /// <summary>
        /// Which keys of a selection the view takes over when the selection changes.
        /// </summary>
        [XmlAttribute("SelectionMode")]
        [DefaultValue(FacetViewSelectionMode.All)]
        public FacetViewSelectionMode FacetViewSelectionMode { get; set; }

        [XmlAttribute("ShowFallbackInEditorMode")]
        [DefaultValue(false)]
        public bool ShowFallbackInEditorMode { get; set; }

        [XmlAttribute("ShowColumnIndizes")]
        [DefaultValue(false)]
        public bool ShowColumnIndizes { get; set; }

        [XmlAttribute("SortingEnabled")]
        [DefaultValue(true)]
        public bool SortingEnabled { get; set; } = true;

        [XmlAttribute("FilteringEnabled")]
        [DefaultValue(true)]
        public bool FilteringEnabled { get; set; } = true;

        [XmlAttribute("NavigateOnNameClick")]
        [DefaultValue(true)]
        public bool NavigateOnNameClick { get; set; } = true;

        /// <summary>
        /// The permission a user needs on an element to see it in this view.
        /// </summary>
        [XmlAttribute("NeededAccessPermission")]
        [DefaultValue(PermissionType.OpenElement)]
        public PermissionType NeededAccessPermission { get; set; } = PermissionType.OpenElement;

        /// <summary>
        /// Replaces the read-only context of the element types while they are shown in this view;
        /// the default value replaces nothing.
        /// </summary>
        [XmlAttribute("OverrideReadOnlyContext")]
        [DefaultValue(default(ReadOnlyContext))]
        public ReadOnlyContext OverrideReadOnlyContext { get; set; }

        [XmlAttribute("OverrideReadOnlyCollectionContext")]
        [DefaultValue(default(ReadOnlyCollectionContext))]
        public ReadOnlyCollectionContext OverrideReadOnlyCollectionContext { get; set; }

        /// <summary>
        /// How the configured Filters are combined.
        /// </summary>
        [XmlAttribute("FilterAggregation")]
        [DefaultValue(FilterAggregation.And)]
        public FilterAggregation FilterAggregation { get; set; }

        /// <summary>
        /// Key of the rule set's filter set offered in this view.
        /// </summary>
        [XmlAttribute("FacetViewFilterSet")]
        [DefaultValue(null)]
        public string FacetViewFilterSetKey { get; set; }

        [XmlElement("DataSource", Order = 1)]
        public FacetViewDataSourceSettings DataSourceSettings { get; set; } = new FacetViewDataSourceSettings();

        [XmlElement("Structure", Order = 2)]
        public Structure Structure { get; set; }

        /// <summary>
        /// Primary entity types of the element types shown; none shows all element types of the
        /// facet.
        /// </summary>
        [XmlArray("PrimaryTypeFilters", Order = 3)]
        [XmlArrayItem("TypeFilter")]
        public SyncableLinkedList<TypeRef> PrimaryTypeFilters { get; } = new SyncableLinkedList<TypeRef>();

        [XmlArray("SelectableTypes", Order = 4)]
        [XmlArrayItem("SelectableType")]
        public SyncableLinkedList<SelectableTypeRef> OrderedSelectableTypes { get; } = new SyncableLinkedList<SelectableTypeRef>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, SelectableTypeRef> SelectableTypes { get; }

        /// <summary>
        /// Sort order: each setting names an attribute type, its value is "asc" or "desc".
        /// </summary>
        [XmlArray("OrderBy", Order = 5)]
        [XmlArrayItem("Attribute")]
        public List<KeyValueSetting> OrderBySetting { get; } = new List<KeyValueSetting>();

        /// <summary>
        /// Attribute filters: each setting names an attribute type and the values or system
        /// filter it is filtered by.
        /// </summary>
        [XmlArray("Filters", Order = 6)]
        [XmlArrayItem("Filter")]
        public List<KeyValueSetting> Filters { get; } = new List<KeyValueSetting>();

        [XmlArray("Settings", Order = 7)]
        [XmlArrayItem("Setting")]
        public List<KeyValueSetting> Settings { get; } = new List<KeyValueSetting>();

        [XmlArray("Locations", Order = 8)]
        [XmlArrayItem("Location")]
        public List<LocationType> Locations { get; } = new List<LocationType>();

        [XmlArray("RoleFilters", Order = 9)]
        [XmlArrayItem("RoleFilter")]
        public SyncableLinkedList<RoleFilter> RoleFilters { get; set; } = new SyncableLinkedList<RoleFilter>();

        [XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();

        [XmlIgnore]
        public FacetType FacetType { get; set; }

        [XmlIgnore]
        public TypeSet<FacetViewFilterSetting> FacetViewFilterSet { get; set; }

        /// <summary>
        /// The data source configured by DataSourceSettings, created on first use. Callers
        /// initialize it with IFacetViewDataSource.Initialize.
        /// </summary>
        [XmlIgnore]
        public IFacetViewDataSource DataSource => this._dataSource ?? (this._dataSource = this.DataSourceSettings.GetInstance());

        /// <summary>
        /// The API name of the view, resolved in the storage's strings.
        /// </summary>
        [XmlIgnore]
        public string ApiName => this.GetApiName(this.FacetType?.Storage);

        /// <summary>
        /// The view is offered in the menu when Menu is one of its locations.
        /// </summary>
        [XmlIgnore]
        public bool ShowInMenu => this.Locations.Contains(LocationType.Menu);

        /// <summary>
        /// A view shows a hierarchy when its type is hierarchical; combined views override this.
        /// </summary>
        [XmlIgnore]
        public virtual bool IsHierarchical => this.Type.HasFlag(FacetViewType.Hierarchical);

        /// <summary>
        /// The sort order of OrderBySetting; a value other than "desc" sorts ascending.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<OrderByAttribute> OrderBy => this.OrderBySetting
            .Select(s => new OrderByAttribute(s.Name, !StringComparer.OrdinalIgnoreCase.Equals(s.Value, "desc")))
            .ToList();

        /// <summary>
        /// The type strings of all mappings of the element types shown, together with the primary
        /// type filters themselves; empty without primary type filters.
        /// </summary>
        [XmlIgnore]
        public HashSet<string> AllTypeFilters
        {
            get
            {
                var result = new HashSet<string>(this.PrimaryTypeFilters.Select(f => f.Key));
                if (result.Count > 0)
                {
                    result.UnionWith(this.GetElementTypes().SelectMany(e => e.OrderedMappings.Select(m => m.EntityTypeString)));
                }

                return result;
            }
        }

        /// <summary>
        /// An atomic view is its own default atomic view. A combined view takes the view of its
        /// default reference, else of its first reference, and unwraps it in turn.
        /// </summary>
        [XmlIgnore]
        public FacetView DefaultAtomicFacetView
        {
            get
            {
                if (!(this is ICombinedFacetView combinedView))
                {
                    return this;
                }

                var refs = combinedView.GetAllFacetViewRefs()?.ToList() ?? new List<IFacetViewRef>();
                var viewRef = refs.FirstOrDefault(r => r.IsDefault) ?? refs.FirstOrDefault();
                if (viewRef == null || this.FacetType == null || !this.FacetType.FacetViews.TryGetValue(viewRef.Key, out var view) || view == this)
                {
                    return null;
                }

                return view.DefaultAtomicFacetView;
            }
        }

        IEnumerable<RoleFilter> IRoleFilters.RoleFilters => this.RoleFilters;

        /// <summary>
        /// The filters of the view's filter set that the token's tags admit, in their configured
        /// order.
        /// </summary>
        public IEnumerable<FacetViewFilterSetting> GetFacetViewFilters(ContextToken token)
        {
            var filters = this.FacetViewFilterSet?.OrderedTypes ?? Enumerable.Empty<FacetViewFilterSetting>();

            return filters.GetValidByTags(token?.Filters);
        }

        /// <summary>
        /// The element types of the facet whose primary type is one of the primary type filters,
        /// in the order of the filters; all element types of the facet without filters.
        /// </summary>
        public IEnumerable<ElementType> GetElementTypes()
        {
            if (this.FacetType == null)
            {
                return Enumerable.Empty<ElementType>();
            }

            if (this.PrimaryTypeFilters.Count == 0)
            {
                return this.FacetType.OrderedElementTypes.ToList();
            }

            var byPrimaryType = this.FacetType.ElementTypesByPrimaryType;

            return this.PrimaryTypeFilters
                .Select(f => f.Key != null && byPrimaryType.TryGetValue(f.Key, out var elementType) ? elementType : null)
                .Where(e => e != null)
                .Distinct()
                .ToList();
        }
    }
}
