/*
 * Keeps per-entity user permission maps in a plain Dictionary with no locking, for use by one
 * thread at a time. Its members copy the GetOrAdd, AddOrUpdate and TryRemove shape of
 * ConcurrentDictionary, so callers can use it in place of a concurrent map. AddOrUpdate and
 * TryRemove are built from ContainsKey plus index reads, writes and removal.
 */
using Evvitor;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{

    class EntityUserPermissionsSingleThread<TKey> : EntityUserPermissions<TKey>
    {
        private readonly Dictionary<TKey, UserPermissions<TKey>> _dictionary;

        internal EntityUserPermissionsSingleThread()
        {
            _dictionary = new Dictionary<TKey, UserPermissions<TKey>>();
        }

        public override bool IsConcurrent => false;

        public override bool IsReadOnly => false;

        internal override string DebuggerDisplay => $"Count={_dictionary.Count} (SingleThread)";

        public override UserPermissions<TKey> AddOrUpdate( TKey key, System.Func<TKey, UserPermissions<TKey>> addValueFactory, System.Func<TKey, UserPermissions<TKey>, UserPermissions<TKey>> updateValueFactory )
        {
            // Either updates or adds. For example, if the key is present, updateValueFactory gets
            // the stored value and its result overwrites it; if not, addValueFactory's result is
            // added.
            if ( _dictionary.ContainsKey( key ) )
            {
                _dictionary[key] = updateValueFactory.Invoke( key, _dictionary[key] );
            }
            else
            {
                _dictionary.Add( key, addValueFactory.Invoke( key ) );
            }

            // The value is read back from the dictionary, so the caller gets exactly what was
            // stored by either branch.
            return _dictionary[key];
        }

        public override void Clear()
        {
            _dictionary.Clear();
        }

        public override IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>> GetEnumerator()
        {
            // The Dictionary's struct enumerator is boxed through this cast.
            return (IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>>)_dictionary.GetEnumerator();
        }

        public override UserPermissions<TKey> GetOrAdd( TKey key, System.Func<TKey, UserPermissions<TKey>> valueFactory )
        {
            // Handled by a GetOrAdd extension on Dictionary, not by the dictionary itself.
            return _dictionary.GetOrAdd( key, valueFactory );
        }

        public override bool IsEmpty() => _dictionary.IsEmpty();

        public override bool TryGetValue( TKey key, out UserPermissions<TKey> value ) => _dictionary.TryGetValue( key, out value );

        public override bool TryRemove( TKey key, out UserPermissions<TKey> value )
        {
            // A missing key gives null and false, as ConcurrentDictionary's TryRemove does.
            if ( !_dictionary.ContainsKey( key ) )
            {
                value = null;
                return false;
            }
            else
            {
                // The value is captured before removal so it can be handed back to the caller.
                value = _dictionary[key];
                _dictionary.Remove( key );
                return true;
            }
        }
    }
}
