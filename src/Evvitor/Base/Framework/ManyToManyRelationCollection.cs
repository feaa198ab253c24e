using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Represents a many to many relation of two value sets.
    /// </summary>
    /// <typeparam name="TKeyA">The type of the key A.</typeparam>
    /// <typeparam name="TValueA">The type of the value A.</typeparam>
    /// <typeparam name="TKeyB">The type of the key B.</typeparam>
    /// <typeparam name="TValueB">The type of the value B.</typeparam>
    public sealed class ManyToManyRelationCollection<TKeyA, TValueA, TKeyB, TValueB>
        where TKeyA : IComparable
        where TKeyB : IComparable
    {
        /// <summary>
        /// The A to B relation list.
        /// </summary>
        private SortedDictionary<TKeyA, SortedDictionary<TKeyB, object>> _a2bRelations;
        /// <summary>
        /// The B to A relation list.
        /// </summary>
        private SortedDictionary<TKeyB, SortedDictionary<TKeyA, object>> _b2aRelations;
        /// <summary>
        /// The key of A delegate.
        /// </summary>
        private KeyOfA _keyOfA;
        /// <summary>
        /// The key of B delegate.
        /// </summary>
        private KeyOfB _keyOfB;
        /// <summary>
        /// The value of A delegate.
        /// </summary>
        private ValueOfA _valueOfA;
        /// <summary>
        /// The value of B delegate.
        /// </summary>
        private ValueOfB _valueOfB;

        /// <summary>
        /// Represents the key of A delegate.
        /// </summary>
        /// <param name="valueA">The value of A.</param>
        /// <returns></returns>
        public delegate TKeyA KeyOfA(TValueA valueA);

        /// <summary>
        /// Represents the key of B delegate.
        /// </summary>
        /// <param name="valueB">The value B.</param>
        /// <returns></returns>
        public delegate TKeyB KeyOfB(TValueB valueB);

        /// <summary>
        /// Represents the value of A delegate.
        /// </summary>
        /// <param name="keyA">The key of A.</param>
        /// <returns></returns>
        public delegate TValueA ValueOfA(TKeyA keyA);

        /// <summary>
        /// Represents the value of B delegate.
        /// </summary>
        /// <param name="keyB">The key of B.</param>
        /// <returns></returns>
        public delegate TValueB ValueOfB(TKeyB keyB);

        /// <summary>
        /// Initializes a new instance of the <see cref="ManyToManyRelationCollection"/> class.
        /// </summary>
        public ManyToManyRelationCollection(KeyOfA keyOfA, KeyOfB keyOfB, ValueOfA valueOfA, ValueOfB valueOfB)
        {
            // All four delegates are required; keys and values are converted through them, so a
            // missing one would only fail later inside a lookup.
            if (keyOfA == null)
            {
                throw new ArgumentNullException("keyOfA");
            }

            if (keyOfB == null)
            {
                throw new ArgumentNullException("keyOfB");
            }

            if (valueOfA == null)
            {
                throw new ArgumentNullException("valueOfA");
            }

            if (valueOfB == null)
            {
                throw new ArgumentNullException("valueOfB");
            }

            // Two mirrored indexes are kept so that lookups from either side are a single
            // dictionary access; every add and remove updates both.
            _a2bRelations = new SortedDictionary<TKeyA, SortedDictionary<TKeyB, object>>();
            _b2aRelations = new SortedDictionary<TKeyB, SortedDictionary<TKeyA, object>>();

            _keyOfA = keyOfA;
            _keyOfB = keyOfB;
            _valueOfA = valueOfA;
            _valueOfB = valueOfB;
        }

        /// <summary>
        /// Adds a relation.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddRelation(TKeyA a, TKeyB b)
        {
            // Add A to B relation.
            if (!_a2bRelations.ContainsKey(a))
            {
                // The inner set is created lazily, so an A key exists in the outer index only
                // while it has at least one related B.
                _a2bRelations[a] = new SortedDictionary<TKeyB, object>();
            }

            // The inner dictionary is used as a sorted set; the value is always null. Adding an
            // existing pair again just overwrites and leaves one entry, so duplicates are never
            // stored.
            _a2bRelations[a][b] = null;

            // Add B to A relation.
            if (!_b2aRelations.ContainsKey(b))
            {
                _b2aRelations[b] = new SortedDictionary<TKeyA, object>();
            }

            // Mirror of the A side; both indexes must stay in step or a relation would be visible
            // from one side only.
            _b2aRelations[b][a] = null;
        }

        /// <summary>
        /// Gets the relations of A.
        /// </summary>
        /// <param name="a">The a.</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<TValueB> GetRelationsOfA(TKeyA a)
        {
            // An unknown key yields an empty list, never null. Results come in key sort order
            // because the inner set is a SortedDictionary.
            var bs = new List<TValueB>();

            if (_a2bRelations.ContainsKey(a))
            {
                foreach (var bKey in _a2bRelations[a].Keys)
                {
                    // Values are produced by the delegate on each call, not stored, so the
                    // returned list reflects whatever the delegate returns at this moment.
                    bs.Add(_valueOfB(bKey));
                }
            }

            return bs;
        }

        /// <summary>
        /// Gets the relations of B.
        /// </summary>
        /// <param name="b">The b.</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public IList<TValueA> GetRelationsOfB(TKeyB b)
        {
            // Same rules as the A side: empty list for an unknown key, B's related A values in
            // sorted key order.
            var @as = new List<TValueA>();

            if (_b2aRelations.ContainsKey(b))
            {
                foreach (var aKey in _b2aRelations[b].Keys)
                {
                    @as.Add(_valueOfA(aKey));
                }
            }

            return @as;
        }

        /// <summary>
        /// Removes a relation.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool RemoveRelation(TKeyA a, TKeyB b)
        {
            var aRemoved = false;

            if (_a2bRelations.ContainsKey(a))
            {
                // Removing a pair that is not present is a no-op on the inner set.
                _a2bRelations[a].Remove(b);

                // An emptied inner set is dropped so the outer key disappears once it has no
                // relations, keeping the lazy creation rule intact.
                if (_a2bRelations[a].Count == 0)
                {
                    aRemoved = _a2bRelations.Remove(a);
                }
            }

            var bRemoved = false;

            if (_b2aRelations.ContainsKey(b))
            {
                _b2aRelations[b].Remove(a);

                if (_b2aRelations[b].Count == 0)
                {
                    bRemoved = _b2aRelations.Remove(b);
                }
            }

            // True only when an outer key was dropped, i.e. when A or B lost its last relation;
            // removing one of several pairs returns false even though the pair was removed.
            return aRemoved || bRemoved;
        }
    }
}
