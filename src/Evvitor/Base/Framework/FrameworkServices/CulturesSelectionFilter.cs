/*
 * Supplies the selectable values for a culture attribute: every culture known to ExternalServices,
 * one per LCID, keyed by the LCID text. Both selection methods ignore their base input and rebuild
 * the list on each call.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CulturesSelectionFilter : IAttributeSelectionFilter
    {
        public bool IsNullable => true;

        /// <summary>
        /// Ordering before grouping matters because GroupBy keeps source order. Without the
        /// grouping, ToDictionary would throw on a repeated LCID key.
        /// </summary>
        private static Dictionary<string, ISelectableValue> GetAllCultureSelectables()
        {
            // Cultures sharing an LCID are reduced to the first by English name, as the key is the
            // LCID text.
            return ExternalServices.GetAllCultures().OrderBy(c => c.EnglishName).GroupBy(c => c.LCID).Select(g => g.First()).ToDictionary(key => $"{key.LCID}", value => (ISelectableValue)new CultureSelectable(value));
        }

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return new ReadOnlyDictionary<string, ISelectableValue>(GetAllCultureSelectables());
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // Values are sorted by TextKey, which begins with the English name, as in "English
            // (United States): 1033".
            return GetAllCultureSelectables().Values.OrderBy(x => x.TextKey);
        }

        private class CultureSelectable : ISelectableValue
        {
            internal CultureSelectable(CultureInfo cultureInfo)
            {
                RequiredLicense = null;
                Symbol = null;
                SortOrder = 0;

                // A null culture yields an empty Name and TextKey, so its Key is the empty string.
                if (cultureInfo != null)
                {
                    Name = $"{cultureInfo.LCID}";
                    TextKey = $"{cultureInfo.EnglishName}: {cultureInfo.LCID}";
                }
                else
                {
                    Name = string.Empty;
                    TextKey = string.Empty;
                }
            }

            /// <summary>
            /// Key mirrors Name, so the dictionary key and the selectable key are the same LCID
            /// text.
            /// </summary>
            public string Key => Name;

            public string Name { get; private set; }

            public string RequiredLicense { get; private set; }

            public int SortOrder { get; set; }

            public IAttributeSymbol Symbol { get; private set; }

            public string TextKey { get; private set; }

            /// <summary>
            /// Equality and the hash code rest on Name alone. A value of another ISelectableValue
            /// type is never equal, even through Equals(object), which forwards here.
            /// </summary>
            public bool Equals(ISelectableValue other)
            {
                if (!(other is CultureSelectable cultureSelectable))
                {
                    return false;
                }

                return Name.Equals(cultureSelectable.Name);
            }

            public override bool Equals(object obj)
            {
                if (!(obj is ISelectableValue selectableValue))
                {
                    return false;
                }

                return Equals(selectableValue);
            }

            public override int GetHashCode()
            {
                return Name.GetHashCode();
            }
        }
    }
}
