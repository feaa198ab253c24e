/*
 * Extends the read-only user permission view so that only keys in a given set are visible. A null
 * set means nothing is filtered. Writes still throw through the base class.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    class UserPermissionsReadOnlyWithFilterWrapper<TKey> : UserPermissionsReadOnlyWrapper<TKey>
    {
        private readonly HashSet<TKey> _userFilter;

        public UserPermissionsReadOnlyWithFilterWrapper( UserPermissions<TKey> source, HashSet<TKey> userFilter ) : base( source )
        {
            _userFilter = userFilter;
        }

        /// <summary>
        /// Shows the filter size, or blank when there is no filter.
        /// </summary>
        internal override string DebuggerDisplay => $"FilteredReadOnly User={_userFilter?.Count} => ({_source.DebuggerDisplay})";

        public override IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator()
        {
            // For example, with filter {a} and source keys a and b, only a is yielded. The
            // filtering is applied lazily on each enumeration.
            return _source.Where( kvp => _userFilter == null || _userFilter.Contains( kvp.Key ) ).GetEnumerator();
        }

        public override bool TryGetValue(TKey key, out PermissionsHolder value)
        {
            // A key outside the filter reports a miss without asking the source, even if the
            // source holds it.
            if ( _userFilter != null && !_userFilter.Contains( key ) )
            {
                value = default;
                return false;
            }
            return _source.TryGetValue( key, out value );
        }
    }
}
