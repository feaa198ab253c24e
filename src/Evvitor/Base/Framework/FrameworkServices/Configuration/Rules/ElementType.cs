using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    /// <summary>
    /// An element type of a facet: the entity types it is mapped to (the first mapping is the
    /// primary one), the view it opens in, and how it may be created, copied, moved and edited.
    /// RuleSet.Initialize sets FacetType.
    /// </summary>
    public class ElementType : IType, IGroupableType, IRoleFilters, IFilters, ITypeColor
    {
        public ElementType()
        {
            // Mappings are looked up by entity type string; the first mapping of a type string
            // wins.
            this.Mappings = this.OrderedMappings.CreateDictionary(m => m.EntityTypeString);
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// The key of an element type is its name.
        /// </summary>
        [XmlIgnore]
        public string Key => this.Name;

        [XmlAttribute("TextKey")]
        [DefaultValue(null)]
        public string ConfiguredTextKey { get; set; }

        /// <summary>
        /// The configured text key, else "ElementType." and the name, e.g. "ElementType.Process".
        /// </summary>
        [XmlIgnore]
        public string TextKey => this.ConfiguredTextKey ?? $"ElementType.{this.Name}";

        [XmlAttribute("GroupTextKey")]
        [DefaultValue(null)]
        public string GroupTextKey { get; set; }

        [XmlAttribute("Layout")]
        [DefaultValue(null)]
        public string LayoutName { get; set; }

        [XmlAttribute("TypeColor")]
        [DefaultValue(null)]
        public string TypeColor { get; set; }

        /// <summary>
        /// Key of the facet view the element type opens in; null opens the facet's default view.
        /// </summary>
        [XmlAttribute("DefaultView")]
        [DefaultValue(null)]
        public string DefaultViewName { get; set; }

        /// <summary>
        /// Name of the element type whose entities are the stereotypes of this one.
        /// </summary>
        [XmlAttribute("StereoType")]
        [DefaultValue(null)]
        public string StereoTypeName { get; set; }

        /// <summary>
        /// Origin key of the stereotype that a new element gets.
        /// </summary>
        [XmlAttribute("DefaultStereoType")]
        [DefaultValue(null)]
        public string DefaultStereoTypeKey { get; set; }

        [XmlAttribute("IsArchitectural")]
        [DefaultValue(false)]
        public bool IsArchitectural { get; set; }

        [XmlAttribute("IsCreationDisabled")]
        [DefaultValue(false)]
        public bool IsCreationDisabled { get; set; }

        /// <summary>
        /// Hidden element types are not offered for insertion.
        /// </summary>
        [XmlAttribute("IsVisible")]
        [DefaultValue(true)]
        public bool IsVisible { get; set; } = true;

        [XmlAttribute("IsExportDisabled")]
        [DefaultValue(false)]
        public bool IsExportDisabled { get; set; }

        [XmlAttribute("CanCopy")]
        [DefaultValue(false)]
        public bool CanCopy { get; set; }

        [XmlAttribute("CanMove")]
        [DefaultValue(false)]
        public bool CanMove { get; set; }

        [XmlAttribute("IsConsolidatable")]
        [DefaultValue(false)]
        public bool IsConsolidatable { get; set; }

        [XmlAttribute("IsExclusiveCheckoutRequired")]
        [DefaultValue(false)]
        public bool IsExclusiveCheckoutRequired { get; set; }

        [XmlAttribute("DigitalDocumentEnabled")]
        [DefaultValue(false)]
        public bool DigitalDocumentEnabled { get; set; }

        [XmlAttribute("EnableSubscription")]
        [DefaultValue(false)]
        public bool EnableSubscription { get; set; }

        [XmlAttribute("NavigateToDiagramOnSearch")]
        [DefaultValue(false)]
        public bool NavigateToDiagramOnSearch { get; set; }

        [XmlAttribute("ReadOnlyContext")]
        [DefaultValue(ReadOnlyContext.None)]
        public ReadOnlyContext ReadOnlyContext { get; set; }

        [XmlAttribute("ReadOnlyCollectionContext")]
        [DefaultValue(ReadOnlyCollectionContext.None)]
        public ReadOnlyCollectionContext ReadOnlyCollectionContext { get; set; }

        [XmlAttribute("IsChildReadOnlyOnAssignment")]
        [DefaultValue(false)]
        public bool IsChildReadOnlyOnAssignment { get; set; }

        [XmlAttribute("IsChildReadOnlyCollectionOnAssignment")]
        [DefaultValue(false)]
        public bool IsChildReadOnlyCollectionOnAssignment { get; set; }

        [XmlArray("Mappings", Order = 0)]
        [XmlArrayItem("Mapping")]
        public SyncableLinkedList<ElementMapping> OrderedMappings { get; } = new SyncableLinkedList<ElementMapping>();

        [XmlIgnore]
        public ReadOnlyDictionary<string, ElementMapping> Mappings { get; }

        [XmlArray("RoleFilters", Order = 1)]
        [XmlArrayItem("RoleFilter")]
        public SyncableLinkedList<RoleFilter> RoleFilters { get; set; } = new SyncableLinkedList<RoleFilter>();

        /// <summary>
        /// The tags the element type is valid for (UserUtility.GetValid); none means valid for all.
        /// </summary>
        [XmlArray("Filters", Order = 2)]
        [XmlArrayItem("Filter")]
        public SyncableLinkedList<Filter> Filters { get; set; } = new SyncableLinkedList<Filter>();

        [XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid();

        [XmlIgnore]
        public FacetType FacetType { get; set; }

        /// <summary>
        /// The first mapping; null without mappings.
        /// </summary>
        [XmlIgnore]
        public ElementMapping PrimaryMapping => this.OrderedMappings.FirstOrDefault();

        /// <summary>
        /// The configured view of the facet type, else the facet type's default view.
        /// </summary>
        [XmlIgnore]
        public FacetView DefaultView
        {
            get
            {
                if (this.FacetType == null)
                {
                    return null;
                }

                return this.DefaultViewName != null && this.FacetType.FacetViews.TryGetValue(this.DefaultViewName, out var view)
                    ? view
                    : this.FacetType.DefaultView;
            }
        }

        /// <summary>
        /// The atomic view behind DefaultView, which may be a combined view.
        /// </summary>
        [XmlIgnore]
        public FacetView DefaultAtomicFacetView => this.DefaultView?.DefaultAtomicFacetView;

        /// <summary>
        /// The element type named by StereoType in the rule set of the facet type; null without
        /// one.
        /// </summary>
        [XmlIgnore]
        public ElementType StereoType => string.IsNullOrWhiteSpace(this.StereoTypeName) ? null : this.FacetType?.RuleSet?.GetElementType(this.StereoTypeName);

        IEnumerable<RoleFilter> IRoleFilters.RoleFilters => this.RoleFilters;

        IEnumerable<Filter> IFilters.Filters => this.Filters;

        /// <summary>
        /// Creates an element type that is generated from the method rather than configured.
        /// </summary>
        public static ElementType CreateAutoGeneratedElementType(string name, string textKey, bool canCopy, bool canMove, bool isConsolidatable)
        {
            return new ElementType
            {
                Name = name,
                ConfiguredTextKey = textKey,
                CanCopy = canCopy,
                CanMove = canMove,
                IsConsolidatable = isConsolidatable
            };
        }

        /// <summary>
        /// The stereotype proxy whose origin key is DefaultStereoType, among the stereotypes the
        /// context offers for this element type; null when none is configured or found.
        /// </summary>
        public ProxyBase GetDefaultStereoType(IContext context)
        {
            if (context == null || string.IsNullOrWhiteSpace(this.DefaultStereoTypeKey))
            {
                return null;
            }

            return context.Configuration.GetStereoTypes(this).FirstOrDefault(p => p.OriginKey == this.DefaultStereoTypeKey);
        }
    }
}
