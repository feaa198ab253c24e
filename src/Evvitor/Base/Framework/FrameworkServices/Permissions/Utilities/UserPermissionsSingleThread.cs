/*
 * Keeps permission holders per user key in a plain Dictionary with no locking, for one thread at a
 * time. Its methods copy the ConcurrentDictionary-style members of UserPermissions. Adds, updates
 * and removes are built from ContainsKey and index access.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    class UserPermissionsSingleThread<TKey> : UserPermissions<TKey>
    {
        /// <summary>
        /// The only storage, created in the constructor and never replaced.
        /// </summary>
        private readonly Dictionary<TKey, PermissionsHolder> _dictionary;

        public UserPermissionsSingleThread()
        {
            _dictionary = new Dictionary<TKey, PermissionsHolder>();
        }

        public override bool IsConcurrent => false;

        public override bool IsReadOnly => false;

        internal override string DebuggerDisplay => $"Count={_dictionary.Count} (SingleThread)";

        /// <summary>
        /// For example, if the key exists, updateValueFactory gets the stored holder and its result
        /// replaces it; otherwise addValueFactory's holder is added.
        /// </summary>
        public override PermissionsHolder AddOrUpdate( TKey key, System.Func<TKey, PermissionsHolder> addValueFactory, System.Func<TKey, PermissionsHolder, PermissionsHolder> updateValueFactory )
        {
            if ( _dictionary.ContainsKey( key ) )
            {
                _dictionary[key] = updateValueFactory.Invoke( key, _dictionary[key] );
            }
            else
            {
                _dictionary.Add( key, addValueFactory.Invoke( key ) );
            }

            // The stored value is read back, so the result is whatever either branch put in.
            return _dictionary[key];
        }

        public override IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator()
        {
            // The cast boxes the Dictionary's struct enumerator; changing the dictionary during
            // enumeration makes the enumerator throw.
            return (IEnumerator<KeyValuePair<TKey, PermissionsHolder>>)_dictionary.GetEnumerator();
        }

        /// <summary>
        /// Relies on a GetOrAdd extension on Dictionary.
        /// </summary>
        public override PermissionsHolder GetOrAdd( TKey key, System.Func<TKey, PermissionsHolder> valueFactory ) => _dictionary.GetOrAdd( key, valueFactory );

        public override bool TryGetValue( TKey key, out PermissionsHolder value ) => _dictionary.TryGetValue( key, out value );

        public override bool TryRemove( TKey key, out PermissionsHolder value )
        {
            // A missing key gives default and false instead of throwing.
            if ( !_dictionary.ContainsKey( key ) )
            {
                value = default;
                return false;
            }
            else
            {
                // Captured before removal so it can be returned to the caller.
                value = _dictionary[key];
                _dictionary.Remove( key );
                return true;
            }
        }
    }
}
