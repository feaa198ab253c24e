/*
 * Wraps a user permission map so it can be read but not changed. Reads go to the source and return
 * its values unchanged. AddOrUpdate, GetOrAdd and TryRemove throw InvalidOperationException.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{

    class UserPermissionsReadOnlyWrapper<TKey> : UserPermissions<TKey>
    {
        /// <summary>
        /// Protected so that derived views, such as the filtered one, can read the source directly.
        /// </summary>
        protected readonly UserPermissions<TKey> _source;

        public UserPermissionsReadOnlyWrapper( UserPermissions<TKey> source )
        {
            _source = source;
        }

        /// <summary>
        /// Mirrors the source, because this view adds no synchronisation of its own.
        /// </summary>
        public override bool IsConcurrent => _source.IsConcurrent;

        public override bool IsReadOnly => true;

        internal override string DebuggerDisplay => $"ReadOnly => ({_source.DebuggerDisplay})";

        public override PermissionsHolder AddOrUpdate(TKey key, System.Func<TKey, PermissionsHolder> addValueFactory, System.Func<TKey, PermissionsHolder, PermissionsHolder> updateValueFactory)
        {
            throw new System.InvalidOperationException( "The instance is read only" );
        }

        public override IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator()
        {
            // Not filtered or wrapped: the pairs and holders are the source's own, and later
            // source changes show through.
            return _source.GetEnumerator();
        }

        public override PermissionsHolder GetOrAdd(TKey key, System.Func<TKey, PermissionsHolder> valueFactory)
        {
            throw new System.InvalidOperationException( "The instance is read only" );
        }

        public override bool TryGetValue(TKey key, out PermissionsHolder value )
        {
            // The holder comes back unwrapped, so only this map, not the holder, is protected by
            // the view.
            return _source.TryGetValue( key, out value );
        }

        public override bool TryRemove(TKey key, out PermissionsHolder value)
        {
            throw new System.InvalidOperationException( "The instance is read only" );
        }
    }
}
