/*
 * Offers every time zone known to the system as a selectable value, plus an empty entry meaning no
 * time zone. CompleteSelection and FilterSelection both ignore the base selection and rebuild the
 * list from TimeZoneInfo.GetSystemTimeZones on each call. Entries are keyed by time zone id,
 * ordered by base UTC offset in minutes, and labelled with the zone's display name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices {
    public class TimeZoneSelectionFilter : IAttributeSelectionFilter {
        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity,
            string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary) {
            return new ReadOnlyDictionary<string, ISelectableValue>(GetAllTimeZoneSelectables());
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type,
            IEnumerable<ISelectableValue> baseSelection) {
            return GetAllTimeZoneSelectables().Values;
        }

        private Dictionary<string, ISelectableValue> GetAllTimeZoneSelectables() {
            var timeZoneInfos = TimeZoneInfo.GetSystemTimeZones();
            var dictionary = new Dictionary<string, ISelectableValue>();
            // The empty key sorts before every zone through int.MinValue. The indexer below
            // overwrites a repeated id instead of throwing.
            dictionary.Add(string.Empty, new TimeZoneSelectable(null));
            foreach (var timeZoneInfo in timeZoneInfos) {
                dictionary[timeZoneInfo.Id] = new TimeZoneSelectable(timeZoneInfo);
            }
            return dictionary;
        }

        /// <summary>
        /// Read-only entry whose Key and Name are both the time zone id.
        /// </summary>
        private class TimeZoneSelectable : ISelectableValue {
            internal TimeZoneSelectable(TimeZoneInfo? timeZoneInfo) {
                RequiredLicense = null;
                Symbol = null;
                if (timeZoneInfo != null) {
                    Name = timeZoneInfo.Id;
                    // Uses the standard offset only, ignoring daylight saving: UTC+05:30 gives 330
                    // and UTC-08:00 gives -480.
                    SortOrder = (int)timeZoneInfo.BaseUtcOffset.TotalMinutes;
                    TextKey = timeZoneInfo.DisplayName;
                } else {
                    Name = string.Empty;
                    SortOrder = int.MinValue;
                    TextKey = string.Empty;
                }
            }

            public string Key => Name;
            public string Name { get; private set; }

            public string? RequiredLicense { get; private set; }

            public int SortOrder { get; private set; }

            public IAttributeSymbol? Symbol { get; private set; }

            public string? TextKey { get; private set; }

            public bool Equals(ISelectableValue? other) {
                // Equality compares Name only, and only between TimeZoneSelectable instances,
                // which matches GetHashCode.
                if (other is not TimeZoneSelectable timeZoneSelectable) {
                    return false;
                }

                return Name.Equals(timeZoneSelectable.Name);
            }

            public override bool Equals(object? obj) {
                if (obj is not ISelectableValue other) {
                    return false;
                }

                return Equals(other);
            }

            public override int GetHashCode() => Name.GetHashCode();
        }
    }
}
