/*
 * Gives a read-only view of an entity-to-user permission map. Every method that would change the
 * map throws InvalidOperationException. Reads go to the wrapped map, and each user-level value is
 * wrapped with AsReadOnly before it is returned, so a caller cannot change the nested maps through
 * this view either.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    class EntityUserPermissionsReadOnlyWrapper<TKey> : EntityUserPermissions<TKey>
    {
        /// <summary>
        /// The map being viewed; it stays live, so later changes to it show through this wrapper.
        /// </summary>
        protected readonly EntityUserPermissions<TKey> _source;

        internal EntityUserPermissionsReadOnlyWrapper( EntityUserPermissions<TKey> source )
        {
            _source = source;
        }

        /// <summary>
        /// Taken from the source, because the view adds no synchronisation of its own.
        /// </summary>
        public override bool IsConcurrent => _source.IsConcurrent;

        public override bool IsReadOnly => true;

        internal override string DebuggerDisplay => $"ReadOnly => ({_source.DebuggerDisplay})";

        public override UserPermissions<TKey> AddOrUpdate( TKey key, System.Func<TKey, UserPermissions<TKey>> addValueFactory, System.Func<TKey, UserPermissions<TKey>, UserPermissions<TKey>> updateValueFactory ) => throw new InvalidOperationException( "The instance is read only" );

        public override void Clear() => throw new InvalidOperationException( "The instance is read only" );

        public override IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>> GetEnumerator()
        {
            // Runs lazily: each enumeration calls AsReadOnly again on every inner value, so the
            // wrappers are new each time and are not cached.
            return _source.Select( skvp => new KeyValuePair<TKey, UserPermissions<TKey>>( skvp.Key, skvp.Value.AsReadOnly() ) ).GetEnumerator();
        }

        public override UserPermissions<TKey> GetOrAdd( TKey key, System.Func<TKey, UserPermissions<TKey>> valueFactory ) => throw new InvalidOperationException( "The instance is read only" );

        public override bool IsEmpty() => _source.IsEmpty();

        public override bool TryGetValue( TKey key, out UserPermissions<TKey> value )
        {
            // The out value is first filled from the source and then replaced by its read-only
            // view.
            bool result = _source.TryGetValue( key, out value );
            // On a miss the source leaves null here, and the null-conditional keeps it null, so a
            // missing key still gives false and null.
            value = value?.AsReadOnly();
            return result;
        }

        public override bool TryRemove( TKey key, out UserPermissions<TKey> value ) => throw new InvalidOperationException( "The instance is read only" );
    }
}
