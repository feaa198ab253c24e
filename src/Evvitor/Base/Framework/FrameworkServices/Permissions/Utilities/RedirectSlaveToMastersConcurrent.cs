/*
 * Stores each slave key's masters as the keys of an inner ConcurrentDictionary used as a set, so
 * adds from several threads need no locks. Reads return lists copied at call time, so callers can
 * enumerate them while other threads keep writing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Evvitor;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    /// <summary>
    /// Thread-safe form over a ConcurrentDictionary of master key sets; the sets themselves are
    /// concurrent too, so slaves and masters can be added from several calculation threads.
    /// </summary>
    internal class RedirectSlaveToMastersConcurrent<TKey> : RedirectSlaveToMasters<TKey>
    {
        private readonly ConcurrentDictionary<TKey, ConcurrentDictionary<TKey, byte>> _dictionary;

        internal RedirectSlaveToMastersConcurrent()
        {
            _dictionary = new ConcurrentDictionary<TKey, ConcurrentDictionary<TKey, byte>>();
        }

        public override string DebuggerDisplay => $"Count={_dictionary.Count} (Concurrent)";

        public override bool IsConcurrent => true;

        public override bool IsReadOnly => false;

        public override RedirectSlaveToMasters<TKey> AddRedirect(TKey slaveKey, TKey masterKey)
        {
            // Under contention GetOrAdd may run the factory more than once, but only one inner set
            // is kept. TryAdd ignores a master that is already present, so repeated adds do no
            // harm. Only the keys are read, so the byte value 0 carries nothing.
            _dictionary.GetOrAdd(slaveKey, _ => new ConcurrentDictionary<TKey, byte>()).TryAdd(masterKey, 0);
            return this;
        }

        public override IEnumerable<TKey> GetMasterKeys(TKey slaveKey)
        {
            // An unknown slave gives an empty sequence, not null.
            return _dictionary.TryGetValue(slaveKey, out var masterKeys) ? masterKeys.Keys.ToList() : Enumerable.Empty<TKey>();
        }

        public override IEnumerable<TKey> GetSlaveKeys() => _dictionary.Keys.ToList();

        public override void RemoveRedirects(IEnumerable<TKey> slaveKeys)
        {
            foreach (var slaveKey in slaveKeys.CheckNull())
            {
                // Removing a slave drops all of its masters at once; an unknown key is ignored.
                _dictionary.TryRemove(slaveKey, out _);
            }
        }

        public override IEnumerable<(TKey slaveKey, TKey masterKey)> ToFlatEnumeration()
        {
            return _dictionary.SelectMany(kvp => kvp.Value.Keys.Select(masterKey => (kvp.Key, masterKey))).ToList();
        }
    }
}
