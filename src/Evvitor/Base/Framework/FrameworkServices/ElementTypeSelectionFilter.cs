/*
 * Offers rule-set element types as choices for an attribute. CompleteSelection builds a lookup of
 * every element type that passes FilterElementType. FilterSelection narrows the choices to the
 * element types of one facet, taken from the fixed Facet setting or read from another attribute of
 * the entity. Both share the settings read once in the constructor and sort by the
 * standard-variant localized display name.
 */
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
    internal class ElementTypeSelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// At least one of Facet or SelectedFacetAttribute must be non-empty, otherwise
        /// construction fails. An absent ExcludeContainers or SelectOnce keeps its value of false.
        /// </summary>
        public ElementTypeSelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context;

            _selectedFacetAttribute = settings.TryGetValue("SelectedFacetAttribute", out var value)
                ? value.Value : null;

            _facet = settings.TryGetValue("Facet", out value)
                ? value.Value : null;

            if (string.IsNullOrEmpty(_selectedFacetAttribute) &&
                string.IsNullOrEmpty(_facet))
            {
                throw new ArgumentException("Either of the settings 'SelectedFacetAttribute' or 'Facet' must be applied!");
            }

            // Left null when absent, which switches off the mapping check in FilterElementType.
            _requiredMappingType = settings.TryGetValue("RequiredMappingType", out value)
                ? value.GetValue<ElementMappingType?>()
                : null;

            _excludeContainers = settings.TryGetValue("ExcludeContainers", out value)
                ? value.ValueToBool() : _excludeContainers;

            _selectOnce = settings.TryGetValue("SelectOnce", out value)
                ? value.ValueToBool() : _selectOnce;
        }

        public virtual bool IsNullable { get { return true; } }

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // The entity, type and base dictionary are not used, so the result depends only on the
            // rule set and the settings.
            return _context.RuleSet.ElementTypes.Values
                .Where(FilterElementType)
                .OrderBy(e => e.GetLocalizedDisplayName(_context.Storage, variant: CultureVariant.Standard))
                .AsSelectable(e => e.Key, e => e.TextKey)
                .ToDictionary(s => s.Key)
                .AsReadOnly();
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // A configured Facet takes precedence over the attribute lookup. A null or unknown
            // facet key yields no choices.
            var facetKey = _facet ?? entity.GetAttributeValue<string>(_selectedFacetAttribute);

            if (facetKey == null || !_context.RuleSet.FacetTypes.TryGetValue(facetKey, out var ft))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var currentValue = entity.GetAttributeValue<string>(type);

            // With SelectOnce and a value already set, only the current element type is offered,
            // and FilterElementType is skipped. Otherwise the facet's types are filtered and
            // sorted, and a null key becomes an empty string.
            var selection = _selectOnce && currentValue != null
                ? ft.ElementTypes.Values
                    .Where(e => e.Key == currentValue)
                    .AsSelectable(e => e.Key, e => e.TextKey) ?? Enumerable.Empty<ISelectableValue>()
                : ft.ElementTypes.Values
                    .Where(FilterElementType)
                    .Select(e => (e.Key, e.GetLocalizedDisplayName(_context.Storage, variant: CultureVariant.Standard)))
                    .AsSelectable(e => e.Item1 ?? "", e => e.Item2)
                    .OrderBy(e => e.GetLocalizedDisplayName(_context.Storage, variant: CultureVariant.Standard)) ?? Enumerable.Empty<ISelectableValue>();

            return selection.GetAllUniqueSelectableValues();
        }

        /// <summary>
        /// A type passes when export is enabled, when a mapping of the required type exists (or
        /// none is required), and, with ExcludeContainers, when its primary mapping's item type is
        /// not an element or version container. A type whose item type cannot be found is kept.
        /// </summary>
        protected virtual bool FilterElementType(ElementType type)
        {
            return !type.IsExportDisabled
                && (_requiredMappingType == null || _requiredMappingType.In(type.Mappings.Values.Select(m => (ElementMappingType?)m.Type)))
                && (!_excludeContainers || !MethodHelper.TryFindItemType(_context.Method, type.PrimaryMapping.EntityTypeString, out var itemType) || !itemType.DefaultKind.In(ItemKind.ElementContainer, ItemKind.VersionContainer));
        }

        private readonly IContext _context;
        private readonly bool _excludeContainers = false;
        private readonly string _facet;
        private readonly ElementMappingType? _requiredMappingType;
        private readonly string _selectedFacetAttribute;
        private readonly bool _selectOnce;
    }
}
