/*
 * Holds the XML-bound layout configuration: a list of diagram types, each naming its allowed
 * layouts through LayoutRef entries, and a global list of Layout definitions that those references
 * point to by key. LayoutConfig builds case-insensitive lookup dictionaries over both lists in its
 * constructor, and FindLayout and GetLayouts go from a diagram's Type to its LayoutType and then
 * on to the shared Layout objects. Each Layout combines an optional Renderer and Layouter, each of
 * which exposes provider settings. GetHash concatenates the providers' hashes in a fixed order to
 * fingerprint how a diagram is drawn. RenderingOptions is a separate set of runtime drawing
 * switches with a shallow Clone.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
    [XmlType(Namespace = ConfigurationUtility.ConfigNS)]
    [XmlRoot(nameof(LayoutConfig), Namespace = ConfigurationUtility.ConfigNS, IsNullable = true)]
    [DotNetFrameworkXmlSerializer]
    public class LayoutConfig
    {
        /// <summary>
        /// Kept in a field so that the list exposed for serialization is the same instance the
        /// Types dictionary is built over in the constructor.
        /// </summary>
        private SyncableLinkedList<LayoutType> _orderedTypes = new SyncableLinkedList<LayoutType>();

        /// <summary>
        /// Written as the Types element before Layouts (Order 0 and 1). With no setter, the
        /// serializer fills this existing list instead of assigning a new one.
        /// </summary>
        [XmlArray(nameof(Types), Order = 0)]
        [XmlArrayItem("Type")]
        public SyncableLinkedList<LayoutType> OrderedTypes => this._orderedTypes;

        [XmlArray("Layouts", Order = 1)]
        [XmlArrayItem("Layout")]
        public SyncableLinkedList<Layout> OrderedLayouts { get; } = new SyncableLinkedList<Layout>();

        /// <summary>
        /// Both lookups are keyed by Key with InvariantCultureIgnoreCase, so "Process" and
        /// "process" reach the same entry. The dictionaries are created from the lists here, which
        /// runs before any deserialized content is added to them.
        /// </summary>
        public LayoutConfig()
        {
            this.Types = this._orderedTypes.CreateDictionary(e => e.Key, StringComparer.InvariantCultureIgnoreCase);
            this.Layouts = this.OrderedLayouts.CreateDictionary(f => f.Key, StringComparer.InvariantCultureIgnoreCase);
        }

        [XmlIgnore]
        public ReadOnlyDictionary<String, LayoutType> Types { get; private set; }

        [XmlIgnore]
        public ReadOnlyDictionary<String, Layout> Layouts { get; private set; }

        /// <summary>
        /// Resolves in three steps: diagram.Type to a LayoutType, key to a LayoutRef inside that
        /// type, then the ref's Key to the global Layout. For example, Type "Process" with key
        /// "Swimlane" succeeds only if Types has "Process", that type's Layouts has "Swimlane", and
        /// the global Layouts has the ref's Key. A miss at any step, a null diagram or an empty key
        /// returns null instead of throwing.
        /// </summary>
        public Layout FindLayout(IDiagram diagram, String key)
        {
            if (diagram == null || String.IsNullOrEmpty(key))
                return null;

            if (!this.Types.TryGetValue(diagram.Type, out LayoutType type))
                return null;

            if (!type.Layouts.TryGetValue(key, out LayoutRef layoutRef) || !this.Layouts.TryGetValue(layoutRef.Key, out Layout layout))
                return null;

            return layout;
        }

        /// <summary>
        /// Returns null, not an empty sequence, for a null diagram or an unknown type, so callers
        /// must check before enumerating. The result is lazy and follows the order of the global
        /// OrderedLayouts, not the order of the type's references. A layout is included when its
        /// Key matches any ref of the type, ignoring case.
        /// </summary>
        public IEnumerable<Layout> GetLayouts(IDiagram diagram)
        {
            if (diagram == null)
                return null;

            if (!this.Types.TryGetValue(diagram.Type, out LayoutType type))
                return null;

            return this.OrderedLayouts.Where(x => type.Layouts.ContainsKey(x.Key));
        }
    }

    /// <summary>
    /// One diagram type: Key is matched against IDiagram.Type, and OrderedLayouts lists the refs
    /// that decide which global layouts this type may use.
    /// </summary>
    public class LayoutType
    {
        [XmlAttribute("Key")]
        public String Key { get; set; }

        /// <summary>
        /// Serialized as repeated Layout elements directly under the type, with no wrapping array
        /// element.
        /// </summary>
        [XmlElement("Layout")]
        public SyncableLinkedList<LayoutRef> OrderedLayouts { get; } = new SyncableLinkedList<LayoutRef>();

        [XmlIgnore]
        public ReadOnlyDictionary<String, LayoutRef> Layouts { get; private set; }

        public LayoutType()
        {
            // Same pattern as LayoutConfig: lookup by ref Key, ignoring case, created over the
            // list when the object is constructed.
            this.Layouts = this.OrderedLayouts.CreateDictionary(v => v.Key, StringComparer.InvariantCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Per-type reference to a global Layout, adding the flags and filters that apply when that
    /// layout is used for this type. A ref whose Key has no matching Layout.Key makes FindLayout
    /// return null.
    /// </summary>
    public class LayoutRef : TypeRef, ILocalizedDisplayName, IRoleFilters, IFilters
    {
        [XmlAttribute("IsDefault")]
        [DefaultValue(false)]
        public bool IsDefault { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null when the XML has no Filters element. Because it is
        /// a HashSet, duplicates collapse according to Filter's equality.
        /// </summary>
        [XmlArray("Filters", Order = 0)]
        [XmlArrayItem("Filter")]
        public HashSet<Filter> Filters { get; set; }

        [XmlArray(nameof(RoleFilters), Order = 1)]
        [XmlArrayItem(nameof(RoleFilter))]
        public SyncableLinkedList<RoleFilter> RoleFilters { get; set; }

        [XmlAttribute(nameof(UseForDiagramEditorContent))]
        [DefaultValue(false)]
        public bool UseForDiagramEditorContent { get; set; }

        /// <summary>
        /// For Key "Swimlane" this yields "Layout.Swimlane", the same text key that a Layout with
        /// that Key produces.
        /// </summary>
        [XmlIgnore]
        public String TextKey => $"Layout.{Key}";
        
        /// <summary>
        /// A new Guid is made for every object, including each deserialized one, so it tells
        /// in-memory instances apart rather than identifying configured entries.
        /// </summary>
        [XmlIgnore]
        public Guid InstanceId { get; } = Guid.NewGuid(); 

        /// <summary>
        /// The explicit interface members hand out the collections as plain sequences and pass null
        /// through when the XML lacked the element.
        /// </summary>
        IEnumerable<Filter> IFilters.Filters => this.Filters;
        IEnumerable<RoleFilter> IRoleFilters.RoleFilters => this.RoleFilters;
    }

    /// <summary>
    /// A named layout definition shared by the types that reference it. The boolean switches
    /// default to false, and because of DefaultValue they are omitted from the XML while false.
    /// </summary>
    public class Layout : ILocalizedDisplayName, IDiagramHash
    {
        [XmlAttribute("AllowAttachmentMiniSymbols")]
        [DefaultValue(false)]
        public bool AllowAttachmentMiniSymbols { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool IgnoreHash { get; set; }

        [XmlAttribute("IsExternal")]
        [DefaultValue(false)]
        public bool IsExternal { get; set; }

        [XmlAttribute("Key")]
        public string Key { get; set; }

        public Layouter Layouter { get; set; }

        [XmlAttribute("ModellingDisabled")]
        [DefaultValue(false)]
        public bool ModellingDisabled { get; set; }

        [XmlAttribute("NavigationDisabled")]
        [DefaultValue(false)]
        public bool NavigationDisabled { get; set; }

        public Renderer Renderer { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool ShowInDiagramEditor { get; set; }

        [XmlIgnore]
        public string TextKey
        {
            get
            {
                return $"Layout.{this.Key}";
            }
        }

        /// <summary>
        /// Appends the Renderer hash first, then the Layouter hash. StringBuilder.Append ignores
        /// null, so a missing part adds nothing, and a layout with neither returns an empty string.
        /// Swapping the order would change every hash produced.
        /// </summary>
        public string GetHash(IDiagram diagram, ContextToken token)
        {
            return new StringBuilder()
                .Append(this.Renderer?.GetHash(diagram, token))
                .Append(this.Layouter?.GetHash(diagram, token))
                .ToString();
        }
    }

    /// <summary>
    /// Layout-engine setting whose provider hashes feed Layout.GetHash.
    /// </summary>
    public class Layouter : ProviderSetting<IDiagramLayouter>, IDiagramHash
    {
        [XmlElement(nameof(Providers), Order = 1)]
        public LayouterProviders Providers { get; set; }

        /// <summary>
        /// These override ProviderSetting's default assembly and namespace for layouter settings.
        /// </summary>
        protected override string DefaultAssembly => "Evvitor.Base.Rendering";
        protected override string DefaultNamespace => "Evvitor.Base.Rendering.Layouters";

        /// <summary>
        /// Concatenates five provider hashes in a fixed order: cluster, factory, lane detection,
        /// orientation, shapes. A missing Providers object or a missing provider contributes
        /// nothing, so a Layouter without providers hashes to an empty string. Each property read
        /// here calls GetInstance on its setting.
        /// </summary>
        public string GetHash(IDiagram diagram, ContextToken token)
        {
            return new StringBuilder()
                .Append(this.Providers?.ClusterProvider?.GetHash(diagram, token))
                .Append(this.Providers?.FactoryProvider?.GetHash(diagram, token))
                .Append(this.Providers?.LaneDetectionProvider?.GetHash(diagram, token))
                .Append(this.Providers?.OrientationProvider?.GetHash(diagram, token))
                .Append(this.Providers?.ShapesProvider?.GetHash(diagram, token))
                .ToString();
        }
    }
    /// <summary>
    /// Each provider is read through its setting, and the interface property returns null when that
    /// setting element is absent from the XML.
    /// </summary>
    public class LayouterProviders
    {
        [XmlElement("ClusterProvider")]
        [DefaultValue(null)]
        public LayoutConfigProviderSetting<IClusterProvider> ClusterProviderSetting { get; set; }

        /// <summary>
        /// GetInstance is called with null on every access, and the result is not stored in this
        /// class.
        /// </summary>
        public IClusterProvider ClusterProvider => ClusterProviderSetting?.GetInstance<IClusterProvider>(null);

        [XmlElement("FactoryProvider")]
        [DefaultValue(null)]
        public LayoutConfigProviderSetting<IFactoryProvider> FactoryProviderSetting { get; set; }

        public IFactoryProvider FactoryProvider => FactoryProviderSetting?.GetInstance<IFactoryProvider>(null);

        [XmlElement("LaneDetectionProvider")]
        [DefaultValue(null)]
        public LayoutConfigProviderSetting<ILaneDetectionProvider> LaneDetectionProviderSetting { get; set; }

        public ILaneDetectionProvider LaneDetectionProvider => LaneDetectionProviderSetting?.GetInstance<ILaneDetectionProvider>(null);

        [XmlElement("OrientationProvider")]
        [DefaultValue(null)]
        public LayoutConfigProviderSetting<IOrientationProvider> OrientationProviderSetting { get; set; }

        public IOrientationProvider OrientationProvider => OrientationProviderSetting?.GetInstance<IOrientationProvider>(null);

        [XmlElement("ShapesProvider")]
        [DefaultValue(null)]
        public LayoutConfigProviderSetting<IShapesProvider> ShapesProviderSetting { get; set; }

        public IShapesProvider ShapesProvider => ShapesProviderSetting?.GetInstance<IShapesProvider>(null);
    }

}

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration
{
    /// <summary>
    /// Overrides only DefaultNamespace, so the base class's default assembly still applies to
    /// renderer settings.
    /// </summary>
    public class Renderer : ProviderSetting<IRenderer>, IDiagramHash
    {
        [XmlElement(nameof(Providers), Order = 1)]
        public RendererProviders Providers { get; set; }

        protected override String DefaultNamespace => "Evvitor.Base.Rendering";

        /// <summary>
        /// Appends the orientation hash, then the tailoring hash, skipping null parts as
        /// Layouter.GetHash does.
        /// </summary>
        public string GetHash(IDiagram diagram, ContextToken token)
        {
            return new StringBuilder()
                .Append(this.Providers?.OrientationProvider?.GetHash(diagram, token))
                .Append(this.Providers?.TailoringProvider?.GetHash(diagram, token))
                .ToString();
        }
    }

    public class RendererProviders
    {
        [XmlElement("OrientationProvider")]
        [DefaultValue(null)]
        public LayoutConfigProviderSetting<IOrientationProvider> OrientationProviderSetting { get; set; }

        public IOrientationProvider OrientationProvider => OrientationProviderSetting?.GetInstance<IOrientationProvider>(null);

        [XmlElement("TailoringProvider")]
        [DefaultValue(null)]
        public LayoutConfigProviderSetting<ITailoringProvider> TailoringProviderSetting { get; set; }

        public ITailoringProvider TailoringProvider => TailoringProviderSetting?.GetInstance<ITailoringProvider>(null);
    }

    /// <summary>
    /// Provider settings under both Layouter and Renderer use this subclass, so they get these
    /// assembly and namespace defaults instead of the base ones.
    /// </summary>
    public class LayoutConfigProviderSetting<T> : ProviderSetting<T>
    {
        protected override String DefaultAssembly => "Evvitor.Base.Rendering";
        protected override String DefaultNamespace => "Evvitor.Base.Rendering.LayoutConfigProviders";
    }

    /// <summary>
    /// Runtime drawing switches, not XML-bound here. Every property except AssignmentSymbolPort
    /// starts at its type default: false, null or an empty size.
    /// </summary>
    public sealed class RenderingOptions
    {
        public RenderingOptions()
        {
            this.AssignmentSymbolPort = AssignmentSymbolPort.SouthEast;
        }

        public AssignmentSymbolPort AssignmentSymbolPort { get; set; }

        public Boolean NoAssignmentSymbol { get; set; }

        public String RelativeAssignmentSymbolPath { get; set; }

        public Boolean ShowAssignedDiagrams { get; set; }

        public Boolean IsInEditingMode { get; set; }

        public Boolean UsePersistentLaneColors { get; set; }

        public Color? BackgroundColor { get; set; }

        public Color? LaneStrokeColor { get; set; }

        public Size AssignmentSymbolPixelSize { get; set; }

        public Nullable<Int32> AutoLinebreakCharacterCount { get; set; }

        public Boolean CloseAllControlledAreas { get; set; }

        public ContextToken ContextToken { get; set; }

        public IDiagramRenderer CustomRenderer { get; set; }

        public IEnumerable<String> IgnoredAssignmentModelTypes { get; set; }

        public Boolean MultiAssignmentPopupDisplayModelType { get; set; }

        public String OleImageAbsoluteSavePath { get; set; }

        public String OleImageRelativeLinkPath { get; set; }

        public Boolean OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists { get; set; }

        public Boolean RemoveLinebreaks { get; set; }

        public SizeF Rounding { get; set; }

        public IEventLog Log { get; set; }

        public Evvitor.Base.Framework.Method.IMethod Method { get; set; }

        public Boolean ThrowsExceptions { get; set; }
        
        public Boolean TailorIfModelIsEmpty { get; set; }

        public List<String> TailoringEmptyModelWhitelist { get; set; }

        public String TailoringAttributeType { get; set; }

        public String TailoringAttributeValue { get; set; }

        public Boolean AllowToggleAndDetailContentLink { get; set; }

        public DiagramDisplayFlags? DiagramDisplayFlags { get; set; }

        public Predicate<IDiagram> ExportableDiagramPredicate { get; set; }

        public String InactiveColor { get; set; }

        public String InactiveBorderColor { get; set; }

        public String InactiveFontColor { get; set; }

        public Boolean ShowShapeNumbers { get; set; }

        public Boolean IgnoreLabelSize { get; set; }

        /// <summary>
        /// Makes a shallow copy: references such as IgnoredAssignmentModelTypes,
        /// TailoringEmptyModelWhitelist, CustomRenderer, Log and ExportableDiagramPredicate are
        /// shared with the original, so changing the whitelist list changes it for both. Only the
        /// properties listed here carry over. Method is not listed and stays null in the copy, and
        /// any new property must be added here to survive cloning.
        /// </summary>
        public RenderingOptions Clone()
        {
            return new RenderingOptions
            {
                ShowAssignedDiagrams = this.ShowAssignedDiagrams,
                BackgroundColor = this.BackgroundColor,
                LaneStrokeColor = this.LaneStrokeColor,
                UsePersistentLaneColors = this.UsePersistentLaneColors,
                AssignmentSymbolPort = this.AssignmentSymbolPort,
                RelativeAssignmentSymbolPath = this.RelativeAssignmentSymbolPath,
                NoAssignmentSymbol = this.NoAssignmentSymbol,
                IsInEditingMode = this.IsInEditingMode,
                AssignmentSymbolPixelSize = this.AssignmentSymbolPixelSize,
                IgnoredAssignmentModelTypes = this.IgnoredAssignmentModelTypes,
                OleImageAbsoluteSavePath = this.OleImageAbsoluteSavePath,
                OleImageRelativeLinkPath = this.OleImageRelativeLinkPath,
                CustomRenderer = this.CustomRenderer,
                Log = this.Log,
                ThrowsExceptions = this.ThrowsExceptions,
                DiagramDisplayFlags = this.DiagramDisplayFlags,
                AutoLinebreakCharacterCount = this.AutoLinebreakCharacterCount,
                RemoveLinebreaks = this.RemoveLinebreaks,
                OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists = this.OpenExternalLinkInsteadOfDetailContentIfNoAssigmentExists,
                MultiAssignmentPopupDisplayModelType = this.MultiAssignmentPopupDisplayModelType,
                Rounding = this.Rounding,
                AllowToggleAndDetailContentLink = this.AllowToggleAndDetailContentLink,
                CloseAllControlledAreas = this.CloseAllControlledAreas,
                ExportableDiagramPredicate = this.ExportableDiagramPredicate,
                TailoringAttributeType = this.TailoringAttributeType,
                TailoringAttributeValue = this.TailoringAttributeValue,
                TailoringEmptyModelWhitelist = this.TailoringEmptyModelWhitelist,
                InactiveColor = this.InactiveColor,
                ShowShapeNumbers = this.ShowShapeNumbers,
                TailorIfModelIsEmpty = this.TailorIfModelIsEmpty,
                InactiveBorderColor = this.InactiveBorderColor,
                InactiveFontColor = this.InactiveFontColor,
                ContextToken = this.ContextToken,
                IgnoreLabelSize = this.IgnoreLabelSize,
            };
        }
    }
}
