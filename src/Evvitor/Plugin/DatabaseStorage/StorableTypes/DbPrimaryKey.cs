using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;

namespace Evvitor.Plugin.DatabaseStorage.StorableTypes
{
    /// <summary>
    /// Base of the DbStorage keys. Two keys are equal when they are of the same key class and
    /// every value that GetStaticPropertyAccessors lists is equal; the hash code is built from the
    /// same values. Keys are ordered by their key strings.
    /// </summary>
    public abstract class DbPrimaryKey<TKey> : IEquatable<IPrimaryKey>, IComparable<IPrimaryKey>, IComparable
        where TKey : DbPrimaryKey<TKey>
    {
        private Func<TKey, object>[] _accessors;

        private Func<TKey, object>[] Accessors => _accessors ?? (_accessors = GetStaticPropertyAccessors());

        public abstract IStorable Load();

        public abstract string ToKeyString();

        /// <summary>
        /// The values that make up the key, in the order they are compared.
        /// </summary>
        protected abstract Func<TKey, object>[] GetStaticPropertyAccessors();

        public int CompareTo(IPrimaryKey other)
        {
            // A null key sorts first.
            return other == null ? 1 : string.CompareOrdinal(ToKeyString(), other.ToKeyString());
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as IPrimaryKey);
        }

        public bool Equals(TKey other)
        {
            if (ReferenceEquals(other, null))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            var self = (TKey)this;
            return Accessors.All(accessor => object.Equals(accessor(self), accessor(other)));
        }

        public bool Equals(IPrimaryKey other)
        {
            return Equals(other as TKey);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TKey);
        }

        public override int GetHashCode()
        {
            var self = (TKey)this;
            unchecked
            {
                return Accessors.Aggregate(17, (hash, accessor) => hash * 31 + (accessor(self)?.GetHashCode() ?? 0));
            }
        }

        public override string ToString()
        {
            return ToKeyString();
        }
    }
}
