/*
 * Offers every region known to the installed cultures as a selectable attribute value, ignoring
 * whatever values the attribute type supplies. Both entry points rebuild the full set through
 * GetAllRegionSelectables. That method keys regions by region name and numbers them alphabetically
 * by English name, so SortOrder matches the order FilterSelection returns. Equality of the inner
 * selectable rests on the region name alone.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Localization
{
    public class RegionSelectionFilter : IAttributeSelectionFilter
    {
        #region Properties
        public bool IsNullable => true;
        #endregion

        #region Methods
        /// <summary>
        /// The base dictionary is ignored; a new set keyed by region name is built on each call.
        /// </summary>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return new ReadOnlyDictionary<string, ISelectableValue>(GetAllRegionSelectables());
        }

        /// <summary>
        /// The entity and base selection are ignored, so every call yields the complete region
        /// list.
        /// </summary>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            return GetAllRegionSelectables().Values.OrderBy(x => x.TextKey);
        }

        private Dictionary<string, ISelectableValue> GetAllRegionSelectables()
        {
            var output = new Dictionary<string, ISelectableValue>();

            foreach (CultureInfo culture in ExternalServices.GetAllCultures())
            {
                // Several cultures can map to the same region. Writing through the indexer keyed
                // by region.Name lets a later culture overwrite an earlier one instead of throwing
                // on a duplicate key, so each region appears once.
                RegionInfo region = new RegionInfo(culture.LCID);
                output[region.Name] = new RegionSelectable(region);
            }

            int sortOrder = 0;

            // SortOrder is assigned 0, 1, 2 and so on in English-name order; three regions sorting
            // as A, B, C get 0, 1 and 2. The Cast holds because only RegionSelectable instances
            // are added above.
            foreach (var selectable in output.Values.OrderBy(x => x.TextKey).Cast<RegionSelectable>())
            {
                selectable.SortOrder = sortOrder++;
            }

            return output;
        }
        #endregion

        #region Inner Classes
        private class RegionSelectable : ISelectableValue
        {
            #region Constructors
            internal RegionSelectable(RegionInfo regionInfo)
            {
                RequiredLicense = null;
                Symbol = null;
                SortOrder = 0;

                // A null region yields an empty Name and TextKey rather than an exception.
                if (regionInfo != null)
                {
                    Name = regionInfo.Name;
                    TextKey = regionInfo.EnglishName;
                }
                else
                {
                    Name = string.Empty;
                    TextKey = string.Empty;
                }
            }
            #endregion

            #region Properties
            public string Key => Name;
            public string Name { get; private set; }
            public string RequiredLicense {get; private set;}
            public int SortOrder { get; set; }
            public IAttributeSymbol Symbol { get; private set; }
            public string TextKey { get; private set; }
            #endregion

            #region Methods
            /// <summary>
            /// Two values match only when both are RegionSelectable with the same Name; any other
            /// ISelectableValue compares unequal.
            /// </summary>
            public bool Equals(ISelectableValue other)
            {
                RegionSelectable otherRegionSelectable = other as RegionSelectable;
                return otherRegionSelectable != null && Name.Equals(otherRegionSelectable.Name);
            }

            public override bool Equals(object obj)
            {
                ISelectableValue selectableValue = obj as ISelectableValue;
                return selectableValue != null && Equals(selectableValue);
            }

            /// <summary>
            /// The hash comes from Name alone, consistent with the Name-only equality.
            /// </summary>
            public override int GetHashCode()
            {
                return Name.GetHashCode();
            }
            #endregion
        }
        #endregion
    }
}
