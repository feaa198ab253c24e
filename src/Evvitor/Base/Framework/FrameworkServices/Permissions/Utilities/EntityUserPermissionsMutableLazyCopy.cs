/*
 * Gives a writable copy of an EntityUserPermissions that postpones copying until the first write.
 * Reads go to a read-only view of the source until then. The first write builds a new outer map
 * whose values are lazy copies of each entity's UserPermissions, so the inner maps are copied only
 * when they are written too. After that point every read and write uses the copy, and the source
 * is not written through this object.
 */
using Evvitor;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    internal class EntityUserPermissionsMutableLazyCopy<TKey> : EntityUserPermissions<TKey>
    {
        #region Private fields

        #region Provided

        private readonly bool _concurrent;

        /// <summary>
        /// Taken through AsReadOnly so that writes made here do not go to the source; they trigger
        /// the copy instead.
        /// </summary>
        private readonly EntityUserPermissions<TKey> _sourceAsReadOnly;

        #endregion

        #region Created

        /// <summary>
        /// Null until the first write. It is set only through CompareExchange against null, so once
        /// stored it is not replaced.
        /// </summary>
        private EntityUserPermissions<TKey> _mutableCopy;

        #endregion

        #endregion

        #region Constructors

        #region Construction

        internal EntityUserPermissionsMutableLazyCopy(EntityUserPermissions<TKey> source, bool concurrent)
        {
            _sourceAsReadOnly = source.AsReadOnly();
            _concurrent = concurrent;
            _mutableCopy = null;
        }

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Before the first write this reports the source's flag; afterwards it reports the copy's,
        /// which follows _concurrent, so the value can change once something is written.
        /// </summary>
        public override bool IsConcurrent => GetCurrentInstance(writeAccess: false).IsConcurrent;

        /// <summary>
        /// Always false, even over a read-only source, because writes go to the private copy.
        /// </summary>
        public override bool IsReadOnly => false;

        internal override string DebuggerDisplay => $"MutableLazyCopy Copied={_mutableCopy != null} => ({GetCurrentInstance(writeAccess: false).DebuggerDisplay})";

        #endregion

        #region Methods

        public override UserPermissions<TKey> AddOrUpdate(TKey key, System.Func<TKey, UserPermissions<TKey>> addValueFactory, System.Func<TKey, UserPermissions<TKey>, UserPermissions<TKey>> updateValueFactory)
        {
            var current = GetCurrentInstance(writeAccess: true);
            return current.AddOrUpdate(key, addValueFactory, updateValueFactory);
        }

        /// <summary>
        /// Clear counts as a write: it first builds the full copy and then empties it, leaving the
        /// source untouched.
        /// </summary>
        public override void Clear()
        {
            var current = GetCurrentInstance(writeAccess: true);
            current.Clear();
        }

        public override IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>> GetEnumerator()
        {
            return GetCurrentInstance(writeAccess: false).GetEnumerator();
        }

        public override UserPermissions<TKey> GetOrAdd(TKey key, System.Func<TKey, UserPermissions<TKey>> valueFactory)
        {
            var current = GetCurrentInstance(writeAccess: true);
            return current.GetOrAdd(key, valueFactory);
        }

        public override bool IsEmpty()
        {
            return GetCurrentInstance(writeAccess: false).IsEmpty();
        }

        /// <summary>
        /// Before any write, the returned UserPermissions comes from the read-only source. After
        /// the copy exists, it is that entity's lazy copy, so changes to it stay within this
        /// object.
        /// </summary>
        public override bool TryGetValue(TKey key, out UserPermissions<TKey> value)
        {
            return GetCurrentInstance(writeAccess: false).TryGetValue(key, out value);
        }

        /// <summary>
        /// Treated as a write even when the key is absent, so a failed removal still triggers the
        /// copy.
        /// </summary>
        public override bool TryRemove(TKey key, out UserPermissions<TKey> value)
        {
            return GetCurrentInstance(writeAccess: true).TryRemove(key, out value);
        }

        /// <summary>
        /// Reads return the copy if it exists, otherwise the read-only source. A write builds the
        /// copy the first time it is needed and then returns it.
        /// </summary>
        private EntityUserPermissions<TKey> GetCurrentInstance(bool writeAccess)
        {
            if (writeAccess == false)
            {
                return _mutableCopy ?? _sourceAsReadOnly;
            }

            if (_mutableCopy == null)
            {
                var mutableCopy = EntityUserPermissions<TKey>.Create(_concurrent);

                // Enumerating this calls GetCurrentInstance with writeAccess false. Since
                // _mutableCopy is still null, that reads the source and does not recurse into
                // building the copy.
                foreach (var kvp in this)
                {
                    // Each entity's UserPermissions becomes its own lazy copy with the same
                    // concurrency flag, so the inner maps are duplicated only when written.
                    mutableCopy.GetOrAdd(kvp.Key, _ => kvp.Value.CreateMutableValueCopyLazy(_concurrent));
                }

                // Assigned only after the loop completes, so a reader never sees a half-filled
                // copy; two threads writing at once may each build one, but only the first stored is kept.
                System.Threading.Interlocked.CompareExchange(ref _mutableCopy, mutableCopy, null);
            }
            // Reads the field instead of the local copy, so a thread that lost the exchange uses
            // the copy another thread stored.
            return _mutableCopy;
        }

        #endregion
    } // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
