/*
 * Lets callers that use one key type work with a redirect table keyed by another. Incoming keys
 * pass through the reverse converter before they reach the source, and keys read back pass through
 * the forward converter. All state lives in the source, so writes through the wrapper are visible
 * to every other user of that source, and IsConcurrent and IsReadOnly come from it.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Evvitor;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    /// <summary>
    /// Presents a redirect table keyed by TKeyAtSource as keyed by TKey; both converters must be exact
    /// inverses or lookups and writes miss their entries.
    /// </summary>
    internal class RedirectSlaveToMastersKeyConversionWrapper<TKey, TKeyAtSource> : RedirectSlaveToMasters<TKey>
    {
        private readonly Func<TKeyAtSource, TKey> _keyConverter;

        private readonly Func<TKey, TKeyAtSource> _reverseKeyConverter;

        private readonly RedirectSlaveToMasters<TKeyAtSource> _source;

        #region Constructors

        internal RedirectSlaveToMastersKeyConversionWrapper(RedirectSlaveToMasters<TKeyAtSource> source, Func<TKeyAtSource, TKey> keyConverter, Func<TKey, TKeyAtSource> reverseKeyConverter)
        {
            _source = source;
            _keyConverter = keyConverter;
            _reverseKeyConverter = reverseKeyConverter;
        }
        #endregion

        #region Properties & Methods

        public override string DebuggerDisplay => "KeyConversion=>(" + _source.DebuggerDisplay + ")";

        public override bool IsConcurrent => _source.IsConcurrent;

        public override bool IsReadOnly => _source.IsReadOnly;

        public override RedirectSlaveToMasters<TKey> AddRedirect(TKey slaveKey, TKey masterKey)
        {
            // The redirect lands in the source under the converted keys; this wrapper stores nothing.
            _source.AddRedirect(_reverseKeyConverter(slaveKey), _reverseKeyConverter(masterKey));
            // Returns the wrapper, not the source, so chained calls keep using TKey.
            return this;
        }

        /// <summary>
        /// The results are lazy Select projections, so the converter runs when the caller
        /// enumerates them, not when the call returns.
        /// </summary>
        public override IEnumerable<TKey> GetMasterKeys(TKey slaveKey) => _source.GetMasterKeys(_reverseKeyConverter(slaveKey)).Select(_keyConverter);

        public override IEnumerable<TKey> GetSlaveKeys() => _source.GetSlaveKeys().Select(_keyConverter);

        public override void RemoveRedirects(IEnumerable<TKey> slaveKeys) => _source.RemoveRedirects(slaveKeys.CheckNull().Select(_reverseKeyConverter));

        /// <summary>
        /// Both keys of each pair are converted; with int source keys and a converter to string, a
        /// source pair (3, 7) comes out as ("3", "7").
        /// </summary>
        public override IEnumerable<(TKey slaveKey, TKey masterKey)> ToFlatEnumeration() => _source.ToFlatEnumeration().Select(r => (_keyConverter(r.slaveKey), _keyConverter(r.masterKey)));
        #endregion
    }
}
