/*
 * Keeps up to cacheSize values as an adaptive replacement cache. Resident keys sit in two recency
 * lists: T1 holds keys added by Set since they last entered, and T2 holds keys hit again or
 * revived from a ghost list. B1 and B2 hold only the keys lately evicted from T1 and T2. Get, Set
 * and Unset all pass through MaintainCache, which, under a lock on _cache, moves each key's single
 * LinkedListNode between these lists and calls Replace when room is needed. A Set on a ghost key
 * in B1 or B2 moves the target size _p of T1 up or down, so the balance between recency and
 * frequency follows the workload.
 */
namespace Evvitor.Plugin.DatabaseStorage.CacheImplementations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    public sealed class AdaptiveReplacementCache<TKey, TValue> : CacheBase<TKey, TValue>
        where TValue : class
    {
        /// <summary>
        /// Pairs a value with the one LinkedListNode its key lives in. That same node object moves
        /// between T1, T2, B1 and B2, so its List property tells which list holds the key. Null
        /// values are refused because MaintainCache returns null to mean no value.
        /// </summary>
        private class CacheItem
        {
            private TValue _value;

            public CacheItem(LinkedListNode<TKey> node, TValue value)
            {
                this.Node = node ?? throw new ArgumentNullException("node");
                this._value = value ?? throw new ArgumentNullException("value");
            }

            public LinkedListNode<TKey> Node { get; }

            public TValue Value
            {
                get { return this._value; }

                set { this._value = value ?? throw new ArgumentNullException("value"); }
            }
        }

        /// <summary>
        /// Ghost keys evicted from T1, newest first. _B1dict maps each of them to its node, so a
        /// lookup needs no list scan.
        /// </summary>
        private readonly LinkedList<TKey> _B1;

        private readonly Dictionary<TKey, LinkedListNode<TKey>> _B1dict;

        /// <summary>
        /// Ghost keys evicted from T2, with _B2dict as their lookup index, mirroring _B1.
        /// </summary>
        private readonly LinkedList<TKey> _B2;

        private readonly Dictionary<TKey, LinkedListNode<TKey>> _B2dict;

        /// <summary>
        /// Capacity, which is also the upper bound for _p.
        /// </summary>
        private readonly int _c;

        /// <summary>
        /// Holds only resident keys, those in T1 or T2. Replace removes a key from here when it
        /// moves the key to B1 or B2.
        /// </summary>
        private readonly Dictionary<TKey, CacheItem> _cache;

        private readonly LinkedList<TKey> _T1;

        private readonly LinkedList<TKey> _T2;

        /// <summary>
        /// Target size of T1, kept within 0.._c. Case II raises it, case III lowers it, and Replace
        /// compares T1's count against it.
        /// </summary>
        private int _p;

        public AdaptiveReplacementCache(int cacheSize, string contextId, int logInterval)
            : base(contextId, logInterval)
        {
            if (cacheSize <= 0)
            {
                throw new ArgumentOutOfRangeException("cacheSize", cacheSize,
                    "cacheSize must be greater than zero");
            }

            this._c = cacheSize;
            this._p = 0;

            this._T1 = new LinkedList<TKey>();
            this._B1 = new LinkedList<TKey>();
            this._B1dict = new Dictionary<TKey, LinkedListNode<TKey>>();
            this._T2 = new LinkedList<TKey>();
            this._B2 = new LinkedList<TKey>();
            this._B2dict = new Dictionary<TKey, LinkedListNode<TKey>>();
            this._cache = new Dictionary<TKey, CacheItem>();
            // IsLoaded has no setter, so the cache reports itself as loaded for its whole life.
            this.IsLoaded = true;
        }

        public int Count_B1
        {
            get { return this._B1.Count; }
        }

        public int Count_B1dict
        {
            get { return this._B1dict.Count; }
        }

        public int Count_B2
        {
            get { return this._B2.Count; }
        }

        public int Count_B2dict
        {
            get { return this._B2dict.Count; }
        }

        public int Count_T1
        {
            get { return this._T1.Count; }
        }

        public int Count_T2
        {
            get { return this._T2.Count; }
        }

        public override bool IsLoaded { get; }

        public override void Clear()
        {
            // Takes the same lock as MaintainCache, so no lookup sees the lists half cleared. _p
            // also returns to 0, which drops the balance the cache had learned.
            lock (this._cache)
            {
                this._p = 0;
                this._T1.Clear();
                this._B1.Clear();
                this._B1dict.Clear();
                this._T2.Clear();
                this._B2.Clear();
                this._B2dict.Clear();
                this._cache.Clear();
            }
        }

        /// <summary>
        /// Counts resident keys only; ghosts in B1 and B2 are not included.
        /// </summary>
        public override int Count()
        {
            return this._cache.Count;
        }

        /// <summary>
        /// A hit returns the value and moves the key to the front of T2. A miss returns null and
        /// leaves every list as it was, because MaintainCache inserts only when a value is given.
        /// </summary>
        public override TValue Get(TKey key)
        {
            this.ReportState();

            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            return this.MaintainCache(key);
        }

        public override IEnumerable<TKey> GetAllKeys()
        {
            lock (this._cache)
            {
                // ToList copies the keys while the lock is held, so the caller enumerates a
                // snapshot that later changes cannot affect.
                return this._cache.Select(kvp => kvp.Key).ToList();
            }
        }

        public override IEnumerable<TValue> GetAllValues()
        {
            lock (this._cache)
            {
                return this._cache.Select(kvp => kvp.Value.Value).ToList();
            }
        }

        public override string ReportState()
        {
            return string.Format("{0} ARC: Size={1}/{2} p={3} B1/B2={4}/{5} T1/T2={6}/{7}",
                base.ReportState(),
                this._cache.Count,
                this._c,
                this._p,
                this._B1.Count,
                this._B2.Count,
                this._T1.Count,
                this._T2.Count);
        }

        /// <summary>
        /// Returns the replaced value when the key was resident, else null, including when the key
        /// comes back from a ghost list.
        /// </summary>
        public override TValue Set(TKey key, TValue value)
        {
            this.ReportState();

            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            return this.MaintainCache(key, value);
        }

        /// <summary>
        /// Removes a resident key and returns its value. A key that is only a ghost in B1 or B2, or
        /// is unknown, yields null and its lists stay as they are.
        /// </summary>
        public override TValue Unset(TKey key)
        {
            this.ReportState();

            if (key.IsDefault())
            {
                throw new ArgumentNullException("key");
            }

            return this.MaintainCache(key, isUnset: true);
        }

        /// <summary>
        /// A null newValue with isUnset false means a plain lookup. The flow follows the ARC cases:
        /// a resident hit, a ghost in B1 (case II), a ghost in B2 (case III), and a key in no list
        /// (case IV).
        /// </summary>
        private TValue MaintainCache(TKey key, TValue newValue = null, bool isUnset = false)
        {
            lock (this._cache)
            {
                if (this._cache.ContainsKey(key))
                {
                    // cache hit
                    CacheItem cacheItem = this._cache[key];

                    // remove from current position
                    cacheItem.Node.List?.Remove(cacheItem.Node);

                    if (cacheItem.Node.List != null)
                    {
                        _ = this._B1dict.TryRemove(cacheItem.Node.Value);
                        _ = this._B2dict.TryRemove(cacheItem.Node.Value);
                    }

                    // add the node to be the first element of T2
                    if (!isUnset)
                    {
                        // Any hit, whether a read or a write, makes the key the most recently used
                        // entry of T2.
                        this._T2.AddFirst(cacheItem.Node);
                    }
                    else
                    {
                        // The node is already out of its list, so dropping the dictionary entry
                        // removes the key completely.
                        this._cache.Remove(key);
                    }

                    TValue oldValue = cacheItem.Value;
                    // On a Get, newValue is null and the stored value stays. oldValue is returned
                    // either way, so Set receives the value it replaced.
                    cacheItem.Value = newValue ?? cacheItem.Value; // Update the value, even if it is the same
                    return oldValue;
                }

                if (isUnset)
                {
                    return null;
                }

                // A Get miss, where newValue is null, skips this block and returns null without
                // touching any list.
                if (newValue != null)
                {
                    // cache miss
                    CacheItem cacheItem;

                    // case II: x is in list B1
                    if (this._B1dict.TryGetValue(key, out LinkedListNode<TKey> node))
                    {
                        // The step is 1 when B1 is at least as long as B2, else the integer ratio.
                        // For example, with B1=2 and B2=7, delta is 7/2=3, so _p goes from 1 to 4,
                        // capped at _c.
                        int delta = this._B1.Count >= this._B2.Count
                            ? 1
                            : this._B2.Count / this._B1.Count;

                        this._p = Math.Min(this._p + delta, this._c);
                        cacheItem = new CacheItem(node, newValue);
                        // Replace runs while the node is still in B1, so its B2 test fails. T1
                        // then gives up a key only when it is above _p; otherwise T2 does.
                        this.Replace(cacheItem);

                        // move to MRU position in T2
                        cacheItem.Node.List?.Remove(cacheItem.Node);
                        _ = this._B1dict.TryRemove(cacheItem.Node.Value);
                        this._T2.AddFirst(cacheItem.Node);
                        this._cache.Add(key, cacheItem);

                        return null;
                    }

                    // case III: x is in list B2
                    if (this._B2dict.TryGetValue(key, out node))
                    {
                        // Mirrors case II. For example, with B2=3 and B1=8, delta is 8/3=2, and _p
                        // drops by 2, floored at 0.
                        int delta = this._B2.Count >= this._B1.Count
                            ? 1
                            : this._B1.Count / this._B2.Count;

                        this._p = Math.Max(this._p - delta, 0);
                        cacheItem = new CacheItem(node, newValue);
                        // Replace must run before the node leaves B2, because that membership
                        // makes a T1 of exactly _p keys give up its LRU key.
                        this.Replace(cacheItem);

                        // move to MRU position in T2
                        cacheItem.Node.List?.Remove(cacheItem.Node);
                        _ = this._B2dict.TryRemove(cacheItem.Node.Value);
                        this._T2.AddFirst(cacheItem.Node);
                        this._cache.Add(key, cacheItem);

                        return null;
                    }

                    // case IV: x is not in any list
                    node = new LinkedListNode<TKey>(key);
                    cacheItem = new CacheItem(node, newValue);

                    // When T1 and B1 together reach _c, one side must shrink. If B1 has entries,
                    // its oldest ghost is dropped and Replace frees a slot. Otherwise T1 alone
                    // holds _c keys, and its LRU key is discarded without becoming a ghost.
                    if (this._T1.Count + this._B1.Count == this._c)
                    {
                        if (this._T1.Count < this._c)
                        {
                            // Get, Set and Unset refuse keys for which IsDefault() is true, so a
                            // default result here only means B1 is empty.
                            TKey lruKeyExtraB1 = this._B1.LastOrDefault();

                            if (!lruKeyExtraB1.IsDefault())
                            {
                                this._B1.RemoveLast();
                                _ = this._B1dict.Remove(lruKeyExtraB1);
                            }

                            this.Replace(cacheItem);
                        }
                        else
                        {
                            LinkedListNode<TKey> lruNode = this._T1.Last;
                            this._T1.RemoveLast();
                            _ = this._cache.Remove(lruNode.Value);
                        }
                    }
                    else if (this._T1.Count + this._B1.Count < this._c)
                    {
                        // Below that, eviction is needed only once all four lists together reach
                        // _c. At 2*_c, B2's oldest ghost is dropped first. For example, with _c=4,
                        // T1=1, T2=3, B1=2 and B2=2 sum to 8, so one B2 ghost goes before Replace.
                        if (this._T1.Count + this._T2.Count + this._B1.Count + this._B2.Count >= this._c)
                        {
                            if (this._T1.Count + this._T2.Count + this._B1.Count + this._B2.Count == 2 * this._c)
                            {
                                TKey lruKeyExtraB2 = this._B2.LastOrDefault();

                                if (!lruKeyExtraB2.IsDefault())
                                {
                                    this._B2.RemoveLast();
                                    _ = this._B2dict.Remove(lruKeyExtraB2);
                                }
                            }

                            this.Replace(cacheItem);
                        }
                    }
                    else
                    {
                        // Reached only when T1 plus B1 exceeds _c, which matches none of the cases
                        // above.
                        throw new InvalidOperationException(
                            "Cache is in an invalid, not recoverable state.");
                    }

                    this._T1.AddFirst(cacheItem.Node);
                    this._cache.Add(key, cacheItem);
                }
            }

            return null;
        }

        /// <summary>
        /// Evicts one resident key into its ghost list. T1's LRU key goes to B1 when T1 has more
        /// than _p keys, or exactly _p keys while the incoming node sits in B2; otherwise T2's LRU
        /// key goes to B2. For example, with _c=4, _p=1 and T1=2, T1 gives up its key. Replace runs
        /// inside MaintainCache's lock, and the attribute also locks on the instance.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void Replace(CacheItem item)
        {
            if (this._T1.Count > 0
                && (this._T1.Count > this._p
                || (item.Node.List == this._B2
                && this._T1.Count == this._p)))
            {
                LinkedListNode<TKey> lruKey = this._T1.Last;

                if (lruKey == null)
                {
                    return;
                }

                this._T1.RemoveLast();
                _ = this._cache.Remove(lruKey.Value);
                // The node object itself moves to B1, and _B1dict indexes it, so a later Set of
                // this key takes case II.
                this._B1.AddFirst(lruKey);
                this._B1dict[lruKey.Value] = lruKey;
            }
            else
            {
                LinkedListNode<TKey> lruKey = this._T2.Last;

                // An empty T2 leaves nothing to evict, so the call returns with _cache unchanged.
                if (lruKey == null)
                {
                    return;
                }

                this._T2.RemoveLast();
                _ = this._cache.Remove(lruKey.Value);
                this._B2.AddFirst(lruKey);
                this._B2dict[lruKey.Value] = lruKey;
            }
        }
    }
}
