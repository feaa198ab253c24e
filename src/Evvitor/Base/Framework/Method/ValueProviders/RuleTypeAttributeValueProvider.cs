/*
 * Handles one attribute whose value is an item type name. Reading it returns the stored name, or
 * the item's current type when nothing is stored. Writing a different name retypes the item.
 * ChangeType finds the new item type and a structure-building shape for the diagram of the item's
 * first shape. Inside one storage transaction it then clears attributes the types do not share,
 * renames the item's type and replaces the shape type. SetValue returns those changes plus the
 * stored attribute, or nothing when any step finds no match.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provides value-handling for calculated type attribute
    /// </summary>
    public class RuleTypeAttributeValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// This is the only attribute type the provider reads or writes, and it is kept when
        /// attributes are cleared during a type change.
        /// </summary>
        const string ATTRIBUTE_TYPE_CHANGE_RULE = "ATX_CHANGE_RULE_TYPE";

        /// <inheritdoc />
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return true;
        }

        /// <inheritdoc />
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (context == null)
            {
                return null;
            }

            if (entity == null)
            {
                return null;
            }

            // Any other attribute type gives null rather than a stored value.
            if (type != ATTRIBUTE_TYPE_CHANGE_RULE)
            {
                return null;
            }

            if (!(entity is ItemProxy item))
            {
                return null;
            }

            var value = StorageUtility.GetAttributeValue<string>(item.OriginItem, ATTRIBUTE_TYPE_CHANGE_RULE, CultureInfo.InvariantCulture);

            // When nothing is stored, the item's current type name is reported, which is why
            // IsEmpty can always return false.
            return value ?? entity.Type;
        }

        /// <inheritdoc />
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <inheritdoc />
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            if (context == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (entity == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (type != ATTRIBUTE_TYPE_CHANGE_RULE)
            {
                return Enumerable.Empty<IStorable>();
            }

            // A null value changes nothing and is never stored.
            if (value == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            var existingValue = StorageUtility.GetAttributeValue(entity, ATTRIBUTE_TYPE_CHANGE_RULE, CultureInfo.InvariantCulture);

            if (existingValue == value)
            {
                return Enumerable.Empty<IStorable>();
            }

            if (!(entity is ItemProxy item))
            {
                return Enumerable.Empty<IStorable>();
            }

            // An empty result means the item was not retyped, and in that case the attribute
            // itself is not stored either. Example: a name missing from the method's item types
            // gives an empty result and no changes.
            var changeNotPossibilities = ChangeType(context, item, value.ToString());

            if (changeNotPossibilities.IsEmpty<IStorable>())
            {
                return Enumerable.Empty<IStorable>();
            }

            List<IStorable> result = new List<IStorable>();
            result.AddRange(changeNotPossibilities);
            // The attribute is stored in the invariant culture and added after the item and shape
            // changes.
            result.AddRange(item.OriginItem.SetAttributeValue(ATTRIBUTE_TYPE_CHANGE_RULE, CultureInfo.InvariantCulture, value));

            return result;
        }

        private IEnumerable<IStorable> ChangeType(IContext context, IItem existingItem, string newValue)
        {

            if (string.IsNullOrEmpty(newValue))
            {
                return Enumerable.Empty<IStorable>();
            }

            // The new value must name an item type of the current method.
            if (!context.Method.ItemTypes.TryGetValue(newValue, out var itemType))
            {
                return Enumerable.Empty<IStorable>();
            }

            // Only the item's first shape is considered, so an item without shapes cannot be
            // retyped.
            var existingShape = existingItem.GetShapes().FirstOrDefault();
            if (existingShape == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            // The new type must have a mapping for that shape's diagram type.
            if (!itemType.DiagramMappings.TryGetValue(existingShape.Diagram.Type, out var mapping))
            {
                return Enumerable.Empty<IStorable>();
            }

            // The first shape in mapping order that is both available in modelling and
            // structure-building becomes the new shape type.
            var selectedShape = mapping.OrderedShapes.FirstOrDefault(s => s.IsAvailableInModelling && s.IsStructureBuilding);
            if (selectedShape == null)
            {
                return Enumerable.Empty<IStorable>();
            }

            // Clearing attributes, renaming the type and updating the shape share one transaction.
            // An exception before Commit leaves the scope uncommitted.
            using (TransactionScope transaction = new TransactionScope(context.Storage))
            {
                RemoveNonAllowedAttributes(context, existingItem, itemType);

                // This must follow RemoveNonAllowedAttributes, which finds the old item type from
                // the item's current type.
                existingItem.Type = itemType.Name;

                List<IStorable> result = new List<IStorable> { existingItem };

                existingShape.Type = selectedShape.Key;
                // The shape is refreshed from its new shape type and returned with the item.
                MethodHelper.SetShapeFromShapeType(context.Method, existingShape);
                result.Add(existingShape);

                transaction.Commit();

                return result;
            }

        }

        /// <summary>
        /// Clears values of attributes that the old item type has but the allowed set lacks. The
        /// allowed set belongs to the first type in the old hierarchy that also appears in the new
        /// hierarchy and resolves in the method. Calculated attributes and the rule-type attribute
        /// are kept. Example: old hierarchy A, B, C and new hierarchy D, B, C use B's attributes,
        /// so an attribute defined only on A is set to null.
        /// </summary>
        private void RemoveNonAllowedAttributes(IContext context, IItem existingItem, IItemType newItemType)
        {
            var cultures = context.Storage.GetDataCultures().ToList();

            var existingItemType = MethodHelper.GetItemType(context.Method, existingItem);

            if (existingItemType == null)
            {
                return;
            }

            var existingAttributes = existingItemType.AttributeTypes;
            // The allowed set starts empty, and if no shared type resolves, nothing is cleared.
            var newAttributes = new Dictionary<string, IAttributeType>().AsReadOnly();

            var commonInheritances = existingItemType.InheritanceHierarchy.Where(itemTypeName => newItemType.InheritanceHierarchy.Contains(itemTypeName));
            foreach (var inheritance in commonInheritances)
            {
                var item = MethodHelper.GetItemType(context.Method, inheritance);
                if (item != null)
                {
                    newAttributes = item.AttributeTypes;
                    break;
                }
            }

            if (newAttributes.IsEmpty())
            {
                return;
            }

            foreach (var attribute in existingAttributes)
            {
                if (!attribute.Value.IsPotentiallyCalculated
                  && attribute.Key != ATTRIBUTE_TYPE_CHANGE_RULE
                  && !newAttributes.ContainsKey(attribute.Key))
                {
                    // An invariant-culture attribute is cleared once, and any other attribute is
                    // cleared once for each data culture of the storage.
                    if (attribute.Value.IsInvariantCulture)
                    {
                        existingItem.SetAttributeValue(attribute.Key, CultureInfo.InvariantCulture, null);
                    }
                    else
                    {
                        foreach (var cultureInfo in cultures)
                        {
                            existingItem.SetAttributeValue(attribute.Key, cultureInfo, null);
                        }
                    }
                }
            }
        }
    }
}
