/*
 * Presents an EntityUserPermissions keyed by TKeyAtSource as one keyed by TKey, without copying.
 * Keys passed in are turned into source keys with the reverse converter. Keys coming out are
 * turned into view keys with the forward converter. The UserPermissions values use the same key
 * type for users, so each value crossing the boundary is itself wrapped in a key-converted view,
 * in the matching direction. Reads and writes all land in the source, and Clear and IsEmpty pass
 * straight through because no keys are involved.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    internal class EntityUserPermissionsKeyConversionWrapper<TKey, TKeyAtSource> : EntityUserPermissions<TKey>
    {
        /// <summary>
        /// Source-to-view direction, applied to every key and value handed out by this wrapper.
        /// </summary>
        private readonly Func<TKeyAtSource, TKey> _keyConverter;

        /// <summary>
        /// View-to-source direction, applied to every key the caller passes in.
        /// </summary>
        private readonly Func<TKey, TKeyAtSource> _reverseKeyConverter;

        private readonly EntityUserPermissions<TKeyAtSource> _source;

        #region Constructors

        internal EntityUserPermissionsKeyConversionWrapper(EntityUserPermissions<TKeyAtSource> source, Func<TKeyAtSource, TKey> keyConverter, Func<TKey, TKeyAtSource> reverseKeyConverter)
        {
            _source = source;
            _keyConverter = keyConverter;
            _reverseKeyConverter = reverseKeyConverter;
        }
        #endregion

        #region Properties & Methods

        public override bool IsConcurrent => _source.IsConcurrent;
        
        public override bool IsReadOnly => _source.IsReadOnly;

        internal override string DebuggerDisplay => "KeyConversion=>(" + _source.DebuggerDisplay + ")";

        public override UserPermissions<TKey> AddOrUpdate(TKey key, Func<TKey, UserPermissions<TKey>> addValueFactory, Func<TKey, UserPermissions<TKey>, UserPermissions<TKey>> updateValueFactory)
        {
            var sourceKey = _reverseKeyConverter(key);

            // The caller's factory works in view keys and returns a UserPermissions<TKey>. The
            // result is wrapped back to TKeyAtSource, so the source ends up storing a wrapper
            // around the caller's object rather than a converted copy.
            Func<TKeyAtSource, UserPermissions<TKeyAtSource>> sourceAddValueFactory =
                k => addValueFactory(_keyConverter(k)).ApplyKeyConverter(_reverseKeyConverter, _keyConverter);
            // The existing source value is first shown to the caller in view keys. The caller's
            // result is then wrapped back for storage, so each update can add another layer of
            // conversion wrappers around a stored value.
            Func<TKeyAtSource, UserPermissions<TKeyAtSource>, UserPermissions<TKeyAtSource>> sourceUpdateValueFactory =
                (k, v) => updateValueFactory(_keyConverter(k), v.ApplyKeyConverter(_keyConverter, _reverseKeyConverter)).ApplyKeyConverter(_reverseKeyConverter, _keyConverter);
            var sourceResult = _source.AddOrUpdate(sourceKey, sourceAddValueFactory, sourceUpdateValueFactory);

            // The null-conditional keeps a null result null instead of wrapping it.
            var newResult = sourceResult?.ApplyKeyConverter(_keyConverter, _reverseKeyConverter);

            return newResult;
        }

        public override void Clear()
        {
            _source.Clear();
        }

        public override IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>> GetEnumerator()
        {
            // Converted lazily as the query is enumerated; each enumeration builds fresh
            // key-converted wrappers for the values.
            return
                (from skvp in _source
                select new KeyValuePair<TKey, UserPermissions<TKey>>(_keyConverter(skvp.Key), skvp.Value?.ApplyKeyConverter(_keyConverter, _reverseKeyConverter)) into kvp
                select kvp)
            .GetEnumerator();
        }

        public override UserPermissions<TKey> GetOrAdd(TKey key, Func<TKey, UserPermissions<TKey>> valueFactory)
        {
            Func<TKeyAtSource, UserPermissions<TKeyAtSource>> sourceValueFactory =
                k => valueFactory(_keyConverter(k)).ApplyKeyConverter(_reverseKeyConverter, _keyConverter);
            var sourceResult = _source.GetOrAdd(_reverseKeyConverter(key), sourceValueFactory);
            return sourceResult?.ApplyKeyConverter(_keyConverter, _reverseKeyConverter);
        }

        public override bool IsEmpty()
        {
            return _source.IsEmpty();
        }

        public override bool TryGetValue(TKey key, out UserPermissions<TKey> value)
        {
            // The bool comes from the source unchanged; only a non-null value is wrapped.
            bool result = _source.TryGetValue(_reverseKeyConverter(key), out UserPermissions<TKeyAtSource> sourceValue);
            value = sourceValue?.ApplyKeyConverter(_keyConverter, _reverseKeyConverter);
            return result;
        }

        public override bool TryRemove(TKey key, out UserPermissions<TKey> value)
        {
            bool result = _source.TryRemove(_reverseKeyConverter(key), out UserPermissions<TKeyAtSource> sourceValue);
            value = sourceValue?.ApplyKeyConverter(_keyConverter, _reverseKeyConverter);
            return result;
        }
        #endregion
    } // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
