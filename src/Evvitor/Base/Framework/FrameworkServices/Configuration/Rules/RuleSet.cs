/*
 * Holds the configured facet types and element types and builds the lookup tables over them.
 * Initialize walks a copy of the facet list and, for each facet, wires back-references, resolves
 * each view's filter set, drops facets excluded by feature, and registers element types with their
 * entity-type-string mappings. Afterwards it rebuilds the facet table by name and builds the
 * API-name tables. The element-type lookups read tables filled by Initialize, so they find nothing
 * before it runs. Initialize reads Storage for feature checks and for the API-name tables.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules {
    [XmlType(Namespace = "http://schemas.vendor.example/configuration/v3")]
    [XmlRoot("RuleSet", Namespace = "http://schemas.vendor.example/configuration/v3", IsNullable = true)]
    [DotNetFrameworkXmlSerializer(true)]
    public sealed class RuleSet : IApplicationObject {

        /// <summary>
        /// Several element types can map the same entity type string; lookups take whichever one
        /// the set enumerates first.
        /// </summary>
        private readonly Dictionary<string, HashSet<ElementType>> _elementTypesByTypeString = new Dictionary<string, HashSet<ElementType>>();
        /// <summary>
        /// Keyed by element type name with the default comparer, so lookups here are
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, ElementType> _rootElementOnlyElementTypes = new Dictionary<string, ElementType>();

        public RuleSet() {

            // Both dictionaries are built over the ordered collections and ignore case, so names
            // differing only in case collide.
            this.ElementTypes = this.OrderedElementTypes.CreateDictionary(e => e.Name, StringComparer.InvariantCultureIgnoreCase);
            this.FacetViewFilterSets = this.OrderedFacetViewFilterSets.CreateDictionary(t => t.Key, StringComparer.InvariantCultureIgnoreCase);
        }

        [XmlIgnore]
        public ReadOnlyDictionary<string, ElementType> ElementTypes { get; }

        [XmlIgnore]
        public SyncableLinkedList<ElementType> OrderedElementTypes { get; } = new SyncableLinkedList<ElementType>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, ElementType> ElementTypesByApiName { get; private set; }

        [XmlArray("FacetTypes", Order = 0)]
        [XmlArrayItem("FacetType")]
        public List<FacetType> OrderedFacetTypes { get; } = new List<FacetType>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, FacetType> FacetTypes { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<string, FacetType> FacetTypesByApiName { get; private set; }

        /// <summary>
        /// Gets the facet view filter sets in their configured order.
        /// </summary>
        [XmlArray("FacetViewFilterSets", Order = 1)]
        [XmlArrayItem("FacetViewFilterSet")]
        public SyncableLinkedList<TypeSet<FacetViewFilterSetting>> OrderedFacetViewFilterSets { get; } = new SyncableLinkedList<TypeSet<FacetViewFilterSetting>>();

        /// <summary>
        /// Gets the facet view filter sets by their key.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, TypeSet<FacetViewFilterSetting>> FacetViewFilterSets { get; }

        /// <summary>
        /// FacetTypes is assigned only during Initialize.
        /// </summary>
        [XmlIgnore]
        public bool IsEmpty => this.FacetTypes.Count == 0 && this.ElementTypes.Count == 0;

        /// <summary>
        /// Returns the current enclosing method.
        /// </summary>
        [XmlIgnore]
        public IMethod Method => this.Storage?.Context.Method;

        /// <summary>
        /// Returns the <see cref="Storage" /> this <see cref="RuleSet" /> belongs to.
        /// </summary>
        [XmlIgnore]
        public ApplicationLayerStorage Storage { get; set; }

        /// <summary>
        /// Returns null instead of throwing when nothing matches.
        /// </summary>
        public ElementType GetElementType(IEntity entity) {

            return this.TryGetElementType(entity, out var result) ? result : null;
        }

        public ElementType GetElementType(string type) {

            return this.TryGetElementType(type, out var result) ? result : null;
        }

        public void Initialize() {
            // Iterates over a copy because Initialize(facetType) may remove the facet from
            // OrderedFacetTypes.
            foreach (var facetType in this.OrderedFacetTypes.ToList()) {
                this.Initialize(facetType);
            }

            // If two facets share a name, the first in list order wins.
            this.FacetTypes = new ReadOnlyDictionary<string, FacetType>(this.SetFacetTypes());
            this.FacetTypesByApiName = this.OrderedFacetTypes.GetDictionaryByCultureVariant(this.Storage, null, CultureVariant.ApiName);
            // The selector yields null for element types whose primary mapped item type defaults
            // to ElementContainer or VersionContainer, and the element type itself otherwise.
            this.ElementTypesByApiName = this.ElementTypes.Values.GetDictionaryByCultureVariant(
                this.Storage,
                e => ((e != null ? RuleSetHelper.GetPrimaryMappedEntityType(e, this.Storage.Context) : null) as IItemType)?.DefaultKind.In(ItemKind.ElementContainer, ItemKind.VersionContainer) == true
                    ? null
                    : e,
                null,
                CultureVariant.ApiName);
        }

        public bool IsRootElementOnlyElementType(string elementTypeName) => this._rootElementOnlyElementTypes.ContainsKey(elementTypeName);

        public bool TryGetElementType(IEntity entity, out ElementType result) {

            result = null;

            if (entity == null || string.IsNullOrWhiteSpace(entity.Type)) {
                return false;
            }

            // Tries the entity's own type first; for a shape whose own type maps to nothing, the
            // type of the shape's item is tried next.
            result = this._elementTypesByTypeString.TryGetValue(entity.Type, out var eTs) ? eTs.FirstOrDefault() : null;

            if (result == null && entity is IShape shape && shape.Item != null && !string.IsNullOrWhiteSpace(shape.Item.Type)) {
                result = this._elementTypesByTypeString.TryGetValue(shape.Item.Type, out var eTs2) ? eTs2.FirstOrDefault() : null;
            }

            return result != null;
        }

        public bool TryGetElementType(string type, out ElementType result) {

            result = null;

            if (string.IsNullOrWhiteSpace(type)) {
                return false;
            }

            // Element type names are tried first, ignoring case; then entity type strings are
            // tried, matched with case.
            if (this.ElementTypes.TryGetValue(type, out result)) {
                return true;
            }

            if (this._elementTypesByTypeString.TryGetValue(type, out var eTs)) {
                // Each registered set gets at least one entry when it is created, so First cannot
                // fail here.
                result = eTs.First();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Facet exclusion is checked only once FacetTypes is non-null. It is therefore set before
        /// the check when it is still null, so the first facet can be excluded by feature too.
        /// </summary>
        internal void Initialize(FacetType facetType) {

            // Set before the views are initialized and set again at the end.
            facetType.RuleSet = this;

            // Views are initialized even for a facet that is excluded afterwards.
            foreach (var facetView in facetType.OrderedFacetViews) {
                this.Initialize(facetType, facetView);
            }

            if (facetType.Storage == null) {
                facetType.Storage = this.Storage;
            }

            if (this.FacetTypes == null) {
                this.FacetTypes = this.SetFacetTypes().AsReadOnly();
            }

            // An excluded facet is removed from the list and none of its element types or mappings
            // are registered.
            if (this.ExcludeFacetByFeature(facetType)) {
                // remove from FacetType
                this.OrderedFacetTypes.Remove(facetType);
            }
            else {
                foreach (var elementType in facetType.OrderedElementTypes) {
                    elementType.FacetType = facetType;
                    // With duplicate names, the first facet's element type stays in the ordered
                    // list, but later duplicates still get their back-reference and their mappings
                    // registered.
                    if (!this.ElementTypes.ContainsKey(elementType.Name)) {
                        this.OrderedElementTypes.Add(elementType);
                    }

                    foreach (var mapping in elementType.OrderedMappings) {
                        if (!this._elementTypesByTypeString.ContainsKey(mapping.EntityTypeString)) {
                            this._elementTypesByTypeString.Add(mapping.EntityTypeString, new HashSet<ElementType>());
                        }

                        this._elementTypesByTypeString[mapping.EntityTypeString].Add(elementType);
                    }
                }
            }

            // Rebuilt after each facet, so the table follows removals made during the loop.
            this.FacetTypes = this.SetFacetTypes().AsReadOnly();
            facetType.RuleSet = this;
        }

        internal void Initialize(FacetType facetType, FacetView facetView) {

            facetView.FacetType = facetType;

            if (facetView.Structure == null) {
                facetView.Structure = new Structure();
            }

            foreach (var structureNode in facetView.Structure.Nodes) {
                structureNode.FacetType = facetType;
                
                // A root element node marks its element type as root-only when no hierarchical
                // relation of the facet has it as child type and the facet knows the primary type.
                if (structureNode is RootElementNode rootElementNode
                    && !facetView.FacetType.OrderedHierarchicalElementRelationTypes.Any(r => StringComparer.OrdinalIgnoreCase.Equals(r.ChildPrimaryType, rootElementNode.PrimaryType))
                    && facetType.ElementTypesByPrimaryType.TryGetValue(rootElementNode.PrimaryType, out var elementType) && !this._rootElementOnlyElementTypes.ContainsKey(elementType.Name)) {
                    this._rootElementOnlyElementTypes.Add(elementType.Name, elementType);
                }
            }

            // A missing or unknown key gives an empty set, so a view's filter set is never null
            // after this.
            facetView.FacetViewFilterSet = facetView.FacetViewFilterSetKey != null && this.FacetViewFilterSets.TryGetValue(facetView.FacetViewFilterSetKey, out var setSetting)
                ? setSetting
                : new TypeSet<FacetViewFilterSetting>();
        }

        private bool ExcludeFacetByFeature(FacetType facetType) {
            // Both branches need a non-empty feature id. The facet is dropped when the feature is
            // off and its default atomic view is flat, or when the feature is on and that view is
            // hierarchical. For example, an active feature with a Hierarchical view excludes the
            // facet. Because && binds tighter than ||, the expression splits into these two
            // branches.
            return this.FacetTypes != null && (
                       !string.IsNullOrWhiteSpace(facetType.HierarchicalFeatureId) 
                       && !this.Storage.Context.ActivatedFeatures.Contains(facetType.HierarchicalFeatureId) 
                       && facetType.DefaultAtomicFacetView.Type.HasFlag(FacetViewType.Flat) 
                       || 
                       !string.IsNullOrWhiteSpace(facetType.HierarchicalFeatureId) 
                       && this.Storage.Context.ActivatedFeatures.Contains(facetType.HierarchicalFeatureId) 
                       && facetType.DefaultAtomicFacetView.Type.HasFlag(FacetViewType.Hierarchical));
        }

        private Dictionary<string, FacetType> SetFacetTypes() {
            var facetTypes = new Dictionary<string, FacetType>();

            foreach (var facetType in this.OrderedFacetTypes) {
                // Names are compared ordinally with case, and the first occurrence is kept.
                if (!facetTypes.ContainsKey(facetType.Name)) {
                    facetTypes[facetType.Name] = facetType;
                }
            }

            return facetTypes;
        }
}
}
