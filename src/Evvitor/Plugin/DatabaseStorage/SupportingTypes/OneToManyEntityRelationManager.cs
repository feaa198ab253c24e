/*
 * Tracks one-to-many links between entity keys, where each "many" key maps back to at most one
 * "single" key, and layers per-transaction changes over the stored links.
 * BaseOneToManyRelationManager holds a forward set per single and a reverse single per many.
 * OneToManyEntityRelationManager keeps a committed BaseOneToManyRelationManager. While the storage
 * has a current transaction, it writes to added and removed managers that the nested subclasses
 * take from that transaction, and it merges those managers into its reads. ApplyChanges folds a
 * transaction's removals and additions into the committed links.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
    /// <summary>
    /// Plain store of links with no transaction handling; it also serves as the added and removed
    /// overlays of a transaction.
    /// </summary>
    public class BaseOneToManyRelationManager
    {
        #region Fields

        private readonly DbStorage _storage;

        /// <summary>
        /// Forward map from a single key to its many keys; _toOne is the reverse map from each many
        /// key to its single.
        /// </summary>
        private readonly ThreadsafeDictionary<Guid, ConcurrentHashSet<Guid>> _toMany =
            new ThreadsafeDictionary<Guid, ConcurrentHashSet<Guid>>();

        private readonly ConcurrentDictionary<Guid, Guid> _toOne = new ConcurrentDictionary<Guid, Guid>();

        #endregion

        #region Construction

        public BaseOneToManyRelationManager(DbStorage storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        }

        #endregion

        #region API

        public void Add(Guid single, Guid oneOfMany)
        {
            _toMany.GetOrAdd(single, _ => new ConcurrentHashSet<Guid>(), true, true).Add(oneOfMany);
            // Replaces any earlier single for oneOfMany without taking it out of that single's
            // set; ApplyChanges calls RemoveFromMany before Add so a moved key leaves its old set.
            _toOne.AddOrUpdate(oneOfMany, single, (g, o) => single);
        }

        public IEnumerable<Guid> GetRelatedEntities(Guid single, IEnumerable<string> types = null)
        {
            if (!_toMany.TryGetValue(single, out ConcurrentHashSet<Guid> targets))
            {
                return Enumerable.Empty<Guid>();
            }

            // Without a type filter the stored set itself is returned.
            return types.CheckNull().IsEmpty() ? targets : targets.Where(ek => _storage.IsEntityOfType(ek, types));
        }

        public Guid? GetSingle(Guid oneOfMany)
        {
            return _toOne.TryGetValue(oneOfMany, out Guid value) ? (Guid?) value : null;
        }

        public void Remove(Guid single, Guid oneOfMany)
        {
            if (_toMany.TryGetValue(single, out ConcurrentHashSet<Guid> targets))
            {
                targets.Remove(oneOfMany);
            }

            // The reverse entry is dropped even if it points to a different single.
            _toOne.TryRemove(oneOfMany, out Guid _);
        }

        public void RemoveAsSingle(Guid single)
        {
            // Clears the reverse entry of each related key first, then drops this single's forward
            // set.
            foreach (Guid many in GetRelatedEntities(single, null))
            {
                _toOne.TryRemove(many, out Guid _);
            }

            _toMany.TryRemove(single, out ConcurrentHashSet<Guid> _);
        }

        public void RemoveFromMany(Guid oneOfMany)
        {
            var single = GetSingle(oneOfMany);
            if (single.HasValue && _toMany.TryGetValue(single.Value, out ConcurrentHashSet<Guid> targets))
            {
                targets.Remove(oneOfMany);
            }

            _toOne.TryRemove(oneOfMany, out Guid _);
        }

        #endregion

        #region Implementation

        internal void ApplyChanges(IEnumerable<Guid> removedFromMany, BaseOneToManyRelationManager addedRelations)
        {
            // Starts with every removed key and takes out keys that are also re-added, so only
            // pure removals are detached at the end. For example, removed {x, y} with y added to s
            // moves y to s and detaches x.
            var notTouchedMany = new HashSet<Guid>(removedFromMany);
            // ToList snapshots the added keys; RemoveFromMany detaches each key from its current
            // single before Add links it to the new one.
            foreach (var many in addedRelations._toOne.Keys.ToList())
            {
                RemoveFromMany(many);
                var single = addedRelations.GetSingle(many);
                if (single.HasValue)
                {
                    Add(single.Value, many);
                }

                notTouchedMany.Remove(many);
            }

            foreach (var many in notTouchedMany)
            {
                RemoveFromMany(many);
            }
        }

        internal IEnumerable<Guid> GetAllFromMany()
        {
            return _toOne.Keys;
        }
        internal IEnumerable<Guid> GetAllFromOne()
        {
            return _toMany.Keys;
        }

        #endregion
    }

    public abstract class OneToManyEntityRelationManager
    {
        #region Fields

        /// <summary>
        /// Committed links; pending changes live in the overlays of the current transaction.
        /// </summary>
        private readonly BaseOneToManyRelationManager _relations;
        private readonly DbStorage _storage;

        #endregion

        #region Construction

        protected OneToManyEntityRelationManager(DbStorage storage)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _relations = new BaseOneToManyRelationManager(storage);
        }

        #endregion

        #region API

        public void Add(Guid single, Guid oneOfMany, bool isReadFromDb = false)
        {
            var transaction = _storage.GetTransaction();
            // Links go into the transaction's added overlay only while a transaction is open and
            // not yet committing. During commit, with no transaction, or when read from the
            // database, they go straight into the committed store.
            if (transaction?.IsCommitting == false && !isReadFromDb)
            {
                AddToTransaction(transaction, single, oneOfMany);
                return;
            }

            _relations.Add(single, oneOfMany);
        }

        public IEnumerable<Guid> GetRelatedEntities(Guid single, IEnumerable<string> types = null)
        {
            var relatedEntities = _relations.GetRelatedEntities(single, types);
            var transaction = _storage.GetTransaction();
            if (transaction == null)
            {
                return relatedEntities;
            }

            // Returns committed links minus every many key in the removed overlay, whatever its
            // single, plus this single's links in the added overlay; Except and Union also drop
            // duplicates.
            return relatedEntities.Except(TransactionRemovedAsManyRelation(transaction).GetAllFromMany())
                .Union(TransactionAddedOneToManyRelation(transaction).GetRelatedEntities(single, types));
        }

        public Guid? GetSingle(Guid oneOfMany)
        {
            // The added overlay wins; a key in the removed overlay reads as unlinked; only
            // otherwise is the committed link returned.
            var transaction = _storage.GetTransaction();
            if (transaction != null)
            {
                var single = TransactionAddedOneToManyRelation(transaction).GetSingle(oneOfMany);
                if (single.HasValue)
                {
                    return single.Value;
                }

                if (TransactionRemovedAsManyRelation(transaction).GetAllFromMany().Contains(oneOfMany))
                {
                    return null;
                }
            }

            return _relations.GetSingle(oneOfMany);
        }

        public void Remove(Guid single, Guid oneOfMany)
        {
            var transaction = _storage.GetTransaction();
            // As in Add, only an open transaction that is not committing defers the removal.
            if (transaction?.IsCommitting == false)
            {
                RemoveFromTransaction(transaction, single, oneOfMany);
                return;
            }

            _relations.Remove(single, oneOfMany);
        }

        public void RemoveAll(Guid entityKey)
        {
            // Clears links where the entity is the single as well as where it is one of the many.
            RemoveAsSingle(entityKey);
            RemoveFromMany(entityKey);
        }

        public void RemoveAsSingle(Guid single)
        {
            var transaction = _storage.GetTransaction();
            // Unlike Add and Remove, any current transaction, even a committing one, defers this.
            // The keys come from GetRelatedEntities, so they already include the transaction's own
            // additions.
            if (transaction != null)
            {
                var entityKeys = GetRelatedEntities(single, null);
                foreach (var oneOfMany in entityKeys)
                {
                    RemoveFromTransaction(transaction, single, oneOfMany);
                }

                return;
            }

            _relations.RemoveAsSingle(single);
        }

        public void RemoveFromMany(Guid oneOfMany)
        {
            var transaction = _storage.GetTransaction();
            if (transaction != null)
            {
                // The removal is recorded against the committed single only; a link that exists
                // just in the added overlay is dropped from that overlay below.
                var single = _relations.GetSingle(oneOfMany);
                if (single.HasValue)
                {
                    TransactionRemovedAsManyRelation(transaction).Add(single.Value, oneOfMany);
                }

                TransactionAddedOneToManyRelation(transaction).RemoveFromMany(oneOfMany);
                return;
            }

            _relations.RemoveFromMany(oneOfMany);
        }

        #endregion

        #region Implementation

        internal void ApplyChanges(IEnumerable<Guid> removedFromMany, BaseOneToManyRelationManager addedRelations)
        {
            _relations.ApplyChanges(removedFromMany, addedRelations);
        }

        private void AddToTransaction(DbTransaction transaction, Guid single, Guid oneOfMany)
        {
            TransactionAddedOneToManyRelation(transaction).Add(single, oneOfMany);
        }

        /// <summary>
        /// Cancels a pending addition and records the pair as removed, so that reads hide the
        /// committed link.
        /// </summary>
        private void RemoveFromTransaction(DbTransaction transaction, Guid single, Guid oneOfMany)
        {
            TransactionAddedOneToManyRelation(transaction).Remove(single, oneOfMany);
            TransactionRemovedAsManyRelation(transaction).Add(single, oneOfMany);
        }

        /// <summary>
        /// Subclasses choose which collections of the transaction serve as the two overlays.
        /// </summary>
        protected abstract BaseOneToManyRelationManager TransactionAddedOneToManyRelation(DbTransaction transaction);

        protected abstract BaseOneToManyRelationManager TransactionRemovedAsManyRelation(DbTransaction transaction);

        #endregion

        #region Inner classes

        /// <summary>
        /// Uses the diagram-shape overlays of the transaction.
        /// </summary>
        public class ForDiagramShapes : OneToManyEntityRelationManager
        {
            public ForDiagramShapes(DbStorage storage) : base(storage)
            {
            }

            protected override BaseOneToManyRelationManager TransactionAddedOneToManyRelation(
                DbTransaction transaction)
            {
                return transaction.AddedDiagramShapes;
            }

            protected override BaseOneToManyRelationManager TransactionRemovedAsManyRelation(DbTransaction transaction)
            {
                return transaction.RemovedDiagramShapes;
            }
        }

        /// <summary>
        /// Uses the item-shape overlays of the transaction.
        /// </summary>
        public class ForItemShapes : OneToManyEntityRelationManager
        {
            public ForItemShapes(DbStorage storage) : base(storage)
            {
            }

            protected override BaseOneToManyRelationManager TransactionAddedOneToManyRelation(
                DbTransaction transaction)
            {
                return transaction.AddedItemShapes;
            }

            protected override BaseOneToManyRelationManager TransactionRemovedAsManyRelation(DbTransaction transaction)
            {
                return transaction.RemovedItemShapes;
            }
        }

        #endregion
    }
}
