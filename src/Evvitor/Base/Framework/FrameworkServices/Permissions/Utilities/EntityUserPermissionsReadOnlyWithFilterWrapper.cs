/*
 * Narrows a read-only view of an EntityUserPermissions. Only entities whose keys are in the entity
 * filter are visible, and inside each visible entity only users in the user filter are visible. A
 * null filter leaves that level unrestricted. Enumeration, IsEmpty and TryGetValue are overridden
 * to apply the filters, and each returned UserPermissions is itself a filtered read-only view.
 */
using Evvitor;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    internal class EntityUserPermissionsReadOnlyWithFilterWrapper<TKey> : EntityUserPermissionsReadOnlyWrapper<TKey>
    {
        private readonly HashSet<TKey> _entityFilter;

        private readonly HashSet<TKey> _userFilter;

        #region Constructors

        internal EntityUserPermissionsReadOnlyWithFilterWrapper(EntityUserPermissions<TKey> source, HashSet<TKey> entityFilter, HashSet<TKey> userFilter)
            : base(source)
        {
            _entityFilter = entityFilter;
            _userFilter = userFilter;
        }

        #endregion

        #region Properties & Methods

        internal override string DebuggerDisplay => $"FilteredReadOnly Entities={_entityFilter?.Count} User={_userFilter?.Count} => ({_source.DebuggerDisplay})";

        /// <summary>
        /// Filters lazily per enumeration, so changes to the source or to the filter sets show up
        /// on the next pass.
        /// </summary>
        public override IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>> GetEnumerator()
        {
            return 
                (from skvp in _source
                    where _entityFilter == null || _entityFilter.Contains(skvp.Key)
                    select new KeyValuePair<TKey, UserPermissions<TKey>>(skvp.Key, skvp.Value.AsReadOnlyWithFilter(_userFilter)) into kvp
                    select kvp)
            .GetEnumerator();
        }

        /// <summary>
        /// Cannot ask the source, because the filters may hide every entry. It tests the filtered
        /// enumeration of this wrapper instead.
        /// </summary>
        public override bool IsEmpty()
        {
            return LinqUtility.IsEmpty<KeyValuePair<TKey, UserPermissions<TKey>>>(this);
        }

        public override bool TryGetValue(TKey key, out UserPermissions<TKey> value)
        {
            // Keys outside a non-null entity filter are reported missing without consulting the
            // source.
            if (_entityFilter != null && _entityFilter.Contains(key) == false)
            {
                value = null;
                return false;
            }

            var result = _source.TryGetValue(key, out value);

            // The user filter is applied to the found value; when _userFilter is null, this falls
            // back to a plain read-only view.
            value = value?.AsReadOnlyWithFilter(_userFilter);

            return result;
        }
        #endregion
    } // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
