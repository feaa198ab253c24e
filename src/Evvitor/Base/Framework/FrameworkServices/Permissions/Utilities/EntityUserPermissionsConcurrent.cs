/*
 * Provides an EntityUserPermissions store backed by a single ConcurrentDictionary, so several
 * threads can read and write at once. Every override forwards directly to the matching dictionary
 * member with no extra logic, and it reports itself as concurrent and writable.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Evvitor;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    internal class EntityUserPermissionsConcurrent<TKey> : EntityUserPermissions<TKey>
    {
        /// <summary>
        /// Holds the entity-to-UserPermissions entries. Created once in the constructor and never
        /// reassigned, so every member works on the same dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, UserPermissions<TKey>> _dictionary;

        internal EntityUserPermissionsConcurrent()
        {
            _dictionary = new ConcurrentDictionary<TKey, UserPermissions<TKey>>();
        }

        public override bool IsConcurrent => true;

        public override bool IsReadOnly => false;

        internal override string DebuggerDisplay => $"Count={_dictionary.Count} (Concurrent)";

        /// <summary>
        /// Under contention ConcurrentDictionary may invoke a factory more than once and keep only
        /// one result, so the factories passed in should not have side effects that must happen
        /// exactly once.
        /// </summary>
        public override UserPermissions<TKey> AddOrUpdate(TKey key, System.Func<TKey, UserPermissions<TKey>> addValueFactory, System.Func<TKey, UserPermissions<TKey>, UserPermissions<TKey>> updateValueFactory)
        {
            return _dictionary.AddOrUpdate(key, addValueFactory, updateValueFactory);
        }

        public override void Clear()
        {
            _dictionary.Clear();
        }

        /// <summary>
        /// ConcurrentDictionary's enumerator does not throw if the map changes during enumeration.
        /// It is not a snapshot, so entries added or removed meanwhile may or may not appear.
        /// </summary>
        public override IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        /// <summary>
        /// As with AddOrUpdate, valueFactory can run on more than one thread for the same key;
        /// callers all receive the single value that was stored.
        /// </summary>
        public override UserPermissions<TKey> GetOrAdd(TKey key, System.Func<TKey, UserPermissions<TKey>> valueFactory)
        {
            return _dictionary.GetOrAdd(key, valueFactory);
        }

        public override bool IsEmpty()
        {
            return _dictionary.IsEmpty;
        }

        public override bool TryGetValue(TKey key, out UserPermissions<TKey> value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public override bool TryRemove(TKey key, out UserPermissions<TKey> value)
        {
            return _dictionary.TryRemove(key, out value);
        }
    } // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
