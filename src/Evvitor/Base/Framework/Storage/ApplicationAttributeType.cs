/*
 * Describes an attribute that lives in application storage by capturing its name, .NET type,
 * numeric and text limits, precision, copy behaviour and optional fixed value list at
 * construction, then exposing them through IAttributeType. Most other interface members return
 * fixed answers: no selectable values, no symbols, no required license, an empty format string and
 * sort order zero. The data type is either the one passed in or, when that is Unknown, inferred
 * from the system type. FromAllowedValues maps an incoming value onto the allowed list, matching
 * strings by their text form.
 */
using Evvitor.Base.Framework.Method;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evvitor.Base.Framework.Storage
{
    public class ApplicationAttributeType : IAttributeType
    {
        private readonly AttributeDataType _definedDataType;

        internal ApplicationAttributeType(string attributeType, Type type,
                                          IEnumerable allowedValues = null,
                                          float lowerLimit = 0.0f,
                                          float upperLimit = 0.0f,
                                          int maxTextLength = int.MaxValue,
                                          int precision = 4,
                                          AttributeCopyMode copyFlag = AttributeCopyMode.Allways,
                                          AttributeDataType dataType = AttributeDataType.Unknown,
                                          bool searchable = false,
                                          bool isCopyable = false)
        {
            Name = attributeType;
            SystemType = type;
            // A null list becomes an empty read-only collection, so AllowedValues is never null;
            // ToList copies the items, so later changes to the source enumerable are not seen
            // here.
            if (allowedValues != null)
            {
                AllowedValues = new ReadOnlyCollection<object>(allowedValues.Cast<object>().ToList());
            }
            else
            {
                AllowedValues = new ReadOnlyCollection<object>(Enumerable.Empty<object>().ToList());
            }
            // Limits, text length and precision are stored as given without checks; by default
            // both limits are 0 and the text length is int.MaxValue.
            LowerLimit = lowerLimit;
            UpperLimit = upperLimit;
            MaximumTextLength = maxTextLength;
            Precision = precision;
            Searchable = searchable;
            CopyMode = copyFlag;
            IsCopyable = isCopyable;
            _definedDataType = dataType;
        }
        #region Implementation of IAttributeType

        public ReadOnlyCollection<object> AllowedValues { get; }

        /// <summary>
        /// A new empty dictionary is built on every read, so the selectable-value members below
        /// (ordered names, SelectableValues, CompleteSelectableValues) always come out empty.
        /// </summary>
        public ReadOnlyDictionary<string, ISelectableValue> AllSelectableValues
            => new ReadOnlyDictionary<string, ISelectableValue>(new Dictionary<string, ISelectableValue>());

        public AttributeCopyMode CopyMode { get; private set; }

        /// <summary>
        /// Marks the application attributes that are copied together with their entity.
        /// </summary>
        public bool IsCopyable { get; }

        /// <summary>
        /// Gets the data type of the attribute.
        /// </summary>
        public AttributeDataType DataType
        {
            get
            {
                // An explicit data type from the constructor wins; only Unknown falls through to
                // inference from SystemType, e.g. typeof(long) yields Integer, while
                // typeof(decimal) matches no branch and stays Unknown.
                if (_definedDataType != AttributeDataType.Unknown)
                {
                    return _definedDataType;
                }

                // Strings map to MultiLineText, not a single-line kind, unless a data type was
                // passed explicitly.
                if (SystemType == typeof(string))
                {
                    return AttributeDataType.MultiLineText;
                }
                if (SystemType == typeof(int) || SystemType == typeof(long) || SystemType == typeof(short))
                {
                    return AttributeDataType.Integer;
                }
                if (SystemType == typeof(float) || SystemType == typeof(double))
                {
                    return AttributeDataType.Float;
                }
                if (SystemType == typeof(bool))
                {
                    return AttributeDataType.Boolean;
                }
                if (SystemType == typeof(DateTime))
                {
                    return AttributeDataType.Timestamp;
                }
                if (SystemType == typeof(TimeSpan))
                {
                    return AttributeDataType.Timespan;
                }

                return AttributeDataType.Unknown;
            }
        }

        public bool EditableInReleasedStateGroup => true;

        public bool IsPotentiallyCalculated => false;

        public bool IsInvariantCulture => true;

        public bool IsHiddenable => false;

        /// <summary>
        /// Key is the same string as Name, so the storage name also serves as the identifier.
        /// </summary>
        public string Key => Name;

        /// <summary>
        /// Gets the lower limit of the attribute.
        /// </summary>
        public float LowerLimit { get; private set; }

        /// <summary>
        /// Gets the maximum text length.
        /// </summary>
        public int MaximumTextLength { get; private set; }

        /// <summary>
        /// Gets the name of the attributeType. This name is also used in the data storage
        /// to store the data of this attribute.
        /// </summary>
        public string Name { get; private set; }

        public ReadOnlyCollection<string> OrderedSelectableValueNames
            => new ReadOnlyCollection<string>(AllSelectableValues.Keys.Select((x) => x.ToString()).ToList());

        /// <summary>
        /// Gets the precision.
        /// </summary>
        public int Precision { get; private set; }

        public string RequiredLicense => string.Empty;

        /// <summary>
        /// Gets a value indicating whether the values are searchable.
        /// </summary>
        public bool Searchable { get; private set; }

        public int SortOrder => 0;

        public SymbolRef[] Symbols => new SymbolRef[0];

        public Type SystemType { get; }

        public SystemValue SystemValue => null;

        /// <summary>
        /// The text key is derived from the name, e.g. a Name of "Width" gives
        /// "ApplicationAttributeType.Width".
        /// </summary>
        public string TextKey => $"ApplicationAttributeType.{Name}";

        /// <summary>
        /// Gets the upper limit of the attribute.
        /// </summary>
        public float UpperLimit { get; private set; }

        public bool UpdateDisabled => false;

        public IEnumerable<ISelectableValue> SelectableValues(IEntity entity)
            => AllSelectableValues.Values;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelectableValues(IEntityType entityType, IEntity entity)
            => AllSelectableValues;

        /// <summary>
        /// Returns the value itself when AllowedValues contains it by default equality; otherwise a
        /// string matches the first allowed value whose ToString is exactly equal, case included,
        /// e.g. "3" finds the int 3. An unmatched string, or any non-string value not in the list,
        /// yields null, and with an empty list every call yields null.
        /// </summary>
        public object FromAllowedValues(object value)
        {
            if (AllowedValues.Contains(value))
            {
                return value;
            }

            if (value is string)
            {
                return AllowedValues.FirstOrDefault((x) => x.ToString() == (string)value);
            }

            return null;
        }

        public string GetLocalizedFormatString(System.Globalization.CultureInfo culture) => string.Empty;

        public IAttributeSymbol GetSymbol(IAttribute attribute) => null;

        #endregion
    }
}
