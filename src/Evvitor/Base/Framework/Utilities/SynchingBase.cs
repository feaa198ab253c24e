/*
 * Builds lookup collections (dictionaries, grouped dictionaries, multi-key dictionaries and hash
 * sets) over a set of TValue items and keeps them current. Each Create method makes an empty
 * collection and registers a Synched entry holding an optional filter and three callbacks. A
 * derived class then reports changes through OnAdded, OnRemoved and OnReset, which pass each
 * change to every registered entry whose filter accepts the item. A collection therefore holds
 * nothing until OnAdded or OnReset is called after its creation; items present earlier reach it
 * only through a reset.
 */
using Evvitor.Base.Framework.Exceptions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// Generic base whose collection methods all project items of type TValue; a null condition
    /// argument anywhere means every item is accepted.
    /// </summary>
    public class SynchingBase<TValue>
    {
        public ReadOnlyDictionary<TKey, TValue> CreateDictionary<TKey>(
             Func<TValue, TKey> keySelector,
             IEqualityComparer<TKey> comparer,
             Predicate<TValue> condition = null)
        {
            // Values are the items themselves; routes to the four-argument overload with
            // TReturnValue set to TValue.
            return CreateDictionary<TKey, TValue>(keySelector, o => o, comparer, condition);
        }

        public ReadOnlyDictionary<TKey, TValue> CreateDictionary<TKey>(Func<TValue, TKey> keySelector, Predicate<TValue> condition = null)
        {
            // Same as the overload above but with the key type's default equality comparer.
            return CreateDictionary<TKey, TValue>(keySelector, o => o, condition);
        }

        public ReadOnlyDictionary<string, TValue> CreateDictionary(Func<TValue, string> keySelector, Predicate<TValue> condition = null)
        {
            // String keys compare case-insensitively by ordinal, so items keyed "Abc" and "ABC"
            // share one key and the second Dictionary.Add throws.
            return CreateDictionary<string, TValue>(keySelector, o => o, StringComparer.OrdinalIgnoreCase, condition);
        }

        public ReadOnlyDictionary<TKey, TReturnValue> CreateDictionary<TKey, TReturnValue>(
            Func<TValue, TKey> keySelector,
            Func<TValue, TReturnValue> valueSelector,
            Predicate<TValue> condition = null)
        {
            return CreateDictionary(keySelector, valueSelector, null, condition);
        }

        public ReadOnlyDictionary<TKey, TReturnValue> CreateDictionary<TKey, TReturnValue>(
            Func<TValue, TKey> keySelector,
            Func<TValue, TReturnValue> valueSelector,
            IEqualityComparer<TKey> comparer,
            Predicate<TValue> condition = null)
        {
            // Only the selectors are required; comparer and condition may be null.
            if (keySelector == null)
            {
                throw new ParameterException("keySelector", "CreateDictionary");
            }
            if (valueSelector == null)
            {
                throw new ParameterException("valueSelector", "CreateDictionary");
            }

            var dictionary = comparer == null ? new Dictionary<TKey, TReturnValue>() : new Dictionary<TKey, TReturnValue>(comparer);

            SyncDictionary(keySelector, valueSelector, dictionary, condition);

            // The read-only wrapper keeps a reference to the dictionary, so callers see later
            // synchronized changes but cannot modify it themselves.
            return new ReadOnlyDictionary<TKey, TReturnValue>(dictionary);
        }

        public ReadOnlyDictionary<TKey, IEnumerable<TReturnValue>> CreateGroupedDictionary<TKey, TReturnValue>(
            Func<TValue, TKey> keySelector,
            Func<TValue, TReturnValue> valueSelector,
            IEqualityComparer<TKey> comparer,
            Predicate<TValue> condition = null)
        {
            if (keySelector == null)
            {
                throw new ParameterException("keySelector", "CreateGroupedDictionary");
            }
            if (valueSelector == null)
            {
                throw new ParameterException("valueSelector", "CreateGroupedDictionary");
            }

            // Groups use a ConcurrentDictionary for its GetOrAdd; each value stored is a List that
            // the callbacks cast back to add and remove members.
            var dictionary = comparer == null ? new ConcurrentDictionary<TKey, IEnumerable<TReturnValue>>() : new ConcurrentDictionary<TKey, IEnumerable<TReturnValue>>(comparer);

            SyncDictionary(keySelector, valueSelector, dictionary, condition);

            return new ReadOnlyDictionary<TKey, IEnumerable<TReturnValue>>(dictionary);
        }

        public ReadOnlyDictionary<TKey, IEnumerable<TValue>> CreateGroupedDictionary<TKey>(Func<TValue, TKey> keySelector, IEqualityComparer<TKey> comparer, Predicate<TValue> condition = null)
        {
            return CreateGroupedDictionary(keySelector, o => o, comparer, condition);
        }

        public ReadOnlyDictionary<TKey, IEnumerable<TValue>> CreateGroupedDictionary<TKey>(Func<TValue, TKey> keySelector, Predicate<TValue> condition = null)
        {
            // The named condition argument binds to the three-argument overload, which passes a
            // null comparer.
            return CreateGroupedDictionary(keySelector, o => o, condition: condition);
        }

        public ReadOnlyDictionary<TKey, IEnumerable<TReturnValue>> CreateGroupedDictionary<TKey, TReturnValue>(
            Func<TValue, TKey> keySelector,
            Func<TValue, TReturnValue> valueSelector,
            Predicate<TValue> condition = null)
        {
            return CreateGroupedDictionary(keySelector, valueSelector, null, condition);
        }
        
        /// <summary>
        /// Returns the HashSet itself rather than a read-only view, so callers can change it
        /// directly; the condition has no default here.
        /// </summary>
        public HashSet<TReturnValue> CreateHashSet<TObject, TReturnValue>(
            Func<TValue, TReturnValue> valueSelector,
            IEqualityComparer<TReturnValue> comparer,
            Predicate<TValue> condition)
        {
            if (valueSelector == null)
            {
                throw new ParameterException("valueSelector", "CreateHashSet");
            }

            var hashset = comparer == null ? new HashSet<TReturnValue>() : new HashSet<TReturnValue>(comparer);

            // Values from different items can coincide: items A and B both selecting 5 store one
            // 5, and removing A takes 5 out even though B remains.
            SyncDictionary(valueSelector, hashset, condition);

            return hashset;
        }

        /// <summary>
        /// Each item may contribute several keys, all mapped to the same selected value; no
        /// condition filter is offered, so every item takes part.
        /// </summary>
        public ReadOnlyDictionary<TKey, TReturnValue> CreateMultiDictionary<TKey, TReturnValue>(
            Func<TValue, IEnumerable<TKey>> keySelectors,
            Func<TValue, TReturnValue> valueSelector,
            IEqualityComparer<TKey> comparer)
        {
            if (keySelectors == null)
            {
                throw new ParameterException("keySelectors", "CreateMultiDictionary");
            }
            if (valueSelector == null)
            {
                throw new ParameterException("valueSelector", "CreateMultiDictionary");
            }

            var dictionary = comparer == null ? new Dictionary<TKey, TReturnValue>() : new Dictionary<TKey, TReturnValue>(comparer);

            SyncDictionary(keySelectors, valueSelector, dictionary, null);

            return new ReadOnlyDictionary<TKey, TReturnValue>(dictionary);
        }

        public ReadOnlyDictionary<TKey, TReturnValue> CreateMultiDictionary<TKey, TReturnValue>(Func<TValue, IEnumerable<TKey>> keySelectors, Func<TValue, TReturnValue> valueSelector)
        {
            return CreateMultiDictionary(keySelectors, valueSelector, null);
        }

        public ReadOnlyDictionary<TKey, TValue> CreateMultiDictionary<TKey>(Func<TValue, IEnumerable<TKey>> keySelectors, IEqualityComparer<TKey> comparer)
        {
            return CreateMultiDictionary(keySelectors, o => o, comparer);
        }

        /// <summary>
        /// Called by derived classes after an item joins the source; each registration whose
        /// condition accepts the item, or that has none, updates its collection.
        /// </summary>
        protected void OnAdded(TValue item)
        {
            foreach (var sync in _synched)
            {
                if (sync.Condition?.Invoke(item) ?? true)
                    sync.OnAdded(item);
            }
        }

        /// <summary>
        /// Mirror of OnAdded for removals; the condition is evaluated again on the item, so an item
        /// that no longer matches is not removed from filtered collections.
        /// </summary>
        protected void OnRemoved(TValue item)
        {
            foreach (var sync in _synched)
            {
                if (sync.Condition?.Invoke(item) ?? true)
                    sync.OnRemoved(item);
            }
        }

        protected void OnReset(IEnumerable<TValue> items)
        {
            foreach (var sync in _synched)
            {
                // The filter is applied lazily per registration, so the items sequence is
                // enumerated once for each registered collection and must yield the same items
                // each time for all collections to agree.
                sync.OnReset(items.Where(i => sync.Condition?.Invoke(i) ?? true));
            }
        }
        /// <summary>
        /// One registration: an optional filter plus the callbacks that apply an add, a remove or a
        /// full reload to one collection.
        /// </summary>
        private class Synched
        {
            public Predicate<TValue> Condition;
            public Action<TValue> OnAdded;
            public Action<TValue> OnRemoved;
            public Action<IEnumerable<TValue>> OnReset;
        }

        /// <summary>
        /// Registrations in creation order; the shown members only append to this list, so every
        /// created collection stays subscribed for the object's lifetime.
        /// </summary>
        private List<Synched> _synched = new List<Synched>();

        private void SyncDictionary<TKey, TReturnValue>(
            Func<TValue, IEnumerable<TKey>> keySelectors,
            Func<TValue, TReturnValue> valueSelector,
            Dictionary<TKey, TReturnValue> dictionary,
            Predicate<TValue> condition)
        {
            _synched.Add(new Synched
            {
                Condition = condition,
                OnAdded = item =>
                {
                    // Every key the item yields is added with the same value; a key already
                    // present, whether from this item or another, makes Dictionary.Add throw
                    // ArgumentException.
                    foreach (var key in keySelectors(item))
                    {
                        dictionary.Add(key, valueSelector(item));
                    }
                },
                OnRemoved = item =>
                {
                    // Keys are recomputed from the item at removal time, so it removes whatever
                    // keys the item yields then; absent keys are ignored by Dictionary.Remove.
                    foreach (var key in keySelectors(item))
                    {
                        dictionary.Remove(key);
                    }
                },
                OnReset = items =>
                {
                    // A reset clears first, so it replaces the whole contents with the filtered
                    // items passed in.
                    dictionary.Clear();
                    foreach (var item in items)
                    {
                        foreach (var key in keySelectors(item))
                        {
                            dictionary.Add(key, valueSelector(item));
                        }
                    }
                }
            });
        }

        private void SyncDictionary<TReturnValue>(
            Func<TValue, TReturnValue> selector,
            HashSet<TReturnValue> hashSet,
            Predicate<TValue> condition)
        {
            _synched.Add(new Synched
            {
                Condition = condition,
                OnAdded = item => hashSet.Add(selector(item)),
                OnRemoved = item => hashSet.Remove(selector(item)),
                OnReset = items =>
                {
                    hashSet.Clear();
                    foreach (var item in items)
                    {
                        hashSet.Add(selector(item));
                    }
                }
            });
        }

        private void SyncDictionary<TKey, TReturnValue>(
            Func<TValue, TKey> keySelector,
            Func<TValue, TReturnValue> valueSelector,
            Dictionary<TKey, TReturnValue> dictionary,
            Predicate<TValue> condition)
        {
            // One entry per item: OnAdded throws on a duplicate key, and OnRemoved drops the key
            // even if the value stored there came from a different item.
            _synched.Add(new Synched
            {
                Condition = condition,
                OnAdded = item => dictionary.Add(keySelector(item), valueSelector(item)),
                OnRemoved = item => dictionary.Remove(keySelector(item)),
                OnReset = items =>
                {
                    dictionary.Clear();
                    foreach (var item in items)
                    {
                        dictionary.Add(keySelector(item), valueSelector(item));
                    }
                }
            });
        }

        private void SyncDictionary<TKey, TReturnValue>(
            Func<TValue, TKey> keySelector,
            Func<TValue, TReturnValue> valueSelector,
            ConcurrentDictionary<TKey, IEnumerable<TReturnValue>> dictionary,
            Predicate<TValue> condition)
        {
            _synched.Add(new Synched
            {
                Condition = condition,
                OnAdded = item =>
                {
                    // GetOrAdd creates an empty group the first time a key is seen; adding items x
                    // and y that both have key 1 yields group 1 = [value(x), value(y)].
                    var list = dictionary.GetOrAdd(keySelector(item), k => new List<TReturnValue>()) as List<TReturnValue>;
                    list.Add(valueSelector(item));
                },
                OnRemoved = item =>
                {
                    // Removing from an unseen key creates an empty group, and a group emptied by
                    // removals stays in the dictionary; List.Remove drops only the first equal
                    // value.
                    var list = dictionary.GetOrAdd(keySelector(item), k => new List<TReturnValue>()) as List<TReturnValue>;
                    list.Remove(valueSelector(item));
                },
                OnReset = items =>
                {
                    // Clearing drops all groups, so the reset rebuilds them solely from the passed
                    // items.
                    dictionary.Clear();
                    foreach (var item in items)
                    {
                        var list = dictionary.GetOrAdd(keySelector(item), k => new List<TReturnValue>()) as List<TReturnValue>;
                        list.Add(valueSelector(item));
                    }
                }
            });
        }
    }
}
