/*
 * Wraps a redirect table so that callers can query it but not change it. The three read methods
 * pass straight to the source, while AddRedirect and RemoveRedirects throw. The wrapper copies
 * nothing, so changes made directly on the source show through it.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    /// <summary>
    /// Read-only view over a redirect table. Every mutator throws InvalidOperationException.
    /// </summary>
    class RedirectSlaveToMastersReadOnlyWrapper<TKey> : RedirectSlaveToMasters<TKey>
    {
        protected readonly RedirectSlaveToMasters<TKey> _source;

        internal RedirectSlaveToMastersReadOnlyWrapper( RedirectSlaveToMasters<TKey> source )
        {
            _source = source;
        }

        public override string DebuggerDisplay => $"ReadOnly => ({_source.DebuggerDisplay})";

        public override bool IsConcurrent => _source.IsConcurrent;

        /// <summary>
        /// Reports true even when the source is writable, because writes through this wrapper
        /// always throw.
        /// </summary>
        public override bool IsReadOnly => true;

        public override RedirectSlaveToMasters<TKey> AddRedirect( TKey slaveKey, TKey masterKey ) => throw new InvalidOperationException( "The instance is read only" );

        public override IEnumerable<TKey> GetMasterKeys( TKey slaveKey ) => _source.GetMasterKeys( slaveKey );

        public override IEnumerable<TKey> GetSlaveKeys() => _source.GetSlaveKeys();

        public override void RemoveRedirects( IEnumerable<TKey> slaveKeys ) => throw new InvalidOperationException( "The instance is read only" );

        public override IEnumerable<(TKey slaveKey, TKey masterKey)> ToFlatEnumeration() => _source.ToFlatEnumeration();
    }
}
