using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Common logic of mass edit selection filter
    /// </summary>
    public class MassEditSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IAttributeType _attributeType;

        private readonly IContext _context;
        private readonly Dictionary<string, IAttributeSelectionFilter> _selectionValuesFilters = new Dictionary<string, IAttributeSelectionFilter>();

        /// <summary>
        /// Sentinel choice that resets the attribute on every edited entity. It is offered in mass
        /// edit only when every per-type filter is nullable.
        /// </summary>
        private sealed class MassEditResetSelectableValueAtAllEntities : ISelectableValue
        {
            public string Key => "MassEditResetSelectableValueAtAllEntitites";

            public string Name => Key;

            public string RequiredLicense => null;

            public int SortOrder => 0;

            public IAttributeSymbol Symbol => null;

            public string TextKey => "MassEditResetSelectableValueAtAllEntitites";

            public bool Equals(ISelectableValue other)
            {
                // Every instance compares equal to every other, so any number of sentinel copies
                // act as one choice.
                return other is MassEditResetSelectableValueAtAllEntities;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="settings">Settings should contain keys of:<br/>"AttributeType" for attribute type<br/>"EntityTypes" (separated by comma) for entity types</param>
        /// <param name="context">Evvitor context</param>
        public MassEditSelectionFilter(IContext context, AttributeSelectionFilterDefinition settings)
        {
            _context = context;
            // The attribute type is mandatory, while entity types are optional.
            if (!settings.TryGetValue("AttributeType", out KeyValueSetting attributeTypeSetting))
            {
                throw new InvalidOperationException("No attributeType given in MassEditSelectionFilter");
            }

            var attributeTypeName = attributeTypeSetting.GetValue<string>();
            _attributeType = MethodHelper.GetAttributeType(_context.Method, attributeTypeName);
            var entityTypeNames = settings.TryGetValue("EntityTypes", out KeyValueSetting entityTypesSetting)
                ? entityTypesSetting.SplitValueToHashSet()
                : null;
            // With no "EntityTypes" setting, no per-type filters are registered, so every entity
            // later falls back to all values of the attribute type.
            foreach (var entityTypeName in entityTypeNames.CheckNull())
            {
                var entityType = MethodHelper.FindEntityType(_context.Method, entityTypeName);
                if (entityType != null)
                {
                    _selectionValuesFilters.Add(entityTypeName, MethodHelper.GetSelectionFilter(_context.Method, entityType, _attributeType));
                }
                else
                {
                    // A null entry keeps an unknown type name registered but makes it use all
                    // values of the attribute type.
                    _selectionValuesFilters.Add(entityTypeName, null);
                }
            }
        }

        /// <summary>
        /// Defines whether the attribute can deserve no selection value.
        /// </summary>
        public bool IsNullable => _selectionValuesFilters.All(kvp => kvp.Value?.IsNullable ?? true);

        /// <summary>
        /// Complete selection dictionary based on Entity and Type. Typically this method checks if a given type is selectable and add it to dictionary.
        /// In contrast to FilterSelection method, this method has to add symbol for id-access.
        /// </summary>
        /// <param name="entityType">Target entity type.</param>
        /// <param name="entity">Target entity.</param>
        /// <param name="type">Attribute type name.</param>
        /// <param name="baseDictionary">Selection dictionary before filtering. This contains all selectable values evvitor could offer for the given entity and type.</param>
        /// <returns>A read only dictionary with selectable value objects.</returns>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        /// <summary>
        /// Filters the selection based on the given IEntity and type.
        /// </summary>
        /// <param name="entity">Target entity.</param>
        /// <param name="type">Attribute type name.</param>
        /// <param name="baseSelection">Collection of selectable values that could be assigned to the given attribute in the given entity type before filtering.</param>
        /// <returns>Collection of selectable values that could be assigned to the given attribute in the given entity type after filtering.</returns>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            if (entity == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // Only the mass edit proxy entity is intersected; any other entity gets the choices of
            // its own type.
            if (entity.Type != "OTX_MASS_EDIT")
            {
                return GetOriginSeletableValues(entity, type, baseSelection);
            }

            Dictionary<string, ISelectableValue> selectableValuesDict = new();
            if (IsNullable)
            {
                selectableValuesDict.Add("MassEditResetSelectableValueAtAllEntitites", new MassEditResetSelectableValueAtAllEntities());
            }

            var facet = _context.Rules.DetermineFacet(entity);
            var token = ContextToken.CreateContextToken(facet, _context);
            var selectionEntities = MassEditUtility.GetSelectionEntities(entity, token, out HashSet<IShape> selectedShapes);
            var editableEntities = MassEditUtility.GetEditableEntities(token, selectionEntities).Select(e => e.Item1).ToList();

            // With no editable entities, only the reset choice (if nullable) is returned.
            if (editableEntities.IsEmpty())
            {
                return selectableValuesDict.Values;
            }

            AddOriginSelectableValues(selectableValuesDict, editableEntities.First(), type, baseSelection, out Dictionary<string, ISelectableValue> sameSelectableValuesDict);

            // Only keys offered by every editable entity survive. For example, {A,B,C} then {B,C}
            // then {C,D} leaves {C}, while selectableValuesDict still holds A to D.
            var validKeys = new HashSet<string>(sameSelectableValuesDict.Select(s => s.Key));
            foreach (var editableEntity in editableEntities.Skip(1))
            {
                AddOriginSelectableValues(selectableValuesDict, editableEntity, type, baseSelection, out Dictionary<string, ISelectableValue> localSelectableValues);
                validKeys.RemoveWhere(k => !localSelectableValues.ContainsKey(k));
            }

            // Have to add in the end. No working on all entities is always possible.
            validKeys.Add("MassEditResetSelectableValueAtAllEntitites");
            // When the reset choice was never added because not all filters are nullable, this key
            // matches nothing and drops out.
            return selectableValuesDict.Values.Where(sv => validKeys.Contains(sv.Key));
        }

        private void AddOriginSelectableValues(Dictionary<string, ISelectableValue> selectableValues, IEntity editableEntity, string type, IEnumerable<ISelectableValue> baseSelection, out Dictionary<string, ISelectableValue> localSelectableValues)
        {
            // ToDictionary throws if a filter returns two values with the same key.
            localSelectableValues = GetOriginSeletableValues(editableEntity, type, baseSelection).ToDictionary(s => s.Key);
            foreach (var selectableValue in localSelectableValues.Values)
            {
                // On a key clash the value seen first, from the earliest entity, is kept.
                selectableValues.TryAdd(selectableValue.Key, selectableValue);
            }
        }

        private IEnumerable<ISelectableValue> GetOriginSeletableValues(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // A missing or null filter both fall back to the full value set of the attribute type.
            if (_selectionValuesFilters.TryGetValue(entity.Type, out IAttributeSelectionFilter filter) && filter != null)
            {
                return filter.FilterSelection(entity, type, baseSelection);
            }

            return _attributeType.AllSelectableValues.Values;
        }
    }
}
