/*
 * Gives a copy-on-write view of a user permission map. Until the first write, every read goes to a
 * read-only view of the source. The first write makes a value copy of the source, with the
 * concurrency flag given to the constructor, and from then on all reads and writes use that copy.
 * The source is never changed through this object. GetCurrentInstance is the single place that
 * picks between the two, and the write flag decides whether a copy may be made.
 */
using System.Collections.Generic;


namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{

    class UserPermissionsMutableLazyCopy<TKey> : UserPermissions<TKey>
    {
        /// <summary>
        /// Passed to CreateValueCopy to choose whether the copy is a concurrent map.
        /// </summary>
        private readonly bool _concurrent;
        /// <summary>
        /// Wrapped with AsReadOnly so that, before the copy exists, nothing done here can change
        /// the source.
        /// </summary>
        private readonly UserPermissions<TKey> _sourceAsReadOnly;
        /// <summary>
        /// Null until the first write, and set only once through CompareExchange.
        /// </summary>
        private UserPermissions<TKey> _mutableCopy;

        public UserPermissionsMutableLazyCopy( UserPermissions<TKey> source, bool concurrent )
        {
            _sourceAsReadOnly = source.AsReadOnly();
            _concurrent = concurrent;
            _mutableCopy = null;
        }

        /// <summary>
        /// Before the copy exists this reports the source's flag; after that, the copy's flag.
        /// </summary>
        public override bool IsConcurrent => GetCurrentInstance( false ).IsConcurrent;

        /// <summary>
        /// Always false, because a write is allowed here and simply triggers the copy.
        /// </summary>
        public override bool IsReadOnly => false;

        internal override string DebuggerDisplay => $"MutableLazyCopy Copied={_mutableCopy != null} => ({GetCurrentInstance( false ).DebuggerDisplay})";

        public override PermissionsHolder AddOrUpdate(TKey key, System.Func<TKey, PermissionsHolder> addValueFactory, System.Func<TKey, PermissionsHolder, PermissionsHolder> updateValueFactory)
        {
            return GetCurrentInstance( true ).AddOrUpdate( key, addValueFactory, updateValueFactory );
        }

        public override IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator()
        {
            return GetCurrentInstance( false ).GetEnumerator();
        }

        public override PermissionsHolder GetOrAdd(TKey key, System.Func<TKey, PermissionsHolder> valueFactory)
        {
            return GetCurrentInstance( true ).GetOrAdd( key, valueFactory );
        }

        public override bool TryGetValue(TKey key, out PermissionsHolder value)
        {
            return GetCurrentInstance( false ).TryGetValue( key, out value);
        }

        public override bool TryRemove(TKey key, out PermissionsHolder value)
        {
            // Removal counts as a write, so even removing a key that is absent forces the copy.
            return GetCurrentInstance( true ).TryRemove( key, out value );
        }

        /// <summary>
        /// The copy is published atomically. Two threads writing first at the same time may each
        /// create a copy, but only one is kept and both write to it.
        /// </summary>
        private UserPermissions<TKey> GetCurrentInstance( bool writeAccess )
        {
            if ( !writeAccess )
            {
                // Reads never cause a copy; they use the copy if one exists, otherwise the source
                // view.
                return _mutableCopy ?? _sourceAsReadOnly;
            }
            else
            {
                // Skips building a throwaway copy on every write once a copy has been published.
                if ( _mutableCopy == null )
                {
                    System.Threading.Interlocked.CompareExchange( ref _mutableCopy, _sourceAsReadOnly.CreateValueCopy( _concurrent ), null );
                }

                // Reading the field rather than the value just built is what sends a thread that
                // lost the exchange to the kept copy.
                return _mutableCopy;
            }
        }


    }
}
