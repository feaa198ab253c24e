/*
 * Maps each slave key to one or more master keys. The abstract members cover adding single
 * redirects, looking them up, removing them and listing every pair. Create chooses between the two
 * implementations by the concurrency flag. AddRedirects, AggregateWith, ApplyKeyConverter and
 * AsReadOnly are built only on those members, so they behave the same over any implementation or
 * view.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Evvitor;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
{
	[DebuggerDisplay("RedirectSlaveToMasters: {DebuggerDisplay}")]
	public abstract class RedirectSlaveToMasters<TKey>
	{
		#region // Field(s)
		#endregion

		#region // Constructor(s)

		protected RedirectSlaveToMasters()
		{
		}
		#endregion

		#region Methods
	    public abstract string DebuggerDisplay { get; }
	    public abstract bool IsConcurrent { get; }
	    public abstract bool IsReadOnly { get; }
	    public abstract RedirectSlaveToMasters<TKey> AddRedirect(TKey slaveKey, TKey masterKey);
	    public abstract IEnumerable<TKey> GetMasterKeys(TKey slaveKey);
	    public abstract IEnumerable<TKey> GetSlaveKeys();
	    public abstract void RemoveRedirects(IEnumerable<TKey> slaveKeys);
	    public abstract IEnumerable<(TKey slaveKey, TKey masterKey)> ToFlatEnumeration();

        public static RedirectSlaveToMasters<TKey> Create(bool concurrent)
	    {
            if (concurrent == false)
                return new RedirectSlaveToMastersSingleThread<TKey>();
            else
                return new RedirectSlaveToMastersConcurrent<TKey>();
        }

        /// <summary>
        /// Adds each master by a separate AddRedirect call, so for n master keys this makes n
        /// calls; the value AddRedirect returns is not used here.
        /// </summary>
        public void AddRedirects(TKey slaveKey, IEnumerable<TKey> masterKeys)
	    {
	        foreach (var masterKey in masterKeys.CheckNull().ExcludeNullValues())
	        {
	            AddRedirect(slaveKey, masterKey);
	        }
	    }

	    /// <summary>
	    /// Copies every slave-to-master pair of other into this instance by reading other's slave
	    /// keys and then each one's masters. It returns this for chaining.
	    /// </summary>
	    public RedirectSlaveToMasters<TKey> AggregateWith(RedirectSlaveToMasters<TKey> other)
	    {
	        foreach (var slaveKey in (other?.GetSlaveKeys()).CheckNull().ExcludeNullValues())
	        {
	            AddRedirects(slaveKey, other?.GetMasterKeys(slaveKey));
	        }
	        return this;
	    }

	    /// <summary>
	    /// Returns a live view with no copying; as with the other converters, the forward and
	    /// reverse functions must undo each other.
	    /// </summary>
	    public RedirectSlaveToMasters<TNewKey> ApplyKeyConverter<TNewKey>(Func<TKey, TNewKey> keyConverter, Func<TNewKey, TKey> reverseKeyConverter)
	    {
	        return new RedirectSlaveToMastersKeyConversionWrapper<TNewKey, TKey>(this, keyConverter, reverseKeyConverter);
	    }

	    /// <summary>
	    /// Wraps only when not already read-only, so repeated calls return the same instance rather
	    /// than nested wrappers.
	    /// </summary>
	    public RedirectSlaveToMasters<TKey> AsReadOnly()
	    {
	        if (IsReadOnly == false)
	        {
	            return new RedirectSlaveToMastersReadOnlyWrapper<TKey>(this);
	        }
	        return this;
	    }
		#endregion
	} // class
} // namespace Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities
