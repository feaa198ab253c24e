/*
 * Decides whether an entity's attribute satisfies a filter whose settings are read from and
 * written to XML attributes. IsMatch reads the attribute named by Type through StorageUtility,
 * first in a given or Lcid-derived culture and then in the invariant culture. It takes the value
 * to compare against from another attribute (CompareValueType) on the entity or its container, or
 * else from the literal Value. Compare then picks a text test, an overlap test on numeric ranges
 * built by ParseComplexAttributeValue, or a check that a timestamp lies within a span before now.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public class AttributeFilter
    {
        /// <summary>
        /// Selects the test IsMatch runs: the first eight modes compare the two values as text
        /// (Equals and EqualsNot only when the compare value is a string), Complex tests range
        /// overlap, and InTimeSpanBeforeNow tests how recent a timestamp is.
        /// </summary>
        public enum ComparisonMode
        {
            Equals = 0,

            EqualsNot = 1,

            Contains = 2,

            ContainsNot = 3,

            StartsWith = 4,

            StartsNotWith = 5,

            EndsWith = 6,

            EndsNotWith = 7,

            Complex = 8,

            InTimeSpanBeforeNow = 9
        }

        public AttributeFilter()
        {
            Compare = ComparisonMode.Equals;
            CompareValueType = null;
            UseContainerForCompare = false;
            // Setting Lcid to null stores -1 in LcidAttribute; without it the field would start at
            // 0 and Lcid would report 0 as a chosen culture id.
            Lcid = null;
        }

        /// <summary>
        /// XmlSerializer omits an attribute whose value equals its DefaultValue, so these defaults
        /// have to match what the constructor sets for a round trip to restore the same filter.
        /// </summary>
        [XmlAttribute("compare")]
        [DefaultValue(ComparisonMode.Equals)]
        public ComparisonMode Compare { get; set; }

        [XmlAttribute("compareValueType")]
        [DefaultValue(null)]
        public string CompareValueType { get; set; }

        [XmlIgnore]
        public int? Lcid
        {
            // -1 in LcidAttribute means no culture chosen, so Lcid maps it to null and a null
            // assignment back to -1; a culture id of -1 cannot be stored.
            get { return this.LcidAttribute != -1 ? (int?)this.LcidAttribute : null; }
            set { this.LcidAttribute = value ?? -1; }
        }

        [XmlAttribute("lcid")]
        [DefaultValue(-1)]
        public int LcidAttribute { get; set; }

        [XmlIgnore]
        public bool LcidSpecified
        {
            get
            {
                return this.Lcid != null;
            }
        }

        [XmlAttribute("attributeType")]
        public string Type { get; set; }

        [XmlAttribute("useContForComp")]
        [DefaultValue(false)]
        public bool UseContainerForCompare { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }

        /// <summary>
        /// Turns a comma-separated list such as "1-3,7" into inclusive ranges (1,3) and (7,7); null
        /// gives an empty list, and a piece that is neither a non-negative whole number nor a
        /// two-part dash range is skipped without error.
        /// </summary>
        private static List<Tuple<uint, uint>> ParseComplexAttributeValue(object value)
        {
            List<Tuple<uint, uint>> result = new List<Tuple<uint, uint>>();
            if (value == null)
            {
                return result;
            }
            string[] values = value.ToString().Split(',');
            foreach (string currentValue in values)
            {
                if (currentValue.Contains("-"))
                {
                    string[] splits = currentValue.Split('-');
                    uint from;
                    uint to;
                    // A piece like "1-2-3" splits into three parts and "-5" has an empty first
                    // part, so both are dropped here.
                    if (splits.Length == 2 && uint.TryParse(splits[0], out from) && uint.TryParse(splits[1], out to))
                    {
                        result.Add(new Tuple<uint, uint>(from, to));
                    }
                }
                else
                {
                    uint singleValue;
                    if (uint.TryParse(currentValue, out singleValue))
                    {
                        result.Add(new Tuple<uint, uint>(singleValue, singleValue));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false for a null entity; otherwise it resolves the attribute value, then the
        /// compare value, then applies Compare, reading containerEntity only when
        /// UseContainerForCompare is set.
        /// </summary>
        public bool IsMatch(IEntity entity, CultureInfo culture, IEntity containerEntity)
        {
            if (entity == null)
            {
                return false;
            }
            // A culture passed in wins over Lcid; with neither, the culture-specific read is
            // skipped and only the invariant read below runs.
            if (culture == null)
            {
                if (this.Lcid != null)
                {
                    culture = new CultureInfo(this.Lcid.Value);
                }
            }

            object attributeValue = null;
            if (culture != null)
            {
                attributeValue = StorageUtility.GetAttributeValue(entity, this.Type, culture);
            }
            if (attributeValue == null)
            {
                attributeValue = StorageUtility.GetAttributeValue(entity, this.Type, CultureInfo.InvariantCulture);
            }
            object compareValue = null;
            // A compare attribute type takes precedence over the literal Value; if the chosen
            // entity is null or that attribute reads as null in both cultures, Value is used
            // instead.
            if (!string.IsNullOrEmpty(this.CompareValueType))
            {
                IEntity theContainerEntity = entity;
                if (this.UseContainerForCompare)
                {
                    theContainerEntity = containerEntity;
                }
                if (theContainerEntity != null)
                {
                    compareValue = StorageUtility.GetAttributeValue(theContainerEntity, this.CompareValueType, culture);
                    if (compareValue == null)
                    {
                        compareValue = StorageUtility.GetAttributeValue(theContainerEntity, this.CompareValueType, CultureInfo.InvariantCulture);
                    }
                }
            }

            string formulaValue = string.Empty;

            if (compareValue != null)
            {
                formulaValue = compareValue.ToString();
            }
            else
            {
                formulaValue = this.Value;
                IAttributeType attributeType = null;
                if (StorageUtility.GetFromApplicationLayerStorage<IMethod>(entity.Storage, (als) => als.Context.Method).AttributeTypes.TryGetValue(this.Type, out attributeType))
                {
                    compareValue = this.Value;
                }
                else
                {
                    compareValue = this.Value;
                }
            }

            // Reached when Value is null as well; both become empty, so Equals then matches only
            // an attribute that is null or renders as an empty string, while Contains, StartsWith
            // and EndsWith match every attribute.
            if (compareValue == null)
            {
                compareValue = string.Empty;
                formulaValue = string.Empty;
            }

            switch (this.Compare)
            {
                case ComparisonMode.Equals:
                    // A string compare value is matched against the attribute's text, so "5"
                    // equals an integer attribute 5; a typed compare value read from an attribute
                    // uses object equality, so 5 and 5L differ.
                    if (compareValue is string)
                    {
                        return compareValue.Equals((attributeValue ?? string.Empty).ToString());
                    }
                    else
                    {
                        return compareValue.Equals(attributeValue);
                    }
                case ComparisonMode.EqualsNot:
                    if (compareValue is string)
                    {
                        return !compareValue.Equals((attributeValue ?? string.Empty).ToString());
                    }
                    else
                    {
                        return !compareValue.Equals(attributeValue);
                    }
                case ComparisonMode.Contains:
                    return (attributeValue ?? string.Empty).ToString().Contains(compareValue.ToString());
                case ComparisonMode.ContainsNot:
                    return !(attributeValue ?? string.Empty).ToString().Contains(compareValue.ToString());
                case ComparisonMode.StartsWith:
                    return (attributeValue ?? string.Empty).ToString().StartsWith(compareValue.ToString());
                case ComparisonMode.StartsNotWith:
                    return !(attributeValue ?? string.Empty).ToString().StartsWith(compareValue.ToString());
                case ComparisonMode.EndsWith:
                    return (attributeValue ?? string.Empty).ToString().EndsWith(compareValue.ToString());
                case ComparisonMode.EndsNotWith:
                    return !(attributeValue ?? string.Empty).ToString().EndsWith(compareValue.ToString());
                case ComparisonMode.Complex:
                    // Matches when any attribute range overlaps any compare range, ends inclusive:
                    // attribute "1-3,7" against compare "3-5" gives (1,3) against (3,5), and 3 >=
                    // 3 and 1 <= 5, so true; an empty list on either side gives false.
                    List<Tuple<uint, uint>> attributeRanges = ParseComplexAttributeValue(attributeValue);
                    List<Tuple<uint, uint>> compareRanges = ParseComplexAttributeValue(compareValue);
                    foreach (Tuple<uint, uint> pair in attributeRanges)
                    {
                        foreach (Tuple<uint, uint> comparePair in compareRanges)
                        {
                            if (pair.Item2 >= comparePair.Item1 && pair.Item1 <= comparePair.Item2) // any overlap
                                return true;
                        }
                    }
                    break;
                case ComparisonMode.InTimeSpanBeforeNow:
                    // The span is parsed from the compare value's text, and the attribute must
                    // already be a DateTime, any other type giving false.
                    var timeSpan = StorageUtility.ToTimeSpan(formulaValue);
                    if (attributeValue is DateTime attributeValueAsDateTime)
                    {
                        // Now is taken in the storage's time zone and the window is inclusive:
                        // with a one-hour span and now 10:00, 09:30 matches while 10:05 and 08:59
                        // do not.
                        var nowTimestamp = CommonUtility.TimeZoneNow(StorageUtility.GetStorageTimeZone(entity.Storage, null));
                        return attributeValueAsDateTime <= nowTimestamp && attributeValueAsDateTime >= nowTimestamp.Subtract(timeSpan);
                    }
                    return false;
            }
            return false;
        }
    }
}
