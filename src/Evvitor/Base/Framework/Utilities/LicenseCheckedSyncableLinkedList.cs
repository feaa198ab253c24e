using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// An ordered list of configuration entries that carry a required licence. The list keeps
    /// every entry (so the configuration is written back whole), while the lookups created from it
    /// hold only the entries whose licence is granted (see <see cref="LicenseUtility.CheckLicense{T}"/>).
    /// </summary>
    /// <typeparam name="T">The type of the entries.</typeparam>
    public class LicenseCheckedSyncableLinkedList<T> : SyncableLinkedList<T>
        where T : IRequiredLicense
    {
        public new ReadOnlyDictionary<TKey, T> CreateDictionary<TKey>(
            Func<T, TKey> keySelector,
            IEqualityComparer<TKey> comparer,
            Predicate<T> condition = null)
        {
            return base.CreateDictionary(keySelector, comparer, WithLicenseCheck(condition));
        }

        public new ReadOnlyDictionary<TKey, TReturnValue> CreateDictionary<TKey, TReturnValue>(
            Func<T, TKey> keySelector,
            Func<T, TReturnValue> valueSelector,
            IEqualityComparer<TKey> comparer,
            Predicate<T> condition = null)
        {
            return base.CreateDictionary(keySelector, valueSelector, comparer, WithLicenseCheck(condition));
        }

        public new ReadOnlyDictionary<TKey, IEnumerable<TReturnValue>> CreateGroupedDictionary<TKey, TReturnValue>(
            Func<T, TKey> keySelector,
            Func<T, TReturnValue> valueSelector,
            Predicate<T> condition = null)
        {
            return base.CreateGroupedDictionary(keySelector, valueSelector, WithLicenseCheck(condition));
        }

        private static Predicate<T> WithLicenseCheck(Predicate<T> condition)
        {
            return item => item.CheckLicense() && (condition == null || condition(item));
        }
    }
}
