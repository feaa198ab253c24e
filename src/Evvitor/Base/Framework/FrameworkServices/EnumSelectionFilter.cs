/*
 * Turns the member names of an enum type into selectable values for an attribute. Both selection
 * methods rebuild the list from the enum's names on each call and ignore the entity and the base
 * selection, so every name is offered. Keys and names are the plain member names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public abstract class EnumSelectionFilter<TEnum> : IAttributeSelectionFilter where TEnum : struct, IConvertible
    {
        /// <summary>
        /// The struct, IConvertible constraint does not limit TEnum to enums, so the check happens
        /// when an instance is constructed.
        /// </summary>
        public EnumSelectionFilter()
        {
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }
        }

        public bool IsNullable { get { return true; } }

        private static Dictionary<string, ISelectableValue> GetEnumValues()
        {
            var selectables = Enum.GetNames(typeof(TEnum)).
                Select(v => new EnumSelectable(v)).OfType<ISelectableValue>();

            return selectables.ToDictionary(v => v.Key);
        }

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return GetEnumValues().AsReadOnly();
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // Sorted by name, so declaration order and numeric values play no role.
            return GetEnumValues().Values.OrderBy(x => x.Name);
        }

        /// <summary>
        /// Wraps one member name. Its text key is the name prefixed with "Enum.", and license,
        /// symbol and sort order stay unset.
        /// </summary>
        private class EnumSelectable : ISelectableValue, IEquatable<ISelectableValue>
        {
            internal EnumSelectable(string name)
            {
                RequiredLicense = null;
                Symbol = null;
                SortOrder = 0;

                if (!string.IsNullOrWhiteSpace(name))
                {
                    Name = name;
                    TextKey = "Enum." + name;
                }
                else
                {
                    Name = string.Empty;
                    TextKey = string.Empty;
                }
            }

            public string Key { get { return Name; } }

            public string Name { get; private set; }

            public string RequiredLicense { get; private set; }

            public int SortOrder { get; set; }

            public IAttributeSymbol Symbol { get; private set; }

            public string TextKey { get; private set; }

            /// <summary>
            /// Equality holds only against another EnumSelectable with the same name, so a
            /// different ISelectableValue with an equal key compares unequal. GetHashCode uses the
            /// same name to stay consistent with this.
            /// </summary>
            public bool Equals(ISelectableValue other)
            {
                var enumItem = other as EnumSelectable;

                return enumItem != null && Name.Equals(enumItem.Name);
            }

            public override bool Equals(object obj)
            {
                var selectableValue = obj as ISelectableValue;

                return selectableValue != null && Equals(selectableValue);
            }

            public override int GetHashCode()
            {
                return Name.GetHashCode();
            }
        }
    }
}
