/*
 * Keeps each slave key's masters in a HashSet inside a plain Dictionary, with no locking. Every
 * read returns a copied list, so a caller may change the table while enumerating a result. Calls
 * from several threads at once can corrupt it; RedirectSlaveToMastersConcurrent covers that case.
 */
using Evvitor;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    /// <summary>
    /// Plain Dictionary of master key sets with no locking. It must only be used from one thread at a time.
    /// </summary>
    class RedirectSlaveToMastersSingleThread<TKey> : RedirectSlaveToMasters<TKey>
    {
        private readonly Dictionary<TKey, HashSet<TKey>> _dictionary;

        internal RedirectSlaveToMastersSingleThread()
        {
            _dictionary = new Dictionary<TKey, HashSet<TKey>>();
        }

        public override string DebuggerDisplay => $"Count={_dictionary.Count} (SingleThread)";

        public override bool IsConcurrent => false;

        public override bool IsReadOnly => false;

        public override RedirectSlaveToMasters<TKey> AddRedirect( TKey slaveKey, TKey masterKey )
        {
            // A master is listed once per slave, however often it is added.
            if ( !_dictionary.TryGetValue( slaveKey, out var masterKeys ) )
            {
                // The set is created together with its first master, and only whole slaves are
                // removed. So every stored slave has at least one master, and GetSlaveKeys never
                // lists a slave without masters.
                masterKeys = new HashSet<TKey>();
                _dictionary.Add( slaveKey, masterKeys );
            }

            masterKeys.Add( masterKey );
            // Returning this allows chaining: AddRedirect(s, m1).AddRedirect(s, m2) leaves s with
            // masters m1 and m2.
            return this;
        }

        public override IEnumerable<TKey> GetMasterKeys( TKey slaveKey )
        {
            return _dictionary.TryGetValue( slaveKey, out var masterKeys ) ? masterKeys.ToList() : Enumerable.Empty<TKey>();
        }

        public override IEnumerable<TKey> GetSlaveKeys() => _dictionary.Keys.ToList();

        public override void RemoveRedirects( IEnumerable<TKey> slaveKeys )
        {
            foreach ( var slaveKey in slaveKeys.CheckNull() )
            {
                _dictionary.Remove( slaveKey );
            }
        }

        public override IEnumerable<(TKey slaveKey, TKey masterKey)> ToFlatEnumeration()
        {
            // Yields one pair per slave–master link, so a slave with two masters gives two pairs.
            return _dictionary.SelectMany( kvp => kvp.Value.Select( masterKey => (kvp.Key, masterKey) ) ).ToList();
        }
    }
}
