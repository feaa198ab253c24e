/*
 * Filter entries, read from XML attributes, compare and order by Key alone, ignoring case with
 * ordinal rules, so GroupKey and Mode never affect equality, hashing or sorting. A plain string
 * converts to a filter that carries only that key. The operators accept null operands, treat two
 * nulls as equal and rank a null filter below a non-null one.
 */
using System;
using Evvitor.Base.Framework.Configuration;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public sealed class Filter : TypeRef, IEquatable<Filter>, IComparable<Filter>
    {
        [XmlAttribute]
        public String GroupKey { get; set; }

        /// <summary>
        /// XmlSerializer leaves out the Mode attribute when it equals Include; the attribute does
        /// not set the property's starting value.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(FilterMode.Include)]
        public FilterMode Mode { get; set; }

        /// <summary>
        /// "Src" becomes a filter whose Key is "Src", with GroupKey and Mode left at their
        /// defaults.
        /// </summary>
        public static implicit operator Filter(String key)
        {
            return new Filter { Key = key };
        }

        public static bool operator !=(Filter left, Filter right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Because case is ignored, "abc" &lt; "ABD" is true and "abc" &lt; "ABC" is false.
        /// </summary>
        public static bool operator <(Filter left, Filter right)
        {
            if (!ReferenceEquals(left, null))
                return left.CompareTo(right) < 0;
            return !ReferenceEquals(right, null);
        }

        public static bool operator <=(Filter left, Filter right)
        {
            return ReferenceEquals(left, null) || left.CompareTo(right) <= 0;
        }

        public static bool operator ==(Filter left, Filter right)
        {
            if (ReferenceEquals(left, null))
                return ReferenceEquals(right, null);
            return left.Equals(right);
        }

        public static bool operator >(Filter left, Filter right)
        {
            return !ReferenceEquals(left, null) && left.CompareTo(right) > 0;
        }

        public static bool operator >=(Filter left, Filter right)
        {
            if (!ReferenceEquals(left, null))
                return left.CompareTo(right) >= 0;
            return ReferenceEquals(right, null);
        }

        public int CompareTo(Filter other)
        {
            // A null other counts as a null key, which sorts before any non-null key.
            return StringComparer.OrdinalIgnoreCase.Compare(Key, other?.Key);
        }

        public bool Equals(Filter other)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(Key, other?.Key);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Filter);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Key);
        }
    }
}
