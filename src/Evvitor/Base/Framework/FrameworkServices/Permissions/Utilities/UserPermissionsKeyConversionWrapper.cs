/*
 * Shows a user permission map that is keyed by TKeyAtSource as if it were keyed by TKey. Keys
 * coming in are turned into source keys with the reverse converter. Keys going out, whether in
 * enumeration or in the keys passed to factories, go through the forward converter. Values pass
 * through unchanged. The two converters must undo each other, or a key seen during enumeration
 * could not be found again by TryGetValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    class UserPermissionsKeyConversionWrapper<TKey, TKeyAtSource> : UserPermissions<TKey>
    {
        /// <summary>
        /// Turns source keys into exposed keys; used for enumeration and for the keys given to
        /// callers' factories.
        /// </summary>
        private readonly Func<TKeyAtSource, TKey> _keyConverter;
        /// <summary>
        /// Turns exposed keys into source keys; used for every lookup, add and remove.
        /// </summary>
        private readonly Func<TKey, TKeyAtSource> _reverseKeyConverter;
        private readonly UserPermissions<TKeyAtSource> _source;

        public UserPermissionsKeyConversionWrapper(UserPermissions<TKeyAtSource> source, Func<TKeyAtSource, TKey> keyConverter,
            Func<TKey, TKeyAtSource> reverseKeyConverter )
        {
            _source = source;
            _keyConverter = keyConverter;
            _reverseKeyConverter = reverseKeyConverter;
        }

        public override bool IsConcurrent => _source.IsConcurrent;

        public override bool IsReadOnly => _source.IsReadOnly;

        internal override string DebuggerDisplay => "KeyConversion=>(" + _source.DebuggerDisplay + ")";

        public override PermissionsHolder AddOrUpdate( TKey key, Func<TKey, PermissionsHolder> addValueFactory,
            Func<TKey, PermissionsHolder, PermissionsHolder> updateValueFactory )
        {
            // The caller's factories expect TKey, so each source key is converted back before they
            // run. For example, with int source keys and string keys here, "42" is stored under
            // 42, and the factory receives "42".
            return _source.AddOrUpdate(
                _reverseKeyConverter.Invoke( key ),
                k => addValueFactory.Invoke( _keyConverter.Invoke( k ) ),
                ( k, v ) => updateValueFactory.Invoke( _keyConverter.Invoke( k ), v ) );
        }

        public override IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator()
        {
            // Lazily converts each source key; the holder is the same instance the source holds.
            return _source.Select( skvp => new KeyValuePair<TKey, PermissionsHolder>( _keyConverter.Invoke( skvp.Key ), skvp.Value ) ).GetEnumerator();
        }

        public override PermissionsHolder GetOrAdd( TKey key, Func<TKey, PermissionsHolder> valueFactory )
        {
            return _source.GetOrAdd(
                _reverseKeyConverter.Invoke( key ),
                k => valueFactory.Invoke( _keyConverter.Invoke( k ) ) );
        }

        public override bool TryGetValue( TKey key, out PermissionsHolder value )
        {
            return _source.TryGetValue( _reverseKeyConverter.Invoke( key ), out value );
        }

        public override bool TryRemove( TKey key, out PermissionsHolder value )
        {
            // Removal happens in the source itself, so other users of that source see it too.
            return _source.TryRemove( _reverseKeyConverter.Invoke( key ), out value );
        }
    }
}
