/*
 * Describes an attribute whose definition comes from a stored item rather than from the method.
 * The constructor reads the item's ATX_VALUEFIELD attribute, resolves it to a base attribute type
 * in the method, and throws if the storage, method, base type or registered item type is missing.
 * Most descriptive members then delegate to that base type, with fixed fallbacks when it is null.
 * Selectable values, symbols and format strings are left empty or null. Default values are read
 * from the intermediary item when one was given, otherwise from the defining item itself.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    /// <summary>
    /// The dynamic attribute type for validation of <see cref="ItemProxy"/>'s attributes
    /// </summary>
    internal class DynamicAttributeType : IAttributeType
    {
        /// <summary>
        /// Item that defines this attribute; the constructor rejects null, so it is always set.
        /// </summary>
        private IItem _dynamicAttributeItem;
        /// <summary>
        /// Optional item whose attribute, named after this type, supplies the default value.
        /// </summary>
        private IItem _intermediaryItem;

        public DynamicAttributeType(IItem dynamicAttributeItem, IItem intermediaryItem = null)
        {
            if (dynamicAttributeItem == null)
            {
                throw new ParameterException(nameof(dynamicAttributeItem), ".ctor");
            }

            _dynamicAttributeItem = dynamicAttributeItem;
            _intermediaryItem = intermediaryItem;

            // The value field names the method attribute type that gives this dynamic type its
            // data type, limits and culture handling.
            var valueField = StorageUtility.GetAttributeValue<string>(dynamicAttributeItem, "ATX_VALUEFIELD", null);
            var storage = dynamicAttributeItem.Storage;
            if (storage == null)
            {
                throw new System.NullReferenceException("The storage of the dynamic attribute item is null.");
            }
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            if (method == null)
            {
                throw new System.NullReferenceException("The method of the storage of the dynamic attribute item is null.");
            }
            if (!method.TryGetAttributeType(valueField, out var baseType))
            {
                throw new ApplicationLayerStorage.MethodValidationException("The value attribute type \"{0}\" could not be found in the method.");
            }
            // The item's type must be registered as a dynamic attribute item type, otherwise
            // construction stops.
            if (!method.DynamicAttributeItemTypes.ContainsKey(dynamicAttributeItem.Type))
            {
                throw new ApplicationLayerStorage.MethodValidationException("The dynamic attribute item type \"{0}\" could not be found in the dynamic attribute item types (method).");
            }

            BaseType = baseType;
            // Key returns this same name.
            Name = StorageAttributes.GetDynamicAttributeTypeName(dynamicAttributeItem);
            // The required license is taken from the item type of the defining item.
            RequiredLicense = method.GetItemType(dynamicAttributeItem).RequiredLicense;

            // Set to an empty dictionary here and never filled, so no selectable values are
            // offered.
            AllSelectableValues = new ReadOnlyDictionary<string, ISelectableValue>(new System.Collections.Generic.Dictionary<string, ISelectableValue>());
        }

        public ReadOnlyDictionary<string, ISelectableValue> AllSelectableValues { get; private set; }

        public IAttributeType BaseType { get; private set; }
        
        /// <summary>
        /// Without a base type the data type is reported as Unknown, and the limit members below
        /// fall back to 0, 0 and positive infinity.
        /// </summary>
        public AttributeDataType DataType => BaseType == null ? AttributeDataType.Unknown : BaseType.DataType;
        
        public bool EditableInReleasedStateGroup { get; }
        
        public bool IsHiddenable => false;

        public bool IsInvariantCulture => BaseType != null && BaseType.IsInvariantCulture;

        public bool IsPotentiallyCalculated => BaseType.IsPotentiallyCalculated;

        public string Key => Name;

        public float LowerLimit => BaseType == null ? 0 : BaseType.LowerLimit;

        public int MaximumTextLength => BaseType == null ? 0 : BaseType.MaximumTextLength;

        public string Name { get; private set; }

        public ReadOnlyCollection<string> OrderedSelectableValueNames { get; private set; }
        
        public int Precision => BaseType?.Precision ?? 4; // default precision needed in case valueField attribute was deleted
        
        public string RequiredLicense { get; private set; }

        public bool Searchable => false;

        public int SortOrder { get; private set; }

        public SymbolRef[] Symbols { get; private set; }

        public SystemValue SystemValue => BaseType == null ? null : BaseType.SystemValue;

        public string TextKey => BaseType == null ? null : BaseType.TextKey;
        public bool UpdateDisabled => BaseType.UpdateDisabled;

        public float UpperLimit => BaseType == null ? float.PositiveInfinity : BaseType.UpperLimit;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelectableValues(IEntityType entityType, IEntity entity)
        {
            // SelectableValues yields nothing, so this returns an empty dictionary.
            return new ReadOnlyDictionary<string, ISelectableValue>(this.SelectableValues(entity).ToDictionary(x => x.Name));
        }
        
        public object GetDefaultValue(CultureInfo culture)
        {
            // With an intermediary item, the default is that item's attribute whose type matches
            // Name, read in the given culture.
            if (_intermediaryItem != null)
            {
                return StorageUtility.GetAttributeValue(_intermediaryItem, Name, culture);
            }
            else
            {
                // Otherwise the default is the defining item's own attribute named after the base
                // type.
                return StorageUtility.GetAttributeValue(_dynamicAttributeItem, BaseType.Name, culture);
            }
        }

        public string GetLocalizedFormatString(CultureInfo culture)
        {
            return "";
        }

        public IAttributeSymbol GetSymbol(IAttribute attribute)
        {
            return null;
        }

        public System.Collections.Generic.IEnumerable<ISelectableValue> SelectableValues(IEntity entity)
        {
            return System.Linq.Enumerable.Empty<ISelectableValue>();
        }
    }
}
