using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    /// <summary>
    /// A facet of the repository: its element types, the views it is shown in and the hierarchical
    /// relations between its element types. RuleSet.Initialize sets RuleSet and Storage.
    /// </summary>
    public class FacetType : IType, IRoleFilters, IThumbnail
    {
        public FacetType()
        {
            // Views and element types are looked up ignoring case, like the rule set does.
            this.FacetViews = this.OrderedFacetViews.CreateDictionary(v => v.Key, StringComparer.InvariantCultureIgnoreCase);
            this.ElementTypes = this.OrderedElementTypes.CreateDictionary(e => e.Name, StringComparer.InvariantCultureIgnoreCase);
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// The key of a facet type is its name.
        /// </summary>
        [XmlIgnore]
        public string Key => this.Name;

        [XmlAttribute("TextKey")]
        [DefaultValue(null)]
        public string ConfiguredTextKey { get; set; }

        /// <summary>
        /// The configured text key, else "FacetType." and the name.
        /// </summary>
        [XmlIgnore]
        public string TextKey => this.ConfiguredTextKey ?? $"FacetType.{this.Name}";

        [XmlAttribute("GroupKey")]
        [DefaultValue(null)]
        public string GroupKey { get; set; }

        [XmlAttribute("Kind")]
        [DefaultValue(FacetTypeKind.Default)]
        public FacetTypeKind Kind { get; set; }

        [XmlAttribute("Thumbnail")]
        [DefaultValue(null)]
        public string Thumbnail { get; set; }

        /// <summary>
        /// Feature that must be activated for the facet to be offered; none means always.
        /// </summary>
        [XmlAttribute("FeatureId")]
        [DefaultValue(null)]
        public string FeatureId { get; set; }

        [XmlAttribute("HidePageTitle")]
        [DefaultValue(false)]
        public bool HidePageTitle { get; set; }

        /// <summary>
        /// Feature that switches between the flat and the hierarchical default view (see
        /// RuleSet.ExcludeFacetByFeature).
        /// </summary>
        [XmlAttribute("HierarchicalFeatureId")]
        [DefaultValue(null)]
        public string HierarchicalFeatureId { get; set; }

        [XmlAttribute("DefaultView")]
        [DefaultValue(null)]
        public string DefaultViewName { get; set; }

        [XmlAttribute("ExpiredView")]
        [DefaultValue(null)]
        public string ExpiredViewName { get; set; }

        [XmlAttribute("OrphansView")]
        [DefaultValue(null)]
        public string OrphansViewName { get; set; }

        [XmlAttribute("HierarchicalView")]
        [DefaultValue(null)]
        public string HierarchicalViewName { get; set; }

        [XmlAttribute("ApiView")]
        [DefaultValue(null)]
        public string ApiViewName { get; set; }

        [XmlAttribute("DefaultScope")]
        [DefaultValue(null)]
        public string DefaultScopeKey { get; set; }

        [XmlArray("FacetViews", Order = 0)]
        [XmlArrayItem("FacetView", typeof(FacetView))]
        [XmlArrayItem("CombinedFacetView", typeof(CombinedFacetView))]
        [XmlArrayItem("TabbedCombinedFacetView", typeof(TabbedCombinedFacetView))]
        [XmlArrayItem("LayoutFacetView", typeof(LayoutFacetView))]
        public SyncableLinkedList<FacetView> OrderedFacetViews { get; } = new SyncableLinkedList<FacetView>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, FacetView> FacetViews { get; }

        [XmlArray("ElementTypes", Order = 1)]
        [XmlArrayItem("ElementType")]
        public SyncableLinkedList<ElementType> OrderedElementTypes { get; } = new SyncableLinkedList<ElementType>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, ElementType> ElementTypes { get; }

        [XmlArray("HierarchicalElementRelationTypes", Order = 2)]
        [XmlArrayItem("HierarchicalElementRelationType")]
        public SyncableLinkedList<HierarchicalElementRelationType> OrderedHierarchicalElementRelationTypes { get; } = new SyncableLinkedList<HierarchicalElementRelationType>();

        [XmlArray("RoleFilters", Order = 3)]
        [XmlArrayItem("RoleFilter")]
        public SyncableLinkedList<RoleFilter> RoleFilters { get; set; } = new SyncableLinkedList<RoleFilter>();

        [XmlArray("Scopes", Order = 4)]
        [XmlArrayItem("Scope")]
        public SyncableLinkedList<Scope> Scopes { get; } = new SyncableLinkedList<Scope>();

        [XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();

        [XmlIgnore]
        public RuleSet RuleSet { get; set; }

        [XmlIgnore]
        public ApplicationLayerStorage Storage { get; set; }

        /// <summary>
        /// The API name of the facet type, resolved in the storage's strings.
        /// </summary>
        [XmlIgnore]
        public string ApiName => this.GetApiName(this.Storage);

        /// <summary>
        /// Element types by the entity type string of their primary mapping, ignoring case; the
        /// first element type of a type string wins.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, ElementType> ElementTypesByPrimaryType => ToDictionary(this.OrderedElementTypes.Where(e => e.PrimaryMapping != null).Select(e => (e.PrimaryMapping.EntityTypeString, e)));

        /// <summary>
        /// Element types by the entity type string of any of their mappings, ignoring case; the
        /// first element type of a type string wins.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, ElementType> ElementTypesByTypeString => ToDictionary(this.OrderedElementTypes.SelectMany(e => e.OrderedMappings.Select(m => (m.EntityTypeString, e))));

        /// <summary>
        /// Views by their API name, resolved in the storage's strings.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, FacetView> FacetViewsByApiName => this.OrderedFacetViews.GetDictionaryByCultureVariant(this.Storage);

        /// <summary>
        /// Views grouped by their type, in the configured order.
        /// </summary>
        [XmlIgnore]
        public ILookup<FacetViewType, FacetView> FacetViewsByType => this.OrderedFacetViews.ToLookup(v => v.Type);

        /// <summary>
        /// The view named by DefaultView, else the first view.
        /// </summary>
        [XmlIgnore]
        public FacetView DefaultView => this.GetView(this.DefaultViewName) ?? this.OrderedFacetViews.FirstOrDefault();

        /// <summary>
        /// The atomic view behind DefaultView, which may be a combined view.
        /// </summary>
        [XmlIgnore]
        public FacetView DefaultAtomicFacetView => this.DefaultView?.DefaultAtomicFacetView;

        [XmlIgnore]
        public FacetView ExpiredView => this.GetView(this.ExpiredViewName);

        [XmlIgnore]
        public FacetView OrphansView => this.GetView(this.OrphansViewName);

        /// <summary>
        /// The view named by ApiView; null without one, so callers fall back to DefaultView.
        /// </summary>
        [XmlIgnore]
        public FacetView ApiView => this.GetView(this.ApiViewName);

        /// <summary>
        /// The view named by HierarchicalView, else the first tree list view; null in a flat
        /// facet.
        /// </summary>
        [XmlIgnore]
        public FacetView HierarchicalView => this.GetView(this.HierarchicalViewName) ?? this.GetFacetViews(FacetViewType.TreeList).FirstOrDefault();

        [XmlIgnore]
        public Scope DefaultScope => this.DefaultScopeKey == null ? null : this.Scopes.FirstOrDefault(s => s.Key == this.DefaultScopeKey);

        /// <summary>
        /// A facet is hierarchical when hierarchical relations between its element types are
        /// configured.
        /// </summary>
        [XmlIgnore]
        public bool IsHierarchical => this.OrderedHierarchicalElementRelationTypes.Any();

        IEnumerable<RoleFilter> IRoleFilters.RoleFilters => this.RoleFilters;

        /// <summary>
        /// The views of exactly the given type, in their configured order.
        /// </summary>
        public IEnumerable<FacetView> GetFacetViews(FacetViewType type)
        {
            return this.OrderedFacetViews.Where(v => v.Type == type);
        }

        private FacetView GetView(string key)
        {
            return key != null && this.FacetViews.TryGetValue(key, out var view) ? view : null;
        }

        private static ReadOnlyDictionary<string, ElementType> ToDictionary(IEnumerable<(string Key, ElementType Value)> pairs)
        {
            var result = new Dictionary<string, ElementType>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in pairs)
            {
                if (pair.Key != null && !result.ContainsKey(pair.Key))
                {
                    result.Add(pair.Key, pair.Value);
                }
            }

            return new ReadOnlyDictionary<string, ElementType>(result);
        }
    }
}
