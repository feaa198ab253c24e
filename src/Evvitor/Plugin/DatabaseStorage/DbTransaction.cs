/*
 * Records the entities, deletions, relation changes and permission changes made in one unit of
 * work against DbStorage. On commit it writes them through the storage provider; on rollback it
 * undoes them in the shared storage caches. Callers record work through TryAdd, TryDelete and the
 * permission methods, and the relation trackers are internal properties that this class reads when
 * it applies or undoes changes. Commit waits for child threads and opens a provider transaction.
 * It then applies relation changes to the caches, saves changed entities plus the sources of
 * changed relations, deletes, writes permissions, redirects and the hierarchy, and commits,
 * retrying when the provider transaction is zombied. Reset, called by the constructor, creates
 * every tracker; Dispose rolls back unless the transaction already finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed class DbTransaction : ITransaction, IDisposable
    {
        #region Fields

        /// <summary>
        /// Changed entities keyed by EntityKey, each with the OR-combined ChangeTypes from every
        /// TryAdd. TryDelete moves an entity from here to _deletedEntities.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DbEntityAndChangeTypes> _changedEntities =
            new ConcurrentDictionary<Guid, DbEntityAndChangeTypes>();

        /// <summary>
        /// Entities to delete on commit, keyed by EntityKey. IsDeleted, IsUnderTransaction and
        /// GetPermissionRedirectMasters also consult this map to hide deleted entities.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DbEntity> _deletedEntities =
            new ConcurrentDictionary<Guid, DbEntity>();

        /// <summary>
        /// Set only after a successful Commit. Together with _isRolledBack it turns a later Commit
        /// or Rollback into a no-op.
        /// </summary>
        private bool _isCommited;

        private bool _isRolledBack;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Throws ParameterException for a null storage. Reset runs last because the trackers it
        /// creates need DbStorage to be set first.
        /// </summary>
        public DbTransaction(DbStorage storage, int threadId)
        {
            if (storage == null) throw new ParameterException(nameof(storage), ".ctor");

            Id = Guid.NewGuid();
            DbStorage = storage;
            ThreadId = threadId;
            Reset();
        }

        #endregion Constructors

        #region Properties

        public DbStorage DbStorage { get; }

        public Guid Id { get; }

        public bool IsCommited
        {
            get { return _isCommited; }
        }

        /// <summary>
        /// Set at the start of Commit, before the wait for child threads.
        /// </summary>
        public bool IsCommitting { get; private set; }

        public bool IsRolledBack
        {
            get { return _isRolledBack; }
        }

        public IStorage Storage
        {
            get { return DbStorage; }
        }

        public int ThreadId { get; private set; }

        /// <summary>
        /// Diagram-to-shape links added in this transaction. Rollback removes them from
        /// DbStorage.DiagramShapes, and commit applies them together with RemovedDiagramShapes.
        /// </summary>
        internal BaseOneToManyRelationManager AddedDiagramShapes { get; private set; }

        internal BaseRelationManager AddedItemRelations { get; private set; }

        internal BaseOneToManyRelationManager AddedItemShapes { get; private set; }

        internal BaseRelationManager AddedLinkRelations { get; private set; }

        internal BaseRelationManager AddedMembershipRelations { get; private set; }

        /// <summary>
        /// Permission redirects added in this transaction.
        /// AddPermissionRedirectRemovalToTransaction drops a slave from it, so a redirect added and
        /// then removed in the same transaction is never written.
        /// </summary>
        internal RedirectSlaveToMasters<IPrimaryKey> AddedPermissionRedirects { get; private set; }

        internal BaseRelationManager AddedShapeRelations { get; private set; }

        /// <summary>
        /// Per-entity permission sets to write on commit. An entry with a null value means all
        /// permissions of that entity are cleared; see SetAndClearPermissionsToDbStorage.
        /// </summary>
        internal EntityUserPermissions<IPrimaryKey> GrantedPermissions { get; private set; }

        internal DbTransactionHierarchy Hierarchy { get; private set; }

        internal BaseOneToManyRelationManager RemovedDiagramShapes { get; private set; }

        internal BaseRelationManager RemovedItemRelations { get; private set; }

        internal BaseOneToManyRelationManager RemovedItemShapes { get; private set; }

        internal BaseRelationManager RemovedLinkRelations { get; private set; }

        internal BaseRelationManager RemovedMembershipRelations { get; private set; }

        internal RedirectSlaveToMasters<IPrimaryKey> RemovedPermissionRedirects { get; private set; }

        internal BaseRelationManager RemovedShapeRelations { get; private set; }

        /// <summary>
        /// Polls once per second for at most 300 tries, about five minutes, until no child threads
        /// remain. It returns silently on timeout, and Commit then only logs that children are
        /// still open.
        /// </summary>
        private static void WaitForSubThreads()
        {
            for (var i = 300; i > 0; i--)
                if (ThreadManager.GetChildsRecursive(true).ToList().IsEmpty())
                    break;
                else
                    Thread.Sleep(1000);
        }

        #endregion

        #region Commit

        /// <summary>
        /// Does nothing once committed or rolled back. If an exception other than a zombied
        /// transaction escapes, _isCommited stays false, so a later Dispose still runs Rollback.
        /// </summary>
        public void Commit()
        {
            if (_isRolledBack || _isCommited) return;

            IsCommitting = true;

            // Child threads may still be recording changes into this transaction, so the wait
            // happens before anything is written.
            WaitForSubThreads();

            // The counter is decremented before the test, so five zombied failures in a row
            // rethrow: 5→4, 4→3, 3→2, 2→1, and the fifth failure reaches 0 and throws. Each log
            // message shows the count before that decrement.
            var zombiedRetries = 5;
            while (true)
            {
                DbStorage.Configuration.StorageProvider.BeginSystemSpecificTransaction(this);

                try
                {
                    if (ThreadManager.GetChildsRecursive(true).ToList().IsNotEmpty())
                        LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0,
                            "Still open child threads just before db commit!", Array.Empty<object>());

                    // Pushes relation changes into DbStorage's shared relation caches before
                    // entities are saved. Each pair removes first and adds second, so a relation
                    // both removed and added ends up present.
                    UpdateRelationsInDbStorageRelationCache();

                    // Relation sources that are not otherwise changed or deleted are loaded and
                    // saved too, tagged with the relation kind. Example: an item relation A→B
                    // added while A itself was never passed to TryAdd makes A saved with
                    // ChangeTypes.ItemRelations.
                    var entitiesWithRelationsChangedByOtherEntities =
                        GetSourceRelationEntities(AddedItemRelations, RemovedItemRelations,
                                ChangeTypes.ItemRelations)
                            .Union(GetSourceRelationEntities(AddedShapeRelations, RemovedShapeRelations,
                                ChangeTypes.ShapeRelations))
                            .Union(GetSourceRelationEntities(AddedLinkRelations, RemovedLinkRelations,
                                ChangeTypes.Links))
                            .Union(GetSourceRelationEntities(AddedMembershipRelations, RemovedMembershipRelations,
                                ChangeTypes.Memberships));

                    DbStorage.Configuration.StorageProvider.SetEntities(_changedEntities.Values
                        .Union(entitiesWithRelationsChangedByOtherEntities));

                    // The cache update runs a second time after entities are written. It uses the
                    // same remove-then-add order as the first call.
                    UpdateRelationsInDbStorageRelationCache();

                    // Deletes run after the saves, so an entity moved to _deletedEntities by
                    // TryDelete is not written back by SetEntities.
                    DbStorage.Configuration.StorageProvider.Delete(_deletedEntities.Values);

                    SetAndClearPermissionsToDbStorage();

                    // Removals run before additions. A slave whose redirect was removed and then
                    // given new masters ends with the new masters.
                    DbStorage.RemovePermissionRedirects(RemovedPermissionRedirects.GetSlaveKeys());
                    DbStorage.AddPermissionRedirects(AddedPermissionRedirects);

                    DbStorage.UpdateHierarchyFromTransactionCommit();

                    DbStorage.Configuration.StorageProvider.CommitSystemSpecificTransaction(this);

                    break;
                }
                catch (TransactionZombiedException ex)
                {
                    // A zombied provider transaction is rolled back and the whole sequence, cache
                    // updates included, runs again after a one-second pause.
                    DbStorage.Configuration.StorageProvider.RollbackSystemSpecificTransaction(this);
                    LoggingUtility.LogException(ex, 0,
                        $"Exception in DbTransaction.Commit(). System specific transaction got broken, retries left: {zombiedRetries}");

                    if (--zombiedRetries == 0) throw;

                    Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    LoggingUtility.LogException(ex, 0, "Exception in DbTransaction.Commit()");

                    // Logs every changed entity as unsaved before the provider rollback and
                    // rethrow.
                    foreach (var entity in _changedEntities.Values.Select(x => x.Entity))
                        LoggingUtility.LogError(ExternalServices.SystemEventLog, 0,
                            "Entity not changed: OriginKey: {OriginKey} | Type: {Type}", entity.OriginKey, entity.Type);

                    DbStorage.Configuration.StorageProvider.RollbackSystemSpecificTransaction(this);
                    throw;
                }
                finally
                {
                    // This runs on every pass through the loop, so the transaction is removed from
                    // DbStorage on success, on each retry and on failure.
                    DbStorage.RemoveTransaction(this);
                }
            }

            // Listeners are notified only after the provider commit succeeded. Relation-source
            // entities added during Commit are not in this list.
            DbStorage.OnStorageChanged(_changedEntities.Values.Select(x => x.Entity), StorageChangedAction.Commit);

            _isCommited = true;
        }

        #endregion Commit

        #region IDisposable

        /// <summary>
        /// Rollback is a no-op after a commit, so disposing a committed transaction only releases
        /// Hierarchy.
        /// </summary>
        public void Dispose()
        {
            Rollback();

            Hierarchy?.Dispose();
            Hierarchy = null;
        }

        #endregion IDisposable

        #region ITransaction

        /// <summary>
        /// Returns a live projection over the concurrent map, so it reflects later TryAdd calls
        /// made while it is being enumerated.
        /// </summary>
        public IEnumerable<IEntity> GetConsistencyCheckEntities()
        {
            return _changedEntities.Values.Select(x => x.Entity);
        }

        public IEnumerable<IEntity> GetDeletedConsistencyCheckEntities()
        {
            return _deletedEntities.Values;
        }

        /// <remarks>
        /// We do the rollback outside the transaction context because the changes must not be visible to anyone else.
        /// </remarks>
        public void Rollback()
        {
            // The transaction is detached from DbStorage first. After that, reads during the undo
            // no longer see its pending changes.
            if (_isRolledBack || _isCommited) return;

            DbStorage.RemoveTransaction(this);

            // Collects every entity key whose cached state may include this transaction's changes.
            // This covers changed entities, both ends of every added or removed relation, both
            // sides of item and diagram shape links, the shapes of changed items and diagrams, and
            // the entities named in permission grants and redirects.
            HashSet<Guid> touchedEntities = new HashSet<Guid>(_changedEntities.Values.Select(e => e.Entity.EntityKey));
            touchedEntities.UnionWith(AddedItemRelations.GetAllSources());
            touchedEntities.UnionWith(AddedItemRelations.GetAllTargets());
            touchedEntities.UnionWith(RemovedItemRelations.GetAllSources());
            touchedEntities.UnionWith(RemovedItemRelations.GetAllTargets());
            touchedEntities.UnionWith(AddedShapeRelations.GetAllSources());
            touchedEntities.UnionWith(AddedShapeRelations.GetAllTargets());
            touchedEntities.UnionWith(RemovedShapeRelations.GetAllSources());
            touchedEntities.UnionWith(RemovedShapeRelations.GetAllTargets());
            touchedEntities.UnionWith(AddedLinkRelations.GetAllSources());
            touchedEntities.UnionWith(AddedLinkRelations.GetAllTargets());
            touchedEntities.UnionWith(AddedItemShapes.GetAllFromMany());
            touchedEntities.UnionWith(AddedItemShapes.GetAllFromOne());
            touchedEntities.UnionWith(RemovedItemShapes.GetAllFromMany());
            touchedEntities.UnionWith(RemovedItemShapes.GetAllFromOne());

            touchedEntities.UnionWith(_changedEntities.Values.Select(x => x.Entity).OfType<DbItem>().SelectMany(x => x.GetShapes().Select(a => a.EntityKey)));

            touchedEntities.UnionWith(AddedDiagramShapes.GetAllFromMany());
            touchedEntities.UnionWith(AddedDiagramShapes.GetAllFromOne());
            touchedEntities.UnionWith(RemovedDiagramShapes.GetAllFromMany());
            touchedEntities.UnionWith(RemovedDiagramShapes.GetAllFromOne());
            touchedEntities.UnionWith(_changedEntities.Values.Select(x => x.Entity).OfType<DbDiagram>().SelectMany(x => x.GetShapes().Select(a => a.EntityKey)));

            touchedEntities.UnionWith(RemovedLinkRelations.GetAllSources());
            touchedEntities.UnionWith(RemovedLinkRelations.GetAllTargets());
            touchedEntities.UnionWith(AddedMembershipRelations.GetAllSources());
            touchedEntities.UnionWith(AddedMembershipRelations.GetAllTargets());
            touchedEntities.UnionWith(RemovedMembershipRelations.GetAllSources());
            touchedEntities.UnionWith(RemovedMembershipRelations.GetAllTargets());
            // Permission keys are IPrimaryKey, so they go through ConvertToEntityKey to join the
            // Guid set.
            touchedEntities.UnionWith(GrantedPermissions.Keys.Select(DbStorage.ConvertToEntityKey));
            touchedEntities.UnionWith(AddedPermissionRedirects.GetSlaveKeys().Select(DbStorage.ConvertToEntityKey));
            touchedEntities.UnionWith(RemovedPermissionRedirects.GetSlaveKeys().Select(DbStorage.ConvertToEntityKey));


            // Shared caches are restored before eviction, so entities reloaded afterwards see the
            // pre-transaction relations and permissions.
            UndoRelationChanges();
            UndoPermissionChanges();

            // Touched entities are dropped from the cache so the next access loads them from
            // storage without this transaction's edits.
            DbStorage.RemoveEntitiesFromCache(touchedEntities, false, true);

            try
            {
                // A provider rollback failure is only logged. The storage-changed event still
                // fires and _isRolledBack is still set.
                DbStorage.Configuration.StorageProvider.RollbackSystemSpecificTransaction(this);
            }
            catch (Exception ex)
            {
                LoggingUtility.LogException(ex);
            }

            DbStorage.OnStorageChanged(_changedEntities.Values.Select(x => x.Entity), StorageChangedAction.Rollback);

            _isRolledBack = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Captures the slave's current masters from storage before recording the removal, so
        /// UndoPermissionChanges can put those redirects back on rollback. A null slave is ignored.
        /// </summary>
        internal void AddPermissionRedirectRemovalToTransaction(IPrimaryKey slave)
        {
            if (slave == null) return;

            var masters = DbStorage.GetPermissionRedirectMasters(slave);

            // Any redirect for this slave added earlier in the same transaction is cancelled here
            // as well.
            AddedPermissionRedirects.RemoveRedirects(slave.YieldThis());
            RemovedPermissionRedirects.AddRedirects(slave, masters);
        }

        /// <summary>
        /// For each withdrawn entity, reads the source user's permission set from storage and
        /// stages it in GrantedPermissions under the target user. Entities for which storage
        /// returns no entry for the source user are skipped. Throws ParameterException when
        /// withdrawnEntities is null.
        /// </summary>
        internal void CopyPermissionsFromUserToUser(DbUser source, DbUser target,
            IEnumerable<IEntity> withdrawnEntities)
        {
            if (withdrawnEntities == null) throw new ParameterException(nameof(withdrawnEntities), $"{nameof(CopyPermissionsFromUserToUser)}");

            foreach (var withdrawnEntity in withdrawnEntities)
            {
                var permissions = DbStorage.GetPermissions(withdrawnEntity.PrimaryKey, source.PrimaryKey.YieldThis());
                if (permissions == null || !permissions.TryGetValue(source.PrimaryKey, out var originPermissions))
                    continue;

                var copies = originPermissions;
                // A null set already staged for the entity, which marks clear-all, is replaced by
                // a new set, so the copied permissions are written instead of cleared.
                GrantedPermissions.AddOrUpdate(
                    withdrawnEntity.PrimaryKey,
                    _ => UserPermissions<IPrimaryKey>.Create(true),
                    (_, existing) => existing ?? UserPermissions<IPrimaryKey>.Create(true))
                    .SetPermissions(target.PrimaryKey, copies);
            }
        }

        /// <summary>
        /// Searches only the entities changed in this transaction, not storage.
        /// </summary>
        internal IEnumerable<IEntity> FindEntities(ISearchArgs arguments)
        {
            return StorageFindEntitiesUtility.FindEntities(_changedEntities.Values.Select(x => x.Entity), arguments);
        }

        internal IEnumerable<IEntity> FindEntities(IViewArgs arguments)
        {
            return StorageFindEntitiesUtility.FindEntities(_changedEntities.Values.Select(x => x.Entity), arguments);
        }

        /// <summary>
        /// Only redirects staged in this transaction are consulted. Masters deleted in this
        /// transaction are filtered out.
        /// </summary>
        internal IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(IPrimaryKey slave)
        {
            return AddedPermissionRedirects.GetMasterKeys(slave)
                .Where(mk => !_deletedEntities.ContainsKey(DbStorage.ConvertToEntityKey(mk)));
        }

        internal bool IsDeleted(Guid entityKey)
        {
            return _deletedEntities.ContainsKey(entityKey);
        }

        /// <summary>
        /// True for an entity that is either pending save or pending delete in this transaction.
        /// </summary>
        internal bool IsUnderTransaction(Guid entityKey)
        {
            return _changedEntities.ContainsKey(entityKey) || _deletedEntities.ContainsKey(entityKey);
        }

        /// <summary>
        /// Does not clear _changedEntities or _deletedEntities, so entities already recorded stay
        /// pending. The previous Hierarchy is disposed before being replaced; in the constructor it
        /// is still null.
        /// </summary>
        internal void Reset()
        {
            _isRolledBack = false;
            _isCommited = false;

            AddedItemRelations = new BaseRelationManager(DbStorage);
            AddedLinkRelations = new BaseRelationManager(DbStorage);
            AddedShapeRelations = new BaseRelationManager(DbStorage);
            AddedMembershipRelations = new BaseRelationManager(DbStorage);

            RemovedItemRelations = new BaseRelationManager(DbStorage);
            RemovedLinkRelations = new BaseRelationManager(DbStorage);
            RemovedShapeRelations = new BaseRelationManager(DbStorage);
            RemovedMembershipRelations = new BaseRelationManager(DbStorage);


            AddedDiagramShapes = new BaseOneToManyRelationManager(DbStorage); // diagram -> shape, 1:n
            AddedItemShapes = new BaseOneToManyRelationManager(DbStorage); // item -> shape, 1:n

            RemovedDiagramShapes = new BaseOneToManyRelationManager(DbStorage);
            RemovedItemShapes = new BaseOneToManyRelationManager(DbStorage);

            AddedPermissionRedirects = RedirectSlaveToMasters<IPrimaryKey>.Create(true);
            GrantedPermissions = EntityUserPermissions<IPrimaryKey>.Create(true);
            RemovedPermissionRedirects = RedirectSlaveToMasters<IPrimaryKey>.Create(true);

            Hierarchy?.Dispose();
            Hierarchy = new DbTransactionHierarchy(DbStorage);
        }

        /// <summary>
        /// Merges change flags instead of replacing them. Example: TryAdd(e, ItemRelations)
        /// followed by TryAdd(e, Links) leaves one entry with ItemRelations | Links. The existing
        /// entry object is changed in place.
        /// </summary>
        internal void TryAdd<TEntity>(TEntity entity, ChangeTypes changeTypes) where TEntity : DbEntity
        {
            _changedEntities.AddOrUpdate(entity.EntityKey, _ => new DbEntityAndChangeTypes(entity, changeTypes), (_, value) =>
            {
                value.ChangeTypes = value.ChangeTypes | changeTypes;
                return value;
            });
        }

        /// <summary>
        /// Moves the entity from pending changes to pending deletes and queues removal of its
        /// permission redirects. A repeated call keeps the first stored entity.
        /// </summary>
        internal void TryDelete<TEntity>(TEntity entity) where TEntity : DbEntity
        {
            if (!_deletedEntities.ContainsKey(entity.EntityKey)) _deletedEntities.TryAdd(entity.EntityKey, entity);
            if (_changedEntities.ContainsKey(entity.EntityKey)) _changedEntities.TryRemove(entity.EntityKey);
            AddPermissionRedirectRemovalToTransaction(entity.PrimaryKey);
        }

        /// <summary>
        /// Lazily yields only the keys held in _changedEntities, skipping unknown and deleted keys.
        /// </summary>
        internal IEnumerable<DbEntity> TryGetEntities(IEnumerable<Guid> entityKeys)
        {
            foreach (var entityKey in entityKeys)
                if (_changedEntities.TryGetValue(entityKey, out var entityAndChangeTypes))
                    yield return entityAndChangeTypes.Entity;
        }

        /// <summary>
        /// Forgets the given keys in both maps without touching relation or permission trackers.
        /// </summary>
        internal void TryRemove(IEnumerable<Guid> entityKeys)
        {
            foreach (var entityKey in entityKeys)
            {
                if (_changedEntities.ContainsKey(entityKey)) _changedEntities.TryRemove(entityKey);
                if (_deletedEntities.ContainsKey(entityKey)) _deletedEntities.TryRemove(entityKey);
            }
        }

        /// <summary>
        /// Gathers sources from both the removed and the added tracker, skipping keys already
        /// changed or deleted here because those are saved or deleted on their own. Keys that
        /// storage cannot resolve are dropped.
        /// </summary>
        private IEnumerable<DbEntityAndChangeTypes> GetSourceRelationEntities(BaseRelationManager added,
            BaseRelationManager removed, ChangeTypes changeTypes)
        {
            var entityKeys = new HashSet<Guid>();
            entityKeys.UnionWith(removed.GetAllSources().Where(k => !_changedEntities.ContainsKey(k) && !_deletedEntities.ContainsKey(k)));
            entityKeys.UnionWith(added.GetAllSources().Where(k => !_changedEntities.ContainsKey(k) && !_deletedEntities.ContainsKey(k)));

            return entityKeys
                .Select(DbStorage.GetEntityByEntityKey)
                .ExcludeNullValues()
                .Select(x => new DbEntityAndChangeTypes(x, changeTypes));
        }

        /// <summary>
        /// Builds the set to write from a snapshot of GrantedPermissions. Entries whose key no
        /// longer loads or was deleted here are dropped. A null entry moves to keysToRemove and is
        /// cleared, and the keys of every non-null set are collected for reset.
        /// </summary>
        private void SetAndClearPermissionsToDbStorage()
        {
            //either because of entity removal or when removing all permissions
            var masterKeysToReset = new HashSet<IPrimaryKey>();
            var keysToRemove = new List<IPrimaryKey>();
            // A snapshot copy is used, and entries are removed from a separate set inside the loop
            // so GrantedPermissions stays complete for a repeated pass.
            var entitiesToKeep = GrantedPermissions.ToList();
            var permissionsToSet = EntityUserPermissions<IPrimaryKey>.Create(true);
            foreach (var pair in entitiesToKeep)
                permissionsToSet.AddOrUpdate(pair.Key, _ => pair.Value, (_, __) => pair.Value);
            foreach (var pair in entitiesToKeep)
            {
                // A null key or a key that does not load as DbEntity is treated like a deleted
                // entity and skipped.
                var entity = pair.Key?.Load() as DbEntity;
                if (entity == null || IsDeleted(entity.EntityKey))
                {
                    permissionsToSet.TryRemove(pair.Key, out _);
                    continue;
                }

                if (pair.Value != null)
                {
                    foreach (var key in pair.Value?.Keys.CheckNull())
                        masterKeysToReset.Add(key);
                    continue;
                }

                keysToRemove.Add(pair.Key);
                permissionsToSet.TryRemove(pair.Key, out _);
            }

            // Sets run before clears, so a key removed from permissionsToSet is only cleared
            // through ClearPermissions.
            DbStorage.SetPermissions(permissionsToSet, masterKeysToReset.ExcludeNullValues());
            DbStorage.ClearPermissions(keysToRemove);
        }

        /// <summary>
        /// Granted permissions are only evicted from the permission cache, so they are reread from
        /// storage. Redirects are reversed: added slaves are removed and the captured removed
        /// redirects are re-added.
        /// </summary>
        private void UndoPermissionChanges()
        {
            foreach (var key in GrantedPermissions.Keys)
                DbStorage.RemoveEntityFromPermissionCache(key);

            DbStorage.RemovePermissionRedirects(AddedPermissionRedirects.GetSlaveKeys());
            DbStorage.AddPermissionRedirects(RemovedPermissionRedirects);
        }

        /// <summary>
        /// The exact inverse of UpdateRelationsInDbStorageRelationCache: added relations are
        /// removed first, then removed ones are re-added, for every relation kind.
        /// </summary>
        private void UndoRelationChanges()
        {
            DbStorage.ItemRelations.Remove(AddedItemRelations);
            DbStorage.ItemRelations.Add(RemovedItemRelations);
            DbStorage.ShapeRelations.Remove(AddedShapeRelations);
            DbStorage.ShapeRelations.Add(RemovedShapeRelations);
            DbStorage.Links.Remove(AddedLinkRelations);
            DbStorage.Links.Add(RemovedLinkRelations);


            // Shape links are undone one pair at a time. The false argument passed to Add is the
            // same one used for the diagram shapes below.
            foreach (var item in AddedItemShapes.GetAllFromOne())
                foreach (var shape in AddedItemShapes.GetRelatedEntities(item))
                    DbStorage.ItemShapes.Remove(item, shape);

            foreach (var item in RemovedItemShapes.GetAllFromOne())
                foreach (var shape in RemovedItemShapes.GetRelatedEntities(item))
                    DbStorage.ItemShapes.Add(item, shape, false);

            foreach (var diagram in AddedDiagramShapes.GetAllFromOne())
                foreach (var shape in AddedDiagramShapes.GetRelatedEntities(diagram))
                    DbStorage.DiagramShapes.Remove(diagram, shape);

            foreach (var diagram in RemovedDiagramShapes.GetAllFromOne())
                foreach (var shape in RemovedDiagramShapes.GetRelatedEntities(diagram))
                    DbStorage.DiagramShapes.Add(diagram, shape, false);


            DbStorage.Memberships.Remove(AddedMembershipRelations);
            DbStorage.Memberships.Add(RemovedMembershipRelations);
        }

        /// <summary>
        /// Applies this transaction's relation changes to DbStorage's shared caches. Removals run
        /// before additions for each kind, and shape links go through ApplyChanges using the "many"
        /// side of the removed links.
        /// </summary>
        private void UpdateRelationsInDbStorageRelationCache()
        {
            DbStorage.ItemRelations.Remove(RemovedItemRelations);
            DbStorage.ItemRelations.Add(AddedItemRelations);
            DbStorage.ShapeRelations.Remove(RemovedShapeRelations);
            DbStorage.ShapeRelations.Add(AddedShapeRelations);
            DbStorage.Links.Remove(RemovedLinkRelations);
            DbStorage.Links.Add(AddedLinkRelations);
            DbStorage.Memberships.Remove(RemovedMembershipRelations);
            DbStorage.Memberships.Add(AddedMembershipRelations);

            DbStorage.DiagramShapes.ApplyChanges(RemovedDiagramShapes.GetAllFromMany(), AddedDiagramShapes);
            DbStorage.ItemShapes.ApplyChanges(RemovedItemShapes.GetAllFromMany(), AddedItemShapes);
        }

        #endregion Methods

        #region IEntityAndChangeTypes

        /// <summary>
        /// Pairs an entity with the delegate that saves it. Save passes the stored entity to that
        /// delegate and returns its result.
        /// </summary>
        internal class DbAction<TEntity> : IDbAction<TEntity> where TEntity : DbEntity
        {
            #region Constructors

            public DbAction(TEntity entity, Func<TEntity, bool> saveAction)
            {
                Entity = entity;
                SaveAction = saveAction;
            }

            #endregion

            #region Properties

            public TEntity Entity { get; private set; }

            public Func<TEntity, bool> SaveAction { get; private set; }

            #endregion

            #region Methods

            public bool Save()
            {
                return SaveAction(Entity);
            }

            #endregion
        }

        /// <summary>
        /// TEntity is covariant, so an IDbAction&lt;DbItem&gt; can be used where an
        /// IDbAction&lt;DbEntity&gt; is expected.
        /// </summary>
        internal interface IDbAction<out TEntity> where TEntity : DbEntity
        {
            #region Properties

            TEntity Entity { get; }

            #endregion Properties

            #region Methods

            bool Save();

            #endregion Methods
        }

        #endregion Other
    }
}
