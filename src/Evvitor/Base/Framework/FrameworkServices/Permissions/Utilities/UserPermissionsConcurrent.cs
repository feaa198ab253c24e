/*
 * Provides a UserPermissions store backed by a ConcurrentDictionary, so several threads can add,
 * read and remove user entries at once. Each override forwards directly to the matching dictionary
 * member, and it reports itself as concurrent and writable.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using Evvitor;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    internal class UserPermissionsConcurrent<TKey> : UserPermissions<TKey>
    {
        /// <summary>
        /// Created once in the constructor and never reassigned, so all members share the same
        /// user-to-holder entries.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, PermissionsHolder> _dictionary;

        #region Constructors

        internal UserPermissionsConcurrent()
        {
            _dictionary = new ConcurrentDictionary<TKey, PermissionsHolder>();
        }
        #endregion

        #region Properties & Methods

        public override bool IsConcurrent => true;
        
        public override bool IsReadOnly => false;

        internal override string DebuggerDisplay => $"Count={_dictionary.Count} (Concurrent)";

        /// <summary>
        /// The factories may run more than once for a key when threads race; only one result is
        /// stored and returned.
        /// </summary>
        public override PermissionsHolder AddOrUpdate(TKey key, System.Func<TKey, PermissionsHolder> addValueFactory, System.Func<TKey, PermissionsHolder, PermissionsHolder> updateValueFactory)
        {
            return _dictionary.AddOrUpdate(key, addValueFactory, updateValueFactory);
        }

        /// <summary>
        /// The enumerator tolerates changes made during enumeration but is not a snapshot, so
        /// concurrent additions or removals may or may not be seen.
        /// </summary>
        public override IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        /// <summary>
        /// As with AddOrUpdate, valueFactory may be called more than once under contention, but all
        /// callers get the one stored value.
        /// </summary>
        public override PermissionsHolder GetOrAdd(TKey key, System.Func<TKey, PermissionsHolder> valueFactory)
        {
            return _dictionary.GetOrAdd(key, valueFactory);
        }

        public override bool TryGetValue(TKey key, out PermissionsHolder value)
        {
            return _dictionary.TryGetValue(key, out value);
        }

        public override bool TryRemove(TKey key, out PermissionsHolder value)
        {
            return _dictionary.TryRemove(key, out value);
        }
        #endregion
    } // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
