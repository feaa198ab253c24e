/*
 * Stores permission holders per key in a ConcurrentDictionary, so several threads can read and
 * write the same instance. Each member hands its work straight to that dictionary, with no locking
 * of its own.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{

    class UserPermissionsConcurrent<TKey> : UserPermissions<TKey>
    {
        /// <summary>
        /// The only storage; it is created once in the constructor and never replaced.
        /// </summary>
        private readonly ConcurrentDictionary<TKey, PermissionsHolder> _dictionary;

        internal UserPermissionsConcurrent()
        {
            _dictionary = new ConcurrentDictionary<TKey, PermissionsHolder>();
        }

        public override bool IsConcurrent => true;

        public override bool IsReadOnly => false;

        internal override string DebuggerDisplay => $"Count={_dictionary.Count} (Concurrent)";

        /// <summary>
        /// Under contention ConcurrentDictionary may run either factory more than once for the same
        /// key, but only one result is stored and returned.
        /// </summary>
        public override PermissionsHolder AddOrUpdate( TKey key, System.Func<TKey, PermissionsHolder> addValueFactory, System.Func<TKey, PermissionsHolder, PermissionsHolder> updateValueFactory ) => _dictionary.AddOrUpdate( key, addValueFactory, updateValueFactory );

        /// <summary>
        /// ConcurrentDictionary's enumerator is not a snapshot, so it can show changes made by
        /// other threads while the loop runs.
        /// </summary>
        public override IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator()
        {
            return _dictionary.GetEnumerator();
        }

        /// <summary>
        /// The factory may run more than once if several threads add the same missing key, and all
        /// callers get the single stored value.
        /// </summary>
        public override PermissionsHolder GetOrAdd( TKey key, System.Func<TKey, PermissionsHolder> valueFactory ) => _dictionary.GetOrAdd( key, valueFactory );

        public override bool TryGetValue( TKey key, out PermissionsHolder value ) => _dictionary.TryGetValue( key, out value );

        public override bool TryRemove( TKey key, out PermissionsHolder value ) => _dictionary.TryRemove( key, out value );
    }
}
