/*
 * Builds the list of attribute types offered in a selection field, narrowed by configured data
 * types and kinds and, optionally, by the element types chosen in another attribute of the same
 * entity. The constructor reads the settings once into fields. FilterSelection then takes one of
 * several paths depending on those settings and the entity's current choice. Every non-empty
 * result passes through ToOrderedSelectionValuesWithExistingAsFallback, which adds the entity's
 * existing value when it is missing, wraps each key as a selectable value and sorts the list by
 * localized display name.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;
    using Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Defines the element type filter which is based on the element type selection of the already selected element types.
    /// </summary>
    /// <seealso cref="IAttributeSelectionFilter"/>
    public class AttributeTypeSelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// When true, an empty element type choice offers every matching attribute type found on
        /// eligible business element types, instead of nothing.
        /// </summary>
        private readonly bool _allAttributeTypesIfNoElementTypeSelected;
        /// <summary>
        /// An empty set means no data type restriction; the same holds for _kindType.
        /// </summary>
        private readonly HashSet<AttributeDataType> _attributeDataType;
        private readonly IContext _context;
        private readonly HashSet<KindType> _kindType;
        /// <summary>
        /// Name of the entity attribute holding the chosen element types; null means no such
        /// attribute is configured.
        /// </summary>
        private readonly string _selectedElementTypeAttribute;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttributeTypeSelectionFilter"/> class.
        /// Configuration sample of settings:
        /// <ConfigurationFilter filterName="AttributeTypeSelection">
        ///     <KeyValueSetting key="SelectedElementTypeAttribute" value="SelectionAttribute"/>
        ///     <KeyValueSetting key="AttributeDataType" value="DdlName"/>
        ///     <KeyValueSetting key="AttributeDataType" value="DdlValue"/>
        ///     <KeyValueSetting key="KindType" value="Property"/>
        ///     <KeyValueSetting key="KindType" value="ValueRange"/>
        ///     <KeyValueSetting key="AllAttributeTypesIfNoElementTypeSelected" value="true"/>
        /// </ConfigurationFilter>
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        public AttributeTypeSelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context;
            // A missing SelectedElementTypeAttribute setting leaves this null, which sends
            // FilterSelection down the unrestricted path.
            _selectedElementTypeAttribute = settings.TryGetValue("SelectedElementTypeAttribute", out var o) ? o.Value : null;
            _attributeDataType = settings.TryGetValue("AttributeDataType", out o) ? o.ValuesToEnum<AttributeDataType>() : new HashSet<AttributeDataType>();
            _kindType = settings.TryGetValue("KindType", out o) ? o.ValuesToEnum<KindType>() : new HashSet<KindType>();
            // Defaults to false when the setting is absent.
            _allAttributeTypesIfNoElementTypeSelected = settings.TryGetValue("AllAttributeTypesIfNoElementTypeSelected", out o) && o.ValueToBool();
        }

        /// <inheritdoc />
        public bool IsNullable => true;

        /// <inheritdoc />
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            // No entries are added; the base dictionary is returned unchanged.
            return baseDictionary;
        }

        /// <inheritdoc />
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            if (string.IsNullOrWhiteSpace(_selectedElementTypeAttribute))
            {
                // With no selection attribute configured, every attribute type in the method is
                // offered, narrowed by data type only, since IAttributeType carries no kind to
                // test.
                return ToOrderedSelectionValuesWithExistingAsFallback(FilterAttributeTypes(_context, _context.Method.AttributeTypes?.Values.CheckNull()).Select(x => x.Key), entity, type);
            }

            // If the configured attribute is not defined in the method, no candidates are offered
            // and only the existing-value fallback can appear.
            if (!_context.Method.AttributeTypes.TryGetValue(_selectedElementTypeAttribute, out var selectedAttributeType))
            {
                return ToOrderedSelectionValuesWithExistingAsFallback(null, entity, type);
            }

            // A multi-selection attribute is read as a string array; any other type is read as one
            // string and wrapped, so a stored value "X" becomes ["X"].
            var selectedElementTypes = selectedAttributeType.DataType == AttributeDataType.MultiSelectionValue
                ? entity.GetAttributeValue<string[]>(_selectedElementTypeAttribute)
                : entity.GetAttributeValue<string>(_selectedElementTypeAttribute).YieldThis().ToArray();

            if (selectedElementTypes.IsEmpty())
            {
                if (_allAttributeTypesIfNoElementTypeSelected)
                {
                    // The data type filter is applied first, so an empty result here returns
                    // nothing at all, with no existing-value fallback.
                    var selected = FilterAttributeTypes(_context, _context.Method.AttributeTypes?.Values.CheckNull()).Select(x => x.Key);
                    if (selected.IsEmpty())
                    {
                        return Enumerable.Empty<ISelectableValue>();
                    }

                    var attributeTypes = new List<AttributeTypeRef>();
                    // An element type is eligible when its facet kind is Business and its primary
                    // entity type is either not found as an item type or has a default kind other
                    // than ElementContainer or VersionContainer.
                    var eligibleElementTypes = _context.RuleSet.ElementTypes.Values
                        .Where(e => (!_context.Method.TryFindItemType(e.PrimaryMapping.EntityTypeString, out var itemType) || !itemType.DefaultKind.In(ItemKind.ElementContainer, ItemKind.VersionContainer)) && e.FacetType.Kind.In(FacetTypeKind.Business));
                    var eligibleEntityTypes = eligibleElementTypes.Select(e => e.GetPrimaryMappedEntityType(_context)).ExcludeNullValues().ToList();
                    // Collects the attribute references of every eligible entity type, which forms
                    // a union that may contain duplicates.
                    eligibleEntityTypes.ForEach(t => attributeTypes.AddRange(t.OrderedAttributeTypes));

                    // Keeps the data-type matches that also occur on at least one eligible entity
                    // type and pass the data type and kind filters.
                    return ToOrderedSelectionValuesWithExistingAsFallback(selected.Intersect(FilterAttributeTypeRefs(_context, attributeTypes).Select(a => a.Key)), entity, type);
                }

                // When the flag is off, an empty choice yields an empty list, again without the
                // existing-value fallback.
                return Enumerable.Empty<ISelectableValue>();
            }

            var elementTypes = _context.RuleSet.ElementTypes.TryGetValues(selectedElementTypes.CheckNull());

            var entityTypes = elementTypes.Select(e => e.GetPrimaryMappedEntityType(_context)).ExcludeNullValues().ToList();
            // If no chosen element type maps to an entity type, only the existing-value fallback
            // remains.
            if (entityTypes.IsEmpty())
            {
                return ToOrderedSelectionValuesWithExistingAsFallback(null, entity, type);
            }

            // Starts from all data-type matches and intersects once per entity type, so only
            // attribute types shared by every chosen entity type remain. For example, a type with
            // {a,b,c} and another with {b,c,d} leave {b,c}.
            var attributeTypeRefs = FilterAttributeTypes(_context, _context.Method.AttributeTypes.Values).Select(x => x.Key);
            entityTypes.ForEach(t =>
            {
                attributeTypeRefs = attributeTypeRefs.Intersect(FilterAttributeTypeRefs(_context, t.OrderedAttributeTypes).Select(a => a.Key));
            });

            return ToOrderedSelectionValuesWithExistingAsFallback(attributeTypeRefs, entity, type);
        }

        /// <summary>
        /// Filters the attribute types and attribute type references.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="attributeTypeRefs">The attribute type references.</param>
        /// <returns>The filtered selectable value enumeration.</returns>
        /// <remarks>Can be overridden in derived classes to provide more specific filtering of the attribute types.</remarks>
        protected virtual IEnumerable<AttributeTypeRef> FilterAttributeTypeRefs(IContext context, IEnumerable<AttributeTypeRef> attributeTypeRefs)
        {
            // Both conditions must hold, and an empty set switches its condition off. A reference
            // whose key is unknown to the method fails whenever a data type filter is set.
            return attributeTypeRefs.Where(t =>
                (_attributeDataType.IsEmpty() || context.Method.TryGetAttributeType(t.Key, out var attributeType) && attributeType.DataType.In(_attributeDataType)) &&
                (_kindType.IsEmpty() || _kindType.Contains(t.Kind)));
        }

        /// <summary>
        /// Filters the attribute types.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="attributeTypes">The attribute types.</param>
        /// <returns>The filtered selectable value enumeration.</returns>
        /// <remarks>Can be overridden in derived classes to provide more specific filtering of the attribute types.</remarks>
        protected virtual IEnumerable<IAttributeType> FilterAttributeTypes(IContext context, IEnumerable<IAttributeType> attributeTypes)
        {
            // Only data types are checked here; kinds exist only on AttributeTypeRef and are
            // filtered in FilterAttributeTypeRefs.
            return attributeTypes.Where(t => _attributeDataType.IsEmpty() || t.DataType.In(_attributeDataType));
        }

        private IEnumerable<ISelectableValue> ToOrderedSelectionValuesWithExistingAsFallback(IEnumerable<string> attributeTypes, IEntity entity, string type)
        {
            // A null candidate list is allowed; the entity's current value for type is appended
            // when it is not already in the list.
            return attributeTypes.CheckNull().AddExistingValueIfNotContained(entity, type).Select(x =>
            {
                // A key with no matching attribute type in the method becomes a plain localized
                // selectable that uses the key itself as text.
                if (!_context.Method.TryGetAttributeType(x, out var attributeType))
                {
                    return MethodHelper.AsLocalizedSelectable(x, v => v, (v, c) => v);
                }

                ISelectableValue value = new AttributeTypeSelectableValue(_context.Method, _context.Storage, attributeType);
                return value;
            }).OrderBy(s =>
                s.GetLocalizedDisplayName(entity.Storage));
        }

        /// <summary>
        /// Wraps an attribute type as a selectable value whose display text is its localized name
        /// followed by its key in parentheses, for example a display name D with key K shows as "D
        /// (K)".
        /// </summary>
        private class AttributeTypeSelectableValue : ISelectableValue
        {
            private readonly IAttributeType _attributeType;
            private readonly IMethod _method;
            private readonly IStorage _storage;

            public AttributeTypeSelectableValue(IMethod method, IStorage storage, IAttributeType attributeType)
            {
                _attributeType = attributeType;
                _method = method;
                _storage = storage;
            }

            /// <summary>
            /// The key is the attribute type's Name, while the display text in GetDisplayName shows
            /// its Key.
            /// </summary>
            public string Key => Name;

            public string Name => _attributeType.Name;

            public string RequiredLicense => _attributeType.RequiredLicense;

            public int SortOrder => 0;

            public IAttributeSymbol Symbol => null;

            public string TextKey => _attributeType.TextKey;

            /// <inherits />
            public bool Equals(ISelectableValue other)
            {
                // Equal only to another instance of this wrapper whose Name matches under the
                // method's entry comparer; any other ISelectableValue with the same name is
                // unequal.
                return other != null && other is AttributeTypeSelectableValue && _method.MethodEntryComparer.Equals(Name, other.Name);
            }

            public string GetDisplayName(System.Globalization.CultureInfo culture)
            {
                return _attributeType.GetLocalizedDisplayName(_storage, culture) + " (" + _attributeType.Key + ")";
            }
        }
    }
}
