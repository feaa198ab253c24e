/*
 * Stores permissions as a two-level map: each entity key leads to a UserPermissions, which maps
 * user keys to PermissionsHolder values. The abstract members are the dictionary-like operations
 * that concrete stores and wrapper views override. The shared helpers here (merging, copying,
 * wrapping) are written only against those members, so they work the same on any implementation.
 * Create picks the backing store from a concurrency flag. ApplyKeyConverter, AsReadOnly,
 * AsReadOnlyWithFilter and CreateMutableValueCopyLazy each wrap this instance in a view that
 * forwards to it instead of copying data.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evvitor;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
    [DebuggerDisplay("EntityUserPermissions: {DebuggerDisplay}")]
    public abstract class EntityUserPermissions<TKey> : IEnumerable<KeyValuePair<TKey, UserPermissions<TKey>>>
    {
        #region Constructors

        protected EntityUserPermissions()
        {
        }
        #endregion

        #region Methods

        public abstract bool IsConcurrent { get; }
	    public abstract bool IsReadOnly { get; }
	    internal abstract string DebuggerDisplay { get; }
	    public abstract UserPermissions<TKey> AddOrUpdate(TKey key, Func<TKey, UserPermissions<TKey>> addValueFactory, Func<TKey, UserPermissions<TKey>, UserPermissions<TKey>> updateValueFactory);
	    public abstract void Clear();
	    public abstract IEnumerator<KeyValuePair<TKey, UserPermissions<TKey>>> GetEnumerator();
	    public abstract UserPermissions<TKey> GetOrAdd(TKey key, Func<TKey, UserPermissions<TKey>> valueFactory);
	    public abstract bool IsEmpty();
	    public abstract bool TryGetValue(TKey key, out UserPermissions<TKey> value);
	    public abstract bool TryRemove(TKey key, out UserPermissions<TKey> value);
	    /// <summary>
	    /// Built lazily over GetEnumerator, so each enumeration reflects the contents at that time,
	    /// including any filtering or key conversion done by a wrapper.
	    /// </summary>
	    public IEnumerable<TKey> Keys => this.Select(kvp => kvp.Key);

        public static EntityUserPermissions<TKey> Create(bool concurrent)
	    {
            if (concurrent == true)
                return new EntityUserPermissionsConcurrent<TKey>();
            else
                return new EntityUserPermissionsSingleThread<TKey>();
        }

        /// <summary>
        /// Merges entity by entity and returns this for chaining. If an entity is missing here, the
        /// other's UserPermissions object itself is stored, not a copy. If it is present, the
        /// existing UserPermissions absorbs the other's entries through its own AddOrUpdateRange,
        /// where the incoming holder replaces the one stored for the same user.
        /// </summary>
        public EntityUserPermissions<TKey> AddOrUpdateRange(params EntityUserPermissions<TKey>[] others)
        {
            foreach (var other in others.CheckNull().ExcludeNullValues())
            {
                foreach (var otherUP in other)
                {
                    AddOrUpdate(otherUP.Key, _ => otherUP.Value, (_, currentUPValue) => { currentUPValue.AddOrUpdateRange(otherUP.Value); return currentUPValue; });
                }
            }
            return this;
        }

        /// <summary>
        /// Same walk as AddOrUpdateRange. For an entity already present,
        /// UserPermissions.AggregateWith combines holders for users on both sides instead of
        /// replacing them, and the existing object is kept and returned from the update factory.
        /// </summary>
        public EntityUserPermissions<TKey> AggregateWith(params EntityUserPermissions<TKey>[] others)
        {
            foreach (var other in others.CheckNull().ExcludeNullValues())
            {
                foreach (var otherUP in other)
                {
                    AddOrUpdate(otherUP.Key, _ => otherUP.Value, (_, currentUPValue) => { currentUPValue.AggregateWith(otherUP.Value); return currentUPValue; });
                }
            }
            return this;
        }

        /// <summary>
        /// Returns a live view over this instance with no data copied. The forward converter maps
        /// keys coming out and the reverse converter maps keys going in, so the two must undo each
        /// other.
        /// </summary>
        public EntityUserPermissions<TNewKey> ApplyKeyConverter<TNewKey>(Func<TKey, TNewKey> keyConverter, Func<TNewKey, TKey> reverseKeyConverter)
        {
            return new EntityUserPermissionsKeyConversionWrapper<TNewKey, TKey>(this, keyConverter, reverseKeyConverter);
        }

	    /// <summary>
	    /// Returns this when it is already read-only, so repeated calls don't stack wrappers.
	    /// </summary>
	    public EntityUserPermissions<TKey> AsReadOnly()
        {
            if (IsReadOnly == true)
                return this;
            else
                return new EntityUserPermissionsReadOnlyWrapper<TKey>(this);
        }

        /// <summary>
        /// A null filter leaves that level unfiltered. With both null, this is the same as
        /// AsReadOnly. The entity filter limits the outer keys, and the user filter is applied
        /// inside each entity's UserPermissions.
        /// </summary>
        public EntityUserPermissions<TKey> AsReadOnlyWithFilter(HashSet<TKey> entityFilter, HashSet<TKey> userFilter)
        {
            if (entityFilter == null && userFilter == null)
            {
                return AsReadOnly();
            }
            return new EntityUserPermissionsReadOnlyWithFilterWrapper<TKey>(this, entityFilter, userFilter);
        }

        public EntityUserPermissions<TKey> CreateMutableValueCopyLazy(bool concurrent)
        {
            return new EntityUserPermissionsMutableLazyCopy<TKey>(this, concurrent);
        }

	    /// <summary>
	    /// Copies both levels: a new outer map plus a new UserPermissions per entity via its
	    /// CreateValueCopy. The PermissionsHolder values are placed into the copy as they are.
	    /// GetOrAdd keeps the first value if a key is met twice.
	    /// </summary>
	    public EntityUserPermissions<TKey> CreateValueCopy(bool concurrent)
        {
            var copy = EntityUserPermissions<TKey>.Create(concurrent);
            foreach (var kvp in this)
            {
                copy.GetOrAdd(kvp.Key, _ => kvp.Value.CreateValueCopy(concurrent));
            }
            return copy;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
		#endregion
	} // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
