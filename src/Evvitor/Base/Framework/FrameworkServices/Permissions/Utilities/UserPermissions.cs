/*
 * Maps user keys to PermissionsHolder values and forms the inner level of EntityUserPermissions.
 * Concrete stores and wrapper views supply the abstract dictionary-like members, and the helpers
 * here use only those members. The helpers differ in how they treat a key that is already present.
 * AddOrUpdateRange and SetPermissions replace the stored holder. AggregatePermissions stores
 * PermissionsHolder.Aggregate of old and new. AggregateWith calls Aggregate on the existing holder
 * and keeps that holder. LimitPermissions stores PermissionsHolder.LimitTo of the existing holder
 * and the given value.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Evvitor;
using System.Collections;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
	[DebuggerDisplay("UserPermissions: {DebuggerDisplay}")]
    public abstract class UserPermissions<TKey> : IEnumerable<KeyValuePair<TKey, PermissionsHolder>>
    {
        #region Constructors

        protected UserPermissions()
        {
        }
        #endregion

        #region Methods

        public abstract bool IsConcurrent { get; }
	    public abstract bool IsReadOnly { get; }
	    internal abstract string DebuggerDisplay { get; }
	    public abstract PermissionsHolder AddOrUpdate(TKey key, Func<TKey, PermissionsHolder> addValueFactory, Func<TKey, PermissionsHolder, PermissionsHolder> updateValueFactory);
	    public abstract IEnumerator<KeyValuePair<TKey, PermissionsHolder>> GetEnumerator();
	    public abstract PermissionsHolder GetOrAdd(TKey key, Func<TKey, PermissionsHolder> valueFactory);
	    public abstract bool TryGetValue(TKey key, out PermissionsHolder value);
	    public abstract bool TryRemove(TKey key, out PermissionsHolder value);
	    /// <summary>
	    /// Projected lazily from GetEnumerator, so wrappers' filtering and key conversion apply to
	    /// the keys too.
	    /// </summary>
	    public IEnumerable<TKey> Keys => this.Select(kvp => kvp.Key);

        public static UserPermissions<TKey> Create(bool concurrent)
	    {
            if (concurrent == true)
                return new UserPermissionsConcurrent<TKey>();
            else
                return new UserPermissionsSingleThread<TKey>();
        }

        /// <summary>
        /// Merges into this instance and returns it. For a user present on both sides, the incoming
        /// holder replaces the existing one, so with several others the last one listed wins.
        /// </summary>
        public UserPermissions<TKey> AddOrUpdateRange(params UserPermissions<TKey>[] others)
        {
            foreach (var other in others.CheckNull().ExcludeNullValues())
            {
                foreach (var otherPH in other)
                {
                    AddOrUpdate(otherPH.Key, _ => otherPH.Value, (_, __) => otherPH.Value);
                }
            }
            return this;
        }

        /// <summary>
        /// A missing key gets value as is; a present key gets the result of
        /// PermissionsHolder.Aggregate(existing, value).
        /// </summary>
        public void AggregatePermissions(TKey key, PermissionsHolder value)
        {
            AddOrUpdate(key, _ => value, (_, existing) => PermissionsHolder.Aggregate(existing, value));
        }

        public UserPermissions<TKey> AggregateWith(params UserPermissions<TKey>[] others)
        {
            foreach (var other in others.CheckNull().ExcludeNullValues())
            {
                foreach (var otherPH in other)
                {
                    // The existing holder is kept as the stored value after its Aggregate call,
                    // rather than being replaced by the incoming one.
                    AddOrUpdate(otherPH.Key, _ => otherPH.Value, (_, currentUHValue) => { currentUHValue.Aggregate(otherPH.Value); return currentUHValue; });
                }
            }
            return this;
        }

        public UserPermissions<TNewKey> ApplyKeyConverter<TNewKey>(Func<TKey, TNewKey> keyConverter, Func<TNewKey, TKey> reverseKeyConverter)
        {
            return new UserPermissionsKeyConversionWrapper<TNewKey, TKey>(this, keyConverter, reverseKeyConverter);
        }

	    public UserPermissions<TKey> AsReadOnly()
        {
            if (IsReadOnly == true)
                return this;
            else
                return new UserPermissionsReadOnlyWrapper<TKey>(this);
        }

        /// <summary>
        /// A null filter means no user restriction, so this is the same as AsReadOnly.
        /// </summary>
        public UserPermissions<TKey> AsReadOnlyWithFilter(HashSet<TKey> userFilter)
        {
            if (userFilter == null)
            {
                return AsReadOnly();
            }
            return new UserPermissionsReadOnlyWithFilterWrapper<TKey>(this, userFilter);
        }

        /// <summary>
        /// Defaults to a single-thread copy when no flag is given, unlike the entity-level version,
        /// which requires one.
        /// </summary>
        public UserPermissions<TKey> CreateMutableValueCopyLazy(bool concurrent = false)
        {
            return new UserPermissionsMutableLazyCopy<TKey>(this, concurrent);
        }

	    /// <summary>
	    /// Copies only the map; the same holder values are placed in the new store. GetOrAdd keeps
	    /// the first value for any key seen twice.
	    /// </summary>
	    public UserPermissions<TKey> CreateValueCopy(bool concurrent)
        {
            var copy = Create(concurrent);
            foreach (var kvp in this)
            {
                copy.GetOrAdd(kvp.Key, _ => kvp.Value);
            }
            return copy;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// This only narrows what is already stored. A missing key gets default(PermissionsHolder)
        /// instead of value, and a present one becomes LimitTo(existing, value).
        /// </summary>
        public void LimitPermissions(TKey key, PermissionsHolder value)
        {
            AddOrUpdate(key, _ => default(PermissionsHolder), (_, existing) => PermissionsHolder.LimitTo(existing, value));
        }

        /// <summary>
        /// Replaces unconditionally, whether or not the key exists, and returns what AddOrUpdate
        /// stored, which is value.
        /// </summary>
        public PermissionsHolder SetPermissions(TKey key, PermissionsHolder value)
        {
            return AddOrUpdate(key, _ => value, (_, __) => value);
        }
		#endregion
	} // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
