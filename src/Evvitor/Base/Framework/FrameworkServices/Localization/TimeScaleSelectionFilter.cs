/*
 * Narrows a time-scale attribute's choices to at most three values that come directly before the
 * entity's primary time scale in the attribute type's value list. The constructor reads two
 * settings: the name of the attribute holding the primary value, and a list of forbidden
 * primary:other pairs. FilterSelection then drops any neighbour paired with the current primary.
 * When no primary is set or the attribute type is unknown, a single empty placeholder value is
 * returned instead.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Localization
{
    internal class TimeScaleSelectionFilter : IAttributeSelectionFilter
    {
        #region Fields
        /// <summary>
        /// Maps a primary key to the keys that may not be offered alongside it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _invalidCombinations;
        private readonly string _primaryTimeScaleAttribute;
        #endregion

        #region Constructors
        public TimeScaleSelectionFilter(SettingsBase settings)
        {
            _primaryTimeScaleAttribute = settings.TryGetValue("PrimaryTimeScaleAttribute", out KeyValueSetting setting)
              ? setting.Value : null;

            IEnumerable<string> invalidCombinations = (settings.TryGetValue("InvalidCombinations", out setting))
                ? setting.SplitValueToHashSet() : Enumerable.Empty<string>();
            _invalidCombinations = new Dictionary<string, List<string>>();
            foreach (var invalidCombination in invalidCombinations)
            {
                // Each entry is split on ':' and only its first and last parts are used: "A:B"
                // adds B under A, "A:X:B" also adds B under A, and an entry without a colon maps
                // to itself.
                var splitInvalidCombinations = invalidCombination.Split(':');
                if (!splitInvalidCombinations.IsEmpty())
                {
                    var mainKey = splitInvalidCombinations.First();
                    if (!_invalidCombinations.ContainsKey(mainKey))
                    {
                        _invalidCombinations[mainKey] = new List<string>();
                    }
                    _invalidCombinations[mainKey].Add(splitInvalidCombinations.Last());
                }

            }

        }


        #endregion

        #region Properties
        public bool IsNullable => true;
        #endregion

        #region Methods
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            string primaryTimeScale = StorageUtility.GetAttributeValue<string>(entity, _primaryTimeScaleAttribute);
            ISelectableValue empty = new SelectableValue();

            if (string.IsNullOrEmpty(primaryTimeScale) ||
                !StorageUtility.GetFromApplicationLayerStorage(entity.Storage,
                    als => als.Context.Method).AttributeTypes.TryGetValue(type, out IAttributeType attributeType))
            {
                return empty.YieldThis();
            }

            var allTimeScaleTypes = attributeType.AllSelectableValues.Values.ToList();
            // IndexOf yields -1 when the primary value is not among the keys, which makes every
            // index below negative and leaves the output empty.
            int timeScaleIndex = allTimeScaleTypes.Select(x => x.Key).ToList().IndexOf(primaryTimeScale);

            List<ISelectableValue> output = new List<ISelectableValue>();
            // Walks backwards from the primary: with the primary at index 4 the candidates are
            // indices 3, 2 and 1 in that order, and with the primary at index 1 only index 0
            // remains.
            for (int i = 1; i <= 3; i++)
            {
                if (timeScaleIndex - i < 0)
                { continue; }

                // A candidate is kept unless the primary has an entry whose list contains that
                // candidate's key.
                if (_invalidCombinations.IsEmpty() || !_invalidCombinations.ContainsKey(primaryTimeScale) || !_invalidCombinations[primaryTimeScale].Contains(allTimeScaleTypes[timeScaleIndex - i].Key) )
                { 
                    output.Add(allTimeScaleTypes[timeScaleIndex - i]);
                }
            }

            return output;
        }
        #endregion

        #region Inner Classes
        /// <summary>
        /// Placeholder returned when no primary time scale is available; every property is empty,
        /// null or zero.
        /// </summary>
        private class SelectableValue : ISelectableValue
        {
            #region Properties
            public string Key => string.Empty;
            public string Name => string.Empty;
            public string RequiredLicense => null;
            public int SortOrder => 0;
            public IAttributeSymbol Symbol => null;
            public string TextKey => string.Empty;
            #endregion

            #region Methods
            /// <summary>
            /// Never reports equality, not even with itself.
            /// </summary>
            public bool Equals(ISelectableValue other)
            {
                return false;
            }
            #endregion
        }
        #endregion
    }
}
