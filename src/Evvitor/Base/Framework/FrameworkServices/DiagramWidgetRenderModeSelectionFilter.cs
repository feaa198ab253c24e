/*
 * Offers the render modes (layouts) that a diagram widget may use as the choices for an attribute
 * selection. FilterSelection first works out a diagram type string in one of two ways: from the
 * first diagram linked to the entity's view item, or, when there is no view item, from configured
 * attributes read on the entity or on a diagram that shows it, resolved through the rule set or
 * through HandleDiagramWidgetsOnOverviewPage. It then checks that type against the method's
 * diagram types and the layout configuration. It returns the valid, non-external layouts for it,
 * wrapped in RenderModeSelectableValue and sorted by localized display name. Every failed step
 * yields an empty sequence.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices;

/// <summary>
/// CompleteSelection passes the base dictionary through unchanged, so only FilterSelection narrows
/// the choices.
/// </summary>
public class DiagramWidgetRenderModeSelectionFilter : IAttributeSelectionFilter
{
    /// <summary>
    /// Injected context that supplies the rule set, method, layout configuration, rules and storage
    /// used in FilterSelection, while the ProxyBase check and HandleDiagramWidgetsOnOverviewPage
    /// use the current context from _contextService instead.
    /// </summary>
    private readonly IContext _context;
    private readonly IContextService _contextService;
    private readonly string _selectedElementTypeAttribute;
    private readonly string _selectedEntityAttribute;
    /// <summary>
    /// Compared with the Type of diagrams that hold a shape of the entity; when it is null no
    /// diagram matches, so the attributes are read from the entity itself.
    /// </summary>
    private readonly string _useElementTypeOfDiagram;

    /// <summary>Initializes a new instance of the <see cref="DiagramWidgetRenderModeSelectionFilter" /> class.</summary>
    /// <param name="context">The context.</param>
    public DiagramWidgetRenderModeSelectionFilter(IContext context,
        Configuration.SettingsBase settings)
    {
        _context = context;
        _contextService = ServiceLocator.Current.GetService<IContextService>(null);

        // Each setting is optional; a missing one stays null. Without either attribute setting
        // the else branch in FilterSelection returns an empty list.
        _selectedElementTypeAttribute = settings.TryGetValue("SelectedElementTypeAttribute",
            out var setting)
            ? setting.Value
            :
            default;
        _selectedEntityAttribute =
            settings.TryGetValue("SelectedEntityAttribute", out setting) ? setting.Value :
                default;
        _useElementTypeOfDiagram =
            settings.TryGetValue("UseElementTypeOfDiagram", out setting) ? setting.Value :
                default;
    }

    /// <summary>Gets a value indicating whether this instance is nullable.</summary>
    /// <value><c>true</c> if this instance is nullable; otherwise, <c>false</c>.</value>
    public bool IsNullable => true;

    /// <summary>ISelectable Value from BaseDictionary which are valid for execution.</summary>
    /// <param name="entityType">Type of the entity.</param>
    /// <param name="entity">The entity.</param>
    /// <param name="type">The type.</param>
    /// <param name="baseDictionary">The base dictionary.</param>
    /// <returns>ReadOnlyDictionary&lt;System.String, ISelectableValue&gt;.</returns>
    public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType,
        IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary) =>
        baseDictionary;

    /// <summary>Filters the selection.</summary>
    /// <param name="entity">The entity.</param>
    /// <param name="type">The type.</param>
    /// <param name="baseSelection">The base selection.</param>
    /// <returns>IEnumerable&lt;ISelectableValue&gt;.</returns>
    public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type,
        IEnumerable<ISelectableValue> baseSelection)
    {
        // The current context is read on each call; with no context service or no current context
        // the result is empty.
        var context = _contextService?.Current;
        if (context == null)
        {
            return Enumerable.Empty<RenderModeSelectableValue>();
        }

        // The proxy is used only as a gate: an entity with no proxy in the current context gets no
        // choices.
        var proxyBase = ProxyBase.Get(context, entity);
        if (proxyBase == default)
        {
            return Enumerable.Empty<RenderModeSelectableValue>();
        }

        IItem viewItem = null;
        if (entity is IItem entityItem)
        {
            // The connected item on the "CTX_HAS_VIEW" relation decides the path; with one, the
            // diagram type comes from its linked diagrams and the attribute settings are ignored.
            viewItem = entityItem.GetConnectedItem(null, "CTX_HAS_VIEW");
        }

        string diagramTypeString = null;
        IDiagramType diagramType;
        Configuration.LayoutConfiguration.LayoutType layoutType;
        ContextToken token;

        if (viewItem != null)
        {
            // Release-cycle and association diagrams are dropped before the first one is taken;
            // with none left, diagramTypeString stays null and the later check returns empty.
            var diagram = viewItem
                .GetLinkedDiagrams()
                .ExcludeReleaseCycleDiagrams()
                .ExcludeAssociationDiagrams()
                .FirstOrDefault();

            diagramTypeString = diagram?.Type;
        }
        else
        {
            // If set, diagram attribute will use choices from diagram elements,
            // otherwise element attribute will use all possible elements in all repositories
            if (string.IsNullOrWhiteSpace(_selectedElementTypeAttribute) &&
                string.IsNullOrWhiteSpace(_selectedEntityAttribute))
            {
                return Enumerable.Empty<RenderModeSelectableValue>();
            }

            // Example: if _useElementTypeOfDiagram names a diagram type and the entity has a shape
            // on such a diagram, that diagram replaces entity and both attributes are read from
            // it.
            var diagram =
                entity.GetShapesOfEntity().Select(s => s.Diagram).ExcludeNullValues()
                    .FirstOrDefault(d => d.Type.Equals(_useElementTypeOfDiagram));

            entity = diagram ?? entity;

            var elementType = string.IsNullOrWhiteSpace(_selectedElementTypeAttribute)
                ? null
                : entity.GetAttributeValue<string>(_selectedElementTypeAttribute,
                    CultureInfo.InvariantCulture);
            // A blank element type falls back to the entity attribute, which must then be
            // configured or the result is empty.
            if (string.IsNullOrWhiteSpace(elementType))
            {
                if (string.IsNullOrWhiteSpace(_selectedEntityAttribute))
                {
                    return Enumerable.Empty<RenderModeSelectableValue>();
                }

                // diagramTypeString is still null here, so the helper returns null when the
                // attribute holds no origin key.
                diagramTypeString = HandleDiagramWidgetsOnOverviewPage(context, entity, diagramTypeString);
            }
            else
            {
                // An element type not in the rule set returns empty; otherwise its first mapping
                // of type Diagram gives the diagram type, or null if it has none.
                if (!_context.RuleSet.ElementTypes.ContainsKey(elementType))
                {
                    return Enumerable.Empty<ISelectableValue>();
                }

                diagramTypeString = _context.RuleSet.ElementTypes[elementType]
                    .OrderedMappings
                    .FirstOrDefault(m => m.Type == ElementMappingType.Diagram)?
                    .EntityTypeString;
            }
        }

        if (string.IsNullOrWhiteSpace(diagramTypeString))
        {
            return Enumerable.Empty<RenderModeSelectableValue>();
        }

        // The diagram type must be known to the method and have a layout type in the layout
        // configuration; diagramType itself is not used further.
        if (!_context.Method.DiagramTypes.TryGetValue(diagramTypeString, out diagramType))
        {
            return Enumerable.Empty<RenderModeSelectableValue>();
        }

        var layoutConfig = _context.LayoutConfig;
        if (layoutConfig == null ||
            !layoutConfig.Types.TryGetValue(diagramTypeString, out layoutType))
        {
            return Enumerable.Empty<RenderModeSelectableValue>();
        }

        // The token is built for the facet that the rules determine for the diagram type, with
        // extended filters, and is what GetValid checks each layout against.
        token = ContextToken.CreateContextTokenWithExtendedFilters(ContextToken.CreateContextToken(_context.Rules
                    .DetermineFacetByEntityType(diagramTypeString),
                _context));

        // Layouts from OrderedLayouts pass through GetValid, lose any whose key is missing from
        // layoutConfig.Layouts or is marked external, and are finally ordered by their localized
        // display name.
        return layoutType
            .OrderedLayouts
            .GetValid(token, false, false, true)
            .Where(lt =>
                layoutConfig.Layouts.TryGetValue(lt.Key, out var layout) &&
                !layout.IsExternal)
            .Select(r => new RenderModeSelectableValue(r))
            .OrderBy(e => e.GetLocalizedDisplayName(_context.Storage));
    }

    /// <summary>
    /// Resolves a diagram type from the entity chosen in _selectedEntityAttribute: the first origin
    /// key in the attribute value is loaded from storage, a diagram gives its own type, and any
    /// other entity gives the version type of its release-cycle element type.
    /// </summary>
    private string HandleDiagramWidgetsOnOverviewPage(IContext context, IEntity entity,
        string diagramTypeString)
    {
        var originKey =
            entity.GetAttributeValue<string>(_selectedEntityAttribute).GetOriginKeys()
                .FirstOrDefault();
        if (string.IsNullOrWhiteSpace(originKey))
        {
            return diagramTypeString;
        }

        var selectedEntity = context.Storage.LoadByOriginKey<IEntity>(originKey);

        if (selectedEntity is IDiagram selectedDiagram)
        {
            return selectedDiagram.Type;
        }

        var versionEntityType = context.Behaviours.ReleaseBehaviour
            .GetReleaseCycleElementType(selectedEntity)
            ?.VersionType;

        // An empty string here makes FilterSelection return empty, just as null does.
        if (string.IsNullOrWhiteSpace(versionEntityType))
        {
            return string.Empty;
        }

        // A version type that is itself a diagram type is returned as is; otherwise the element
        // type of that name gives its first Diagram mapping, or null if either is missing.
        if (!context.Method.DiagramTypes.ContainsKey(versionEntityType))
        {
            var elementTypeVersion = context.RuleSet.GetElementType(versionEntityType);
            return elementTypeVersion?.OrderedMappings.FirstOrDefault(m =>
                m.Type == ElementMappingType.Diagram)?.EntityTypeString;
        }

        return versionEntityType;
    }

    /// <summary>
    /// Wraps a layout reference so it can be offered as a selectable value; Key and Name both carry
    /// the layout key, and TextKey carries the layout's text key.
    /// </summary>
    private sealed class RenderModeSelectableValue : ISelectableValue
    {
        private readonly Configuration.LayoutConfiguration.LayoutRef _layout;

        public RenderModeSelectableValue(Configuration.LayoutConfiguration.LayoutRef layout)
        {
            _layout = layout;
        }

        public string Key => _layout.Key;

        public string Name => _layout.Key;

        public string RequiredLicense => null;

        public int SortOrder => 0;

        public IAttributeSymbol Symbol => null;
        public string TextKey => _layout.TextKey;

        /// <summary>
        /// Two values are equal only when both are render-mode values whose keys match by ordinal,
        /// case-sensitive string comparison.
        /// </summary>
        public bool Equals(ISelectableValue other) =>
            other is RenderModeSelectableValue && Key.Equals(other.Key);
    }
}
