namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;

    /// <summary>
    /// Manages a source to target bidirectional relations in-memory or on a transaction.
    /// </summary>
    public abstract class SourceTargetRelationManager
    {
        /// <summary>
        /// In-memory relations that are treated as committed; transaction views are layered over
        /// them when reading.
        /// </summary>
        private readonly BaseRelationManager _relations;

        private readonly DbStorage _storage;

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SourceTargetRelationManager" /> class.
        /// </summary>
        protected SourceTargetRelationManager(DbStorage storage)
        {
            this._storage = storage;
            this._relations = new BaseRelationManager(storage);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
        /// <param name="isReadFromDb"></param>
        /// <returns>
        /// true, when added, else false.
        /// </returns>
        public virtual bool Add(Guid source, Guid target, bool isReadFromDb = false)
        {
            DbTransaction transaction = this._storage.GetTransaction();

            // Reads from the database and commits write straight to the committed set, so they are
            // not recorded again as pending changes of the transaction being applied.
            if (transaction == null || transaction.IsCommitting || isReadFromDb)
            {
                // in-memory or committing
                return this._relations.Add(source, target);
            }

            // transactional
            return this.AddToTransaction(transaction, source, target);
        }

        /// <summary>
        /// Gets the sources.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <param name="sourceTypes">The source types.</param>
        /// <returns></returns>
        public IEnumerable<Guid> GetSources(Guid target, IEnumerable<string> sourceTypes = null)
        {
            IEnumerable<Guid> sources = this._relations.GetSources(target, sourceTypes);

            DbTransaction transaction = this._storage.GetTransaction();

            if (transaction == null)
            {
                // in-memory
                return sources;
            }

            // transactional
            IEnumerable<Guid> removedSources = this.TransactionRemovedRelations(transaction).GetSources(target,
                sourceTypes);
            IEnumerable<Guid> addedSources = this.TransactionAddedRelations(transaction).GetSources(target, sourceTypes);

            // Pending removals are subtracted before pending additions are unioned, so a relation
            // removed and then added again in the same transaction is still returned. For example,
            // committed {A,B}, removed {B}, added {B,C} gives {A,B,C}.
            return sources.Except(removedSources).Union(addedSources);
        }

        /// <summary>
        /// Gets the targets.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="targetTypes">The target types.</param>
        /// <returns></returns>
        public IEnumerable<Guid> GetTargets(Guid source, IEnumerable<string> targetTypes = null)
        {
            IEnumerable<Guid> targets = this._relations.GetTargets(source, targetTypes);

            DbTransaction transaction = this._storage.GetTransaction();

            if (transaction == null)
            {
                // in-memory
                return targets;
            }

            // transactional
            IEnumerable<Guid> removedTargets = this.TransactionRemovedRelations(transaction).GetTargets(source,
                targetTypes);
            IEnumerable<Guid> addedtargets = this.TransactionAddedRelations(transaction).GetTargets(source, targetTypes);

            return targets.Except(removedTargets).Union(addedtargets);
        }

        /// <summary>
        /// Removes the specified source.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="target">The target.</param>
        /// <returns></returns>
        public bool Remove(Guid source, Guid target)
        {
            DbTransaction transaction = this._storage.GetTransaction();

            if (transaction == null || transaction.IsCommitting)
            {
                // in-memory or committing
                return this._relations.Remove(source, target);
            }

            // transactional
            return this.RemoveFromTransaction(transaction, source, target);
        }

        /// <summary>
        /// Removes all entries for an entity both as source and target.
        /// </summary>
        /// <param name="entity">The entity.</param>
        public void RemoveAll(Guid entity)
        {
            DbTransaction transaction = this._storage.GetTransaction();

            if (transaction == null || transaction.IsCommitting)
            {
                // in-memory or committing
                this._relations.RemoveAll(entity);
                return;
            }

            // Sources and targets are read through the transactional view, so relations added
            // earlier in this transaction are also marked as removed.
            foreach (Guid source in this.GetSources(entity, null))
            {
                this.RemoveFromTransaction(transaction, source, entity);
            }

            foreach (Guid target in this.GetTargets(entity, null))
            {
                this.RemoveFromTransaction(transaction, entity, target);
            }
        }

        /// <summary>
        /// Adds the specified added relations.
        /// </summary>
        /// <param name="addedRelations">The added relations.</param>
        internal void Add(BaseRelationManager addedRelations)
        {
            // Replays the added relations one pair at a time through Add, so the current
            // transaction state decides where each pair goes.
            foreach (Tuple<Guid, IEnumerable<Guid>> addedSourceRelation in addedRelations.GetAllSourceRelations())
            {
                Guid source = addedSourceRelation.Item1;
                IEnumerable<Guid> targets = addedSourceRelation.Item2;
                foreach (Guid target in targets)
                {
                    this.Add(source, target);
                }
            }
        }

        /// <summary>
        /// Removes the specified removed relations.
        /// </summary>
        /// <param name="removedRelations">The removed relations.</param>
        internal void Remove(BaseRelationManager removedRelations)
        {
            // Replays the removed relations through Remove; this runs against the committed set
            // only when no transaction is open or it is committing.
            foreach (Tuple<Guid, IEnumerable<Guid>> addedSourceRelation in removedRelations.GetAllSourceRelations())
            {
                Guid source = addedSourceRelation.Item1;
                IEnumerable<Guid> targets = addedSourceRelation.Item2;
                foreach (Guid target in targets)
                {
                    this.Remove(source, target);
                }
            }
        }

        /// <summary>
        /// A pair moves out of the removed set and into the added set, so it is never pending in
        /// both. The result is true when either set changed.
        /// </summary>
        private bool AddToTransaction(DbTransaction transaction, Guid source, Guid target)
        {
            bool removedChanged = this.TransactionRemovedRelations(transaction).Remove(source, target);
            bool addedChanged = this.TransactionAddedRelations(transaction).Add(source, target);

            return removedChanged || addedChanged;
        }

        /// <summary>
        /// Mirror of AddToTransaction: the pair leaves the added set and is recorded as removed,
        /// even when it was never committed.
        /// </summary>
        private bool RemoveFromTransaction(DbTransaction transaction, Guid source, Guid target)
        {
            bool addedChanged = this.TransactionAddedRelations(transaction).Remove(source, target);
            bool removedChanged = this.TransactionRemovedRelations(transaction).Add(source, target);

            return addedChanged || removedChanged;
        }

        /// <summary>
        /// Each subclass supplies the transaction's own pending-added set for its kind of relation.
        /// </summary>
        protected abstract BaseRelationManager TransactionAddedRelations(DbTransaction transaction);

        protected abstract BaseRelationManager TransactionRemovedRelations(DbTransaction transaction);

        #endregion

        /// <summary>
        /// Manages a relation between Items
        /// </summary>
        public class ForItems : SourceTargetRelationManager
        {
            #region Constructors and Destructors

            /// <summary>
            /// Initializes a new instance of the <see cref="ForItems" /> class.
            /// </summary>
            public ForItems(DbStorage storage)
                : base(storage)
            {
            }

            #endregion

            #region Methods

            protected override BaseRelationManager TransactionAddedRelations(DbTransaction transaction)
            {
                return transaction.AddedItemRelations;
            }

            protected override BaseRelationManager TransactionRemovedRelations(DbTransaction transaction)
            {
                return transaction.RemovedItemRelations;
            }

            #endregion
        }

        /// <summary>
        /// Manages a relation between Diagrams and Items
        /// </summary>
        public class ForLinks : SourceTargetRelationManager
        {
            #region Constructors and Destructors

            /// <summary>
            /// Initializes a new instance of the <see cref="ForLinks" /> class.
            /// </summary>
            public ForLinks(DbStorage storage)
                : base(storage)
            {
            }

            #endregion

            #region Methods

            /// <summary>
            /// Gets the linked diagrams.
            /// </summary>
            /// <param name="item">The item.</param>
            /// <param name="diagramTypes">The diagram types.</param>
            /// <returns></returns>
            public IEnumerable<Guid> GetLinkedDiagrams(Guid item, params string[] diagramTypes)
            {
                return this.GetLinkedDiagrams(item, diagramTypes.AsEnumerable());
            }

            /// <summary>
            /// Gets the linked diagrams.
            /// </summary>
            /// <param name="item">The item.</param>
            /// <param name="diagramTypes">The diagram types.</param>
            /// <returns></returns>
            public IEnumerable<Guid> GetLinkedDiagrams(Guid item, IEnumerable<string> diagramTypes)
            {
                return this.GetTargets(item, diagramTypes);
            }

            /// <summary>
            /// Gets the linked items.
            /// </summary>
            /// <param name="diagram">The diagram.</param>
            /// <param name="itemTypes">The item types.</param>
            /// <returns></returns>
            public IEnumerable<Guid> GetLinkedItems(Guid diagram, IEnumerable<string> itemTypes)
            {
                return this.GetSources(diagram, itemTypes);
            }

            /// <summary>
            /// Gets the linked items.
            /// </summary>
            /// <param name="diagram">The diagram.</param>
            /// <param name="itemTypes">The item types.</param>
            /// <returns></returns>
            public IEnumerable<Guid> GetLinkedItems(Guid diagram, params string[] itemTypes)
            {
                return this.GetSources(diagram, itemTypes.AsEnumerable());
            }

            /// <summary>
            /// Removes items of the specified diagram.
            /// </summary>
            /// <param name="diagramKey">The diagram key.</param>
            /// <returns></returns>
            public bool RemoveDiagram(Guid diagramKey)
            {
                // ToList forces every Remove to run before Any is evaluated; Any alone would stop
                // after the first element. The result is true when at least one link existed,
                // whether or not its Remove returned true.
                return this.GetLinkedItems(diagramKey, null).Select(x => this.Remove(x, diagramKey)).ToList().Any();
            }

            /// <summary>
            /// Removes diagram links of the specified item.
            /// </summary>
            /// <param name="itemKey">The item key.</param>
            /// <returns></returns>
            public bool RemoveItem(Guid itemKey)
            {
                // ToList forces every Remove to run before Any is evaluated; the result is true
                // when any link existed.
                return this.GetLinkedDiagrams(itemKey, null).Select(x => this.Remove(itemKey, x)).ToList().Any();
            }

            protected override BaseRelationManager TransactionAddedRelations(DbTransaction transaction)
            {
                return transaction.AddedLinkRelations;
            }

            protected override BaseRelationManager TransactionRemovedRelations(DbTransaction transaction)
            {
                return transaction.RemovedLinkRelations;
            }

            #endregion
        }

        public class ForMemberships : SourceTargetRelationManager
        {
            #region Constructors and Destructors

            /// <summary>
            /// Initializes a new instance of the <see cref="ForMemberships" /> class.
            /// </summary>
            public ForMemberships(DbStorage storage)
                : base(storage)
            {
            }

            #endregion

            /// <summary>
            /// Group is the source and user is the target, so GetUserGroups reads sources and
            /// GetUsers reads targets.
            /// </summary>
            public override bool Add(Guid userGroupKey, Guid userKey, bool isReadFromDb = false)
            {
                return base.Add(userGroupKey, userKey, isReadFromDb);
            }

            // reading does not need to move to transaction
            public IEnumerable<Guid> GetUserGroups(Guid user)
            {
                return this.GetSources(user, null);
            }

            // reading does not need to move to transaction
            public IEnumerable<Guid> GetUsers(Guid userGroup)
            {
                return this.GetTargets(userGroup, null);
            }

            public bool RemoveUser(Guid userKey)
            {
                // ToList makes every Remove run; the result is true when the user belonged to at
                // least one group.
                return this.GetUserGroups(userKey).Select(x => this.Remove(x, userKey)).ToList().Any();
            }

            public bool RemoveUserGroup(Guid userGroupKey)
            {
                return this.GetUsers(userGroupKey).Select(x => this.Remove(userGroupKey, x)).ToList().Any();
            }

            protected override BaseRelationManager TransactionAddedRelations(DbTransaction transaction)
            {
                return transaction.AddedMembershipRelations;
            }

            protected override BaseRelationManager TransactionRemovedRelations(DbTransaction transaction)
            {
                return transaction.RemovedMembershipRelations;
            }
        }

        /// <summary>
        /// Manages a relation between Items and Shapes
        /// </summary>
        public class ForShapes : SourceTargetRelationManager
        {
            #region Constructors and Destructors

            /// <summary>
            /// Initializes a new instance of the <see cref="ForShapes" /> class.
            /// </summary>
            public ForShapes(DbStorage storage)
                : base(storage)
            {
            }

            #endregion

            #region Methods

            protected override BaseRelationManager TransactionAddedRelations(DbTransaction transaction)
            {
                return transaction.AddedShapeRelations;
            }

            protected override BaseRelationManager TransactionRemovedRelations(DbTransaction transaction)
            {
                return transaction.RemovedShapeRelations;
            }

            #endregion
        }
    }
}
