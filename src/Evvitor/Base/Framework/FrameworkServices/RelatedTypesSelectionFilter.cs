/*
 * Builds the list of types an entity may be related to, driven by the entity's customization
 * relation type and its allowed element types. Element type names are resolved through the rule
 * set, and unknown names are dropped. Content relations take the types of objects placeable on
 * each element type's diagram. Connection relations take related-context properties from a
 * detail-view token built for the entity's facet. Each failed lookup returns an empty sequence.
 */
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices;

public class RelatedTypesSelectionFilter : IAttributeSelectionFilter
{
    private readonly IContext _context;

    public RelatedTypesSelectionFilter(IContext context)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Reports false, so the selection offers no empty choice.
    /// </summary>
    public bool IsNullable { get => false; }

    /// <summary>
    /// Hands back the base dictionary unchanged and adds no entries.
    /// </summary>
    public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
    {
        return baseDictionary;
    }

    public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
    {
        if (entity is null)
        {
            return Enumerable.Empty<ISelectableValue>();
        }

        // The string attributes may come back null; a null facet only matters in the connection
        // branch.
        string? facet = entity.GetAttributeValue<string>("ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture);
        string? customizationRelationType = entity.GetAttributeValue<string>("ATX_CUSTOMIZATION_RELATION_TYPE", CultureInfo.InvariantCulture);
        string[]? allowedElementTypes = entity.GetAttributeValue<string[]>("ATX_VALID_FOR_ELEMENT_TYPES", CultureInfo.InvariantCulture);

        // With no allowed element types nothing can be related, so the selection is empty.
        if (allowedElementTypes.IsEmpty())
        {
            return Enumerable.Empty<ISelectableValue>();
        }

        IEnumerable<ElementType?>? elementTypes = allowedElementTypes
            .Select(x => _context.RuleSet.ElementTypes.TryGetValue(x, out var type) ? type : null)
            .ExcludeNullValues();

        if (elementTypes.IsEmpty())
        {
            return Enumerable.Empty<ISelectableValue>();
        }

        Facet? facetObject;

        // The content case returns its own result, the connection case breaks out to build a
        // token, and any other value, null included, yields nothing.
        switch (customizationRelationType)
        {
            case "AVTX_CUSTOMIZATION_RELATION_TYPE_CONTENT":
                // Takes each element type's first Diagram mapping in its ordered mappings and
                // drops element types that have none.
                var baseElementMappings = elementTypes.Select(x => x.OrderedMappings.FirstOrDefault(y => y.Type == ElementMappingType.Diagram)).ExcludeNullValues();

                if (baseElementMappings.IsEmpty())
                {
                    return Enumerable.Empty<ISelectableValue>();
                }

                var diagramTypes = baseElementMappings.Select(x => _context.Method.DiagramTypes.TryGetValue(x.EntityTypeString, out IDiagramType? type) ? type : null).ExcludeNullValues();

                if (diagramTypes.IsEmpty())
                {
                    return Enumerable.Empty<ISelectableValue>();
                }

                // Object types on those diagrams that are part of a release cycle are swapped for
                // the cycle's version type name before they are resolved back to element types.
                var relatedObjectTypes = diagramTypes
                    .SelectMany(x => MethodHelper.GetObjectItemTypes(_context.Method, x))
                    .OfType<IEntityType>().Select(x => _context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(x.Name, out var cycleElementType) == true
                                                        ? cycleElementType.VersionType
                                                        : x.Name)
                    .Select(x => _context.RuleSet.TryGetElementType(x, out var elementType) == true ? elementType : null).ExcludeNullValues();

                return relatedObjectTypes.OrderBy(x => x.GetLocalizedDisplayName(_context.Storage)).AsSelectable();
            case "AVTX_CUSTOMIZATION_RELATION_TYPE_CONNECTION":
                // This is the only place facetObject is assigned, which is why the code after the
                // switch is reached only from this case.
                if (!_context.Rules.Facets.TryGetValue(facet, out facetObject))
                {
                    return Enumerable.Empty<ISelectableValue>();
                }

                break;
            default:
                return Enumerable.Empty<ISelectableValue>();
        }

        // Creates a viewer-role token for the facet, narrowed by the filters of each element
        // type's primary mapped entity type.
        if (!ContextToken.TryCreateDetailViewContextToken(
            ContextToken.CreateContextToken(facetObject, _context, Role.Viewer), elementTypes.SelectMany(x => MethodHelper.GetFilters(x.GetPrimaryMappedEntityType(_context))), out var token))
        {
            return Enumerable.Empty<ISelectableValue>();
        }

        // Keeps only properties whose group item is a related context, sorted by localized name
        // and keyed by the group item's key.
        return token.FacetView.DataSource.GetProperties(token).Where(x => x.GroupItem is RelatedContextBase).OrderBy(x => x.GetLocalizedDisplayName(_context.Storage)).AsSelectable(x => x.GroupItem.Key);
    }
}
