/*
 * Database-backed storage that keeps in-memory state and hands persistence, search and commands to
 * Configuration.StorageProvider. The in-memory state is an entity cache, transient entities, an
 * origin-key index, a type index, per-thread transactions, a permission cache and an entity
 * hierarchy. The cache is either a plain dictionary or a DbCache, chosen once from an application
 * setting, and every cache method branches on that choice. Most mutating methods first look for a
 * per-thread transaction that is not committing and record the change there; otherwise they call
 * the provider and then evict or refresh the affected cached permissions. In-memory lookups merge
 * transient entities, the cache and the current transaction. Hierarchy queries lay the
 * transaction's hierarchy over the stored one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.RegularExpressions;
using Evvitor.Plugin.DatabaseStorage.CacheImplementations;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
using static Evvitor.Plugin.DatabaseStorage.SupportingTypes.OneToManyEntityRelationManager;
using static Evvitor.Plugin.DatabaseStorage.SupportingTypes.SourceTargetRelationManager;

namespace Evvitor.Plugin.DatabaseStorage
{
    public class DbStorage :
        IStorageBulkImport,
        IStateReporter,
        IStorageHierarchySupport,
        IStorageCaching
    {
        /// <summary>
        /// Stored hierarchy built by the provider. ReloadHierarchy replaces it and Dispose sets it
        /// to null; while a transaction is open, its own hierarchy is consulted first for entities
        /// it contains.
        /// </summary>
        internal IStorageHierarchy _hierarchy;
        /// <summary>
        /// Created only in legacy-cache mode, so it stays null when DbCache is used; Dispose
        /// therefore uses a null-conditional call.
        /// </summary>
        private readonly CacheReporter _cacheReporter;
        /// <summary>
        /// Read once in the constructor from the app setting; a missing or unparseable value leaves
        /// it false, which selects DbCache. Every cache method branches on it.
        /// </summary>
        private readonly bool _useLegacyCache;
        /// <summary>
        /// Null in legacy mode, which is why several reads go through _cache?. ClearCache disposes
        /// it and swaps in a new instance.
        /// </summary>
        private DbCache _cache;
        /// <summary>
        /// Created in the constructor in both modes, but the cache methods read and write it only
        /// when _useLegacyCache is true. ClearCache swaps in a new, empty dictionary.
        /// </summary>
        private ThreadsafeDictionary<Guid, DbEntity> _cachedEntities;
        /// <summary>
        /// Count of batch AddToCache calls currently running, changed only through Interlocked. Two
        /// overlapping batch fills give 2, and IsFillingCache stays true until both finish.
        /// </summary>
        private int _cacheFillingState;
        private bool _disposedValue;
        /// <summary>
        /// Result of the last finished Maintain run; false until one completes. Written by the
        /// Maintain continuation.
        /// </summary>
        private bool _maintainResult;
        /// <summary>
        /// Non-null while a Maintain run is pending. It is read and written only under
        /// _maintainLock, so at most one run starts at a time.
        /// </summary>
        private System.Threading.Tasks.Task _maintainTask;
        private readonly object _maintainLock = new object();

        public Guid InstanceId { get; } = Guid.NewGuid();

        public HashSet<string> KeywordAttributes { get; private set; } = new HashSet<string>();

        public HashSet<string> LinksValueAttributes { get; private set; } = new HashSet<string>();

        public HashSet<string> SearchableAttributes { get; private set; } = new HashSet<string>();

        /// <summary>
        /// Type string mapped to the set of entity keys of that type. The inner
        /// ConcurrentDictionary is used as a set, with unused byte values. UpdateType fills it,
        /// IsEntityOfType reads it and ClearCache empties it.
        /// </summary>
        private readonly ThreadsafeDictionary<string, ConcurrentDictionary<Guid, byte>> _entitiesByType
            = new ThreadsafeDictionary<string, ConcurrentDictionary<Guid, byte>>();

        /// <summary>
        /// Parses key strings in FromKeyString, which reads the named groups "Storable" and "Key"
        /// and several captures of "Key".
        /// </summary>
        private readonly Regex _keyStringRegex = new DbStorageKeyStringRegex();

        /// <summary>
        /// Reference-loading depth keyed by managed thread id, so each thread sees only the scope
        /// it opened itself.
        /// </summary>
        private readonly ConcurrentDictionary<int, LoadReferencesDepth> _loadReferencedEntitiesScopes
            = new ConcurrentDictionary<int, LoadReferencesDepth>();

        /// <summary>
        /// Origin key mapped to entity key, compared case-insensitively with ordinal rules, so
        /// "Abc" and "ABC" share one entry. UpdateOriginKeyReference maintains it; the FindInMemory
        /// methods and GetPrimaryKeyByOriginKey read it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Guid> _originKeyReferences
            = new ConcurrentDictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Permission cache keyed by entity primary key. A present key whose value is null is
        /// answered by TryGetIsPermittedFromCache with the user's default permissions. A missing
        /// key makes callers go on to storage.
        /// </summary>
        private readonly EntityUserPermissions<IPrimaryKey> _permissions
            = EntityUserPermissions<IPrimaryKey>.Create(true);

        /// <summary>
        /// One transaction per managed thread id; BeginTransaction reuses an existing one, and
        /// RemoveTransaction drops it by its ThreadId.
        /// </summary>
        private readonly ThreadsafeDictionary<int, DbTransaction> _transactions
            = new ThreadsafeDictionary<int, DbTransaction>();

        /// <summary>
        /// Entities created through the CreateTransient methods and not yet persisted.
        /// StoreWithDependencies removes them once they have been persisted.
        /// </summary>
        private readonly ThreadsafeDictionary<Guid, DbEntity> _transientEntities
            = new ThreadsafeDictionary<Guid, DbEntity>();

        /// <summary>
        /// Order matters: the relation managers and cache must exist before ReloadHierarchy, which
        /// passes this half-built instance to the provider. IsLoaded is set only after everything
        /// else has succeeded.
        /// </summary>
        public DbStorage(DbConfiguration configuration)
        {
            // A null configuration fails immediately, since every later step reads
            // Configuration.StorageProvider.
            Configuration = configuration ??
                            throw new ParameterException(nameof(configuration), ".ctor");

            DiagramShapes = new ForDiagramShapes(this);
            ItemRelations = new ForItems(this);
            ItemShapes = new ForItemShapes(this);
            Links = new ForLinks(this);
            ShapeRelations = new ForShapes(this);
            Memberships = new ForMemberships(this);

            // The TryParse result is discarded; a missing or non-boolean setting leaves
            // _useLegacyCache false.
            _ = bool.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.UseLegacyCache"], out _useLegacyCache);

            if (!_useLegacyCache)
                _cache = new DbCache(this);
            else
            {
                // The log interval falls back to 300 when the setting is missing or not an
                // integer.
                if (!int.TryParse(ConfigurationManager.AppSettings["Evvitor.DbCache.LogInterval"], out int logInterval))
                    logInterval = 300;

                _cacheReporter = new CacheReporter(this, ExternalServices.SystemEventLog, logInterval);
            }

            // The legacy dictionary is created whatever the mode, so code that reads
            // _cachedEntities never meets null.
            _cachedEntities = new ThreadsafeDictionary<Guid, DbEntity>();

            // _hierarchy is still null here, so the Dispose inside ReloadHierarchy is skipped.
            ReloadHierarchy();

            IsLoaded = true;
        }

        /// <summary>
        /// Asked of the provider on each read, so the answer can change as the database changes.
        /// </summary>
        public bool CanRunBulkImport => Configuration.StorageProvider.CanRunBulkImport(this);

        /// <summary>
        /// The configuration that the DatabaseStorage will be using.
        /// Throws if the configuration is null.
        /// </summary>
        public DbConfiguration Configuration { get; }

        /// <summary>
        /// The database connection string
        /// </summary>
        public string ConnectionString => Configuration.ConnectionString;

        /// <summary>
        /// Returns NoDepth when the current thread has no open scope from
        /// CreateLoadReferencedEntitiesScope.
        /// </summary>
        public LoadReferencesDepth CurrentEntityReferenceScopeDepth
        {
            get
            {
                if (!_loadReferencedEntitiesScopes.TryGetValue(Thread.CurrentThread.ManagedThreadId, out LoadReferencesDepth depth))
                    return LoadReferencesDepth.NoDepth;
                return depth;
            }
        }

        public ForDiagramShapes DiagramShapes { get; private set; }

        /// <summary>
        /// Whether the storage is empty or not
        /// </summary>
        public bool IsEmpty => Configuration.StorageProvider.GetEntityCount(this) == 0;

        /// <summary>
        /// True when ThreadManager.Contains finds a thread id with a registered transaction;
        /// GetTransaction uses the same test to fetch it.
        /// </summary>
        public bool IsInTransaction => ThreadManager.Contains(true, t => _transactions.ContainsKey(t));

        /// <summary>
        /// Set once, at the end of the constructor, so it is true for every instance that finished
        /// construction.
        /// </summary>
        public bool IsLoaded { get; }

        public ForItems ItemRelations { get; private set; }

        public ForItemShapes ItemShapes { get; private set; }

        public ForLinks Links { get; private set; }

        public ForMemberships Memberships { get; private set; }

        /// <summary>
        /// This method can be called with a name of the Stored Procedure that should be executed and an
        /// collection of parameters to invoke.
        /// E. g. OnExecuteSqlCommand("uspGetById", new Dictionary
        /// {
        ///     { "Id", 5 },
        ///     { "Type", typeof(IDiagram) }
        /// });
        /// </summary>
        public Action<string, Dictionary<string, object>> OnExecuteSqlCommand { get; set; }

        public int SchemaVersion => Configuration.StorageProvider.SchemaVersion;

        public ForShapes ShapeRelations { get; private set; }

        internal IStorageHierarchy Hierarchy => _hierarchy;

        /// <summary>
        /// Stays false until a Maintain run finishes, and after any run that faulted, was cancelled
        /// or returned false.
        /// </summary>
        internal bool MaintainResult => _maintainResult;

        /// <summary>
        /// Non-null only while a Maintain run is pending; the continuation sets the field back to
        /// null.
        /// </summary>
        internal System.Threading.Tasks.Task MaintainTask => _maintainTask;

        #region old depr. code

        /// <summary>
        /// Merges refreshingValue into baseValue in place and returns baseValue. If either argument
        /// is null, refreshingValue is returned as is. A null base therefore yields the fresh
        /// value, and a null fresh value yields null, which GetPermissionsFromDictionaryOrDatabase
        /// takes as a reason to drop the cache entry.
        /// </summary>
        private static UserPermissions<IPrimaryKey> UpdateEntityPermissions(
            UserPermissions<IPrimaryKey> baseValue,
            UserPermissions<IPrimaryKey> refreshingValue)
        {
            if (refreshingValue == null || baseValue == null)
                return refreshingValue;

            baseValue.AddOrUpdateRange(new[] { refreshingValue });
            return baseValue;
        }

        #endregion

        #region persist redirect

        /// <summary>
        /// Wraps a single slave-to-master pair in a concurrent RedirectSlaveToMasters, so that
        /// transaction deferral and cache eviction follow the bulk path exactly.
        /// </summary>
        public bool AddPermissionRedirect(IPrimaryKey slaveKey, IPrimaryKey masterKey)
        {
            if (masterKey is null) throw new ArgumentNullException(nameof(masterKey));
            if (slaveKey is null) throw new ArgumentNullException(nameof(slaveKey));

            return AddPermissionRedirects(RedirectSlaveToMasters<IPrimaryKey>
                                             .Create(concurrent: true)
                                             .AddRedirect(slaveKey, masterKey));
        }

        /// <summary>
        /// Returns true at once for an empty redirect set. Inside a non-committing transaction the
        /// redirects are merged into the transaction and storage is left untouched. Otherwise the
        /// slaves' cached permissions are evicted, the provider persists the redirects, and each
        /// slave held in the entity cache gets its masters appended to PermissionRedirects as
        /// (entity key, type name) pairs. The return value is false only when the provider reports
        /// failure.
        /// </summary>
        public bool AddPermissionRedirects(RedirectSlaveToMasters<IPrimaryKey> slaveToMasterRedirects)
        {
            var permissions = slaveToMasterRedirects.GetSlaveKeys();
            if (permissions.IsEmpty()) return true;

            var transaction = GetTransaction();
            // The comparison with false is true only when a transaction exists and is not
            // committing; with no transaction the expression is null, which differs from false.
            // The same test recurs throughout the class.
            if (transaction?.IsCommitting == false)
            {
                transaction.AddedPermissionRedirects.AggregateWith(slaveToMasterRedirects);
                return true;
            }

            foreach (var slaveKey in permissions)
            {
                // Eviction happens before the provider call, so a failed write leaves the slaves
                // uncached. That only makes the next permission check read from storage again.
                _ = _permissions.TryRemove(slaveKey, out _);
            }

            if (!Configuration.StorageProvider.AddPermissionRedirects(this, slaveToMasterRedirects)) return false;

            foreach (var slaveKey in slaveToMasterRedirects.GetSlaveKeys())
            {
                // Only slaves that are already in the entity cache are updated; uncached slaves
                // pick up their redirects when they are next loaded.
                if (slaveKey is DbEntity.Key slaveEntityKey && TryGetFromCache(slaveEntityKey.EntityKey, out var slaveEntity))
                {
                    foreach (var masterKey in slaveToMasterRedirects.GetMasterKeys(slaveKey))
                    {
                        if (masterKey is DbEntity.Key masterEntityKey)
                        {
                            // In legacy mode _cache is null, so the master is always resolved by
                            // loading its key; the type name stays null when neither lookup yields
                            // an entity.
                            var storable = _cache?.Get(masterEntityKey.EntityKey)
                                           ?? masterKey.Load() as IEntity;
                            var type = storable?.GetEntityType()?.Name;
                            slaveEntity.PermissionRedirects.Add((masterEntityKey.EntityKey, type));
                        }
                    }
                }
            }

            return true;
        }

        #endregion

        public event StorageChangedEventHandler StorageChanged;

        /// <summary>
        /// Stores the entity under the key given by the caller, which need not equal
        /// entity.EntityKey; an existing entry for that key is replaced.
        /// </summary>
        public void AddToCache<TEntity>(Guid entityKey, TEntity entity) where TEntity : DbEntity
        {
            if (_useLegacyCache)
            {
                _ = _cachedEntities.AddOrUpdate(entityKey,
                                                entity,
                                                (_, _) => entity);
                return;
            }

            _cache.AddOrUpdate(entityKey, entity);
        }

        /// <summary>
        /// Calling this twice on one thread returns the same DbTransaction; different threads get
        /// separate transactions.
        /// </summary>
        public ITransaction BeginTransaction()
        {
            var tid = Thread.CurrentThread.ManagedThreadId;
            return _transactions.GetOrAdd(tid, _ => new DbTransaction(this, tid));
        }

        /// <summary>
        /// Swaps in fresh relation managers and empties the type index, origin-key index,
        /// permission cache and transient entities, then replaces the active entity cache. The
        /// hierarchy the provider creates here is discarded, so _hierarchy keeps its current
        /// instance; ReloadHierarchy is what replaces it.
        /// </summary>
        public void ClearCache()
        {
            DiagramShapes = new ForDiagramShapes(this);
            ItemRelations = new ForItems(this);
            ItemShapes = new ForItemShapes(this);
            Links = new ForLinks(this);
            ShapeRelations = new ForShapes(this);
            Memberships = new ForMemberships(this);

            _entitiesByType.Clear();
            _originKeyReferences.Clear();
            _permissions.Clear();
            _transientEntities.Clear();

            _ = Configuration.StorageProvider.CreateHierarchy(this);

            if (_useLegacyCache)
                _cachedEntities = new ThreadsafeDictionary<Guid, DbEntity>();
            else
            {
                // The old DbCache is disposed before the new one takes its place.
                _cache?.Dispose();
                _cache = new DbCache(this);
            }
        }

        /// <summary>
        /// Returns true for an empty key list. In a non-committing transaction each key's
        /// granted-permissions entry is set to null, which TryGetIsPermittedFromTransaction later
        /// answers with the user's default permissions. Otherwise the provider clears storage; on
        /// success the cached permissions of every redirect slave of these masters, and of the
        /// masters themselves, are evicted.
        /// </summary>
        public bool ClearPermissions(IEnumerable<IPrimaryKey> entityPrimaryKeys)
        {
            if (entityPrimaryKeys.IsEmpty()) return true;

            var transaction = GetTransaction();
            if (transaction?.IsCommitting == false)
            {
                foreach (var primaryKey in entityPrimaryKeys)
                {
                    // The add and the update both store null, so a pending grant for the key is
                    // overwritten by the "cleared" marker.
                    _ = transaction.GrantedPermissions.AddOrUpdate(
                        primaryKey,
                        _ => null,
                        (_, __) => null);
                }

                return true;
            }

            if (Configuration.StorageProvider.ClearPermissions(this, entityPrimaryKeys))
            {
                // A slave is evicted only when its entity is in the entity cache, because its
                // primary key is taken from the cached entity.
                foreach (var (slaveKey, _) in Configuration.StorageProvider
                                                           .GetPermissionRedirectsOfMaster(this, entityPrimaryKeys))
                {
                    if (TryGetFromCache(slaveKey, out var slaveEntity))
                        _ = _permissions.TryRemove(slaveEntity.PrimaryKey, out _);
                }

                foreach (var entityPrimaryKey in entityPrimaryKeys)
                {
                    _ = _permissions.TryRemove(entityPrimaryKey, out _);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Both users must be DbUser instances, or ArgumentException is thrown. Inside a
        /// non-committing transaction the copy is queued with the withdrawn entities, and that is
        /// the only path that uses them. Otherwise the provider copies the permissions, and the
        /// target user is dropped from every cached permission set so the next check reloads that
        /// user from storage. The source user's cached entries are not touched.
        /// </summary>
        public void CopyPermissionsFromUserToUser(IUser sourceUser,
                                                  IUser targetUser,
                                                  IEnumerable<IEntity> withdrawnEntities)
        {
            if (!(sourceUser is DbUser sourceDbUser))
                throw new ArgumentException("IUser is not a DbUser", nameof(sourceUser));
            var sourceUserKey = sourceDbUser.EntityKey;
            if (!(targetUser is DbUser targetDbUser))
                throw new ArgumentException("IUser is not a DbUser", nameof(targetUser));
            var targetUserKey = targetDbUser.EntityKey;

            var transaction = GetTransaction();
            if (transaction?.IsCommitting == false)
            {
                transaction.CopyPermissionsFromUserToUser(sourceDbUser, targetDbUser, withdrawnEntities.CheckNull());
                return;
            }

            Configuration.StorageProvider.CopyPermissionsFromUserToUser(this, sourceUserKey, targetUserKey);

            // The cache is snapshotted with ToList before its values are changed.
            var permissionHolderKeys = this._permissions.ToList();
            foreach (var perm in permissionHolderKeys)
            {
                _ = perm.Value?.TryRemove(targetDbUser.PrimaryKey, out _);
            }
        }

        public int Count(ViewFilter attributeFilter,
                         CultureInfo culture,
                         IEnumerable<Type> entityTypeFilter,
                         IEnumerable<string> typeStringFilter)
        {
            return Configuration.StorageProvider
                .GetCount(this, attributeFilter, culture, entityTypeFilter, typeStringFilter);
        }

        /// <summary>
        /// Replaces any depth already set for the current thread, and disposing the returned object
        /// removes the entry rather than restoring an outer depth. With an outer scope A and an
        /// inner scope B, disposing B leaves NoDepth. The thread id is read when the removal action
        /// runs.
        /// </summary>
        public IDisposable CreateLoadReferencedEntitiesScope(LoadReferencesDepth depth)
        {
            _ = _loadReferencedEntitiesScopes.AddOrUpdate(Thread.CurrentThread.ManagedThreadId, depth, (_, _) => depth);

            return new ResetScope(() => _loadReferencedEntitiesScopes.TryRemove(Thread.CurrentThread.ManagedThreadId));
        }

        /// <summary>
        /// Every argument is checked before the attribute is built, and the entity must be a
        /// DbEntity. The attribute stores the culture's LCID and raises a Create event, but it is
        /// not added to _transientEntities, which holds entities only.
        /// </summary>
        public IAttribute CreateTransientAttribute(IEntity entity, string type, CultureInfo culture)
        {
            if (entity == null)
                throw new ParameterException(nameof(entity), nameof(CreateTransientAttribute));

            if (string.IsNullOrWhiteSpace(type))
                throw new ParameterException(nameof(type), nameof(CreateTransientAttribute));

            if (culture == null)
                throw new ParameterException(nameof(culture), nameof(CreateTransientAttribute));

            if (!(entity is DbEntity))
                throw new ParameterException(nameof(entity), "!(entity is DbEntity)", nameof(CreateTransientAttribute));

            return OnCreate(new DbAttribute(this, entity as DbEntity, type, culture.LCID));
        }

        /// <summary>
        /// Always throws, like the folder, font style and lane creators below; none of these kinds
        /// can be created here.
        /// </summary>
        public IAttributeDisplay CreateTransientAttributeDisplay(IShape shape, string type)
        {
            throw new NotSupportedException(
                $"The creation of attribute displays is no longer supported in {nameof(DbStorage)}.");
        }

        /// <summary>
        /// The transient creators register the new entity in _transientEntities and raise a Create
        /// event through AddTransientEntity.
        /// </summary>
        public IDiagram CreateTransientDiagram()
        {
            return AddTransientEntity(new DbDiagram(this));
        }

        public IFile CreateTransientFile(string name, byte[] data)
        {
            return AddTransientEntity(new DbFile(this, name, data));
        }

        public IFolder CreateTransientFolder()
        {
            throw new InvalidOperationException(
                $"The creation of folders is no longer supported in {nameof(DbStorage)}.");
        }

        public IFontStyle CreateTransientFontStyle()
        {
            throw new InvalidOperationException(
                $"The creation of font styles is no longer supported in {nameof(DbStorage)}.");
        }

        public IItem CreateTransientItem(ItemKind kind)
        {
            return AddTransientEntity(new DbItem(this, kind));
        }

        public ILane CreateTransientLane()
        {
            throw new NotSupportedException(
                $"The creation of lanes is no longer supported in {nameof(DbStorage)}.");
        }

        public IShape CreateTransientShape()
        {
            return AddTransientEntity(new DbShape(this));
        }

        /// <summary>
        /// The name is set after AddTransientEntity has already raised the Create event, so
        /// handlers see the user before the name is assigned.
        /// </summary>
        public IUser CreateTransientUser(string name)
        {
            var user = AddTransientEntity(new DbUser(this));
            user.Name = name;
            return user;
        }

        public IUserGroup CreateTransientUserGroup()
        {
            return AddTransientEntity(new DbUserGroup(this));
        }

        /// <summary>
        /// Does nothing for a null key, for a key that does not load as a DbStorable, or for a
        /// storable of a storage with another connection string. After the delete its cached
        /// permissions are evicted, and a deleted user is also removed from every cached permission
        /// set. A Delete event is raised for the storable.
        /// </summary>
        public void Delete(IPrimaryKey primaryKey)
        {
            if (primaryKey == null)
                return;

            // Storages are matched by ordinal connection-string comparison, so two DbStorage
            // instances on the same database count as the same.
            if (!(primaryKey.Load() is DbStorable storable) ||
                !storable.DbStorage.ConnectionString.Equals(ConnectionString, StringComparison.Ordinal))
                return;

            storable.Delete();
            _ = _permissions.TryRemove(primaryKey, out _);
            if (storable is IUser)
            {
                foreach (var perm in this._permissions.ToList())
                {
                    _ = perm.Value?.TryRemove(primaryKey, out _);
                }
            }

            OnStorageChanged(storable.YieldThis(), StorageChangedAction.Delete);
        }

        /// <summary>
        /// Keeps only DbEntity instances that belong to this connection string and returns if none
        /// remain. It evicts their cached permissions, removes deleted users from all cached sets,
        /// and lets the provider delete them. Unlike the single-key overload, it raises no
        /// StorageChanged event.
        /// </summary>
        public void Delete(IEnumerable<IEntity> entitiesToDelete)
        {
            // The filter is a deferred query, so it is run again by IsEmpty, by the loop and by
            // the provider.
            var dbEntitiesToDelete = entitiesToDelete.CheckNull().OfType<DbEntity>()
                .Where(e => e.DbStorage.ConnectionString.Equals(ConnectionString, StringComparison.Ordinal));

            if (dbEntitiesToDelete.IsEmpty())
                return;

            foreach (var entityToDelete in dbEntitiesToDelete)
            {
                _ = _permissions.TryRemove(entityToDelete.PrimaryKey, out _);
                if (entityToDelete is IUser)
                {
                    foreach (var perm in this._permissions.ToList())
                    {
                        _ = perm.Value?.TryRemove(entityToDelete.PrimaryKey, out _);
                    }
                }
            }

            Configuration.StorageProvider.Delete(dbEntitiesToDelete);
        }

        /// <summary>
        /// Standard dispose pattern; Dispose(bool) guards against running its cleanup twice.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public void DropObject(string key)
        {
            Configuration.StorageProvider.DropObject(this, key);
        }

        public void DropObject(Type objectType, string key)
        {
            // Builds the same composite key that GetAllObjects uses for its dictionary, then drops
            // by that key.
            var typeKey = StorageUtility.TypeKey(this, objectType, key);

            DropObject(typeKey);
        }

        /// <summary>
        /// A probe with CommandType ICommandArgs fills SupportedCommandTypes and returns true. Any
        /// other command is matched by exact CommandType, and the args must also implement that
        /// interface. When the type matches but the cast fails, matching continues with the later
        /// checks and ends at false. Unrecognised command types return false. Most cases forward to
        /// a private Search or Execute overload that calls the provider.
        /// </summary>
        public bool Execute(ICommandArgs args)
        {
            if (args == null)
                throw new ArgumentNullException(nameof(args));

            //must be first
            if (args.CommandType == typeof(ICommandArgs))
            {
                // The list callers can read to see which command types this storage will act on.
                args.SupportedCommandTypes = new[]
                {
                    typeof(ICommandArgs),
                    typeof(ISearchArgs),
                    typeof(IViewArgs),
                    typeof(IFindArgs),
                    typeof(IGroupArgs),
                    typeof(IConnectedItemsArgs),
                    typeof(IConnectedShapesArgs),
                    typeof(IViaShapesConnectedItemsArgs),
                    typeof(IRemoveAllButOneParentRelationsArgs),
                    typeof(IConnectionItemsArgs),
                    typeof(ISetPipesOnAttributes),
                    typeof(ICopyAttributeCommand),
                    typeof(IConvertAttributeCommand),
                    typeof(IConvertCultureCommand),
                    typeof(IDropAttributeCommand),
                    typeof(IAddMissingHierarchyOrphanedCommand),
                    typeof(IRemoveParentKeyOnRootElementsCommand),
                    typeof(IExecuteStoredProcedureCommand),
                    typeof(ISetSearchableAttributesCommand),
                    typeof(ISetLinksValueAttributesCommand),
                    typeof(ISetRelationAttributeTypesCommand),
                    typeof(IMyInfoCountArgs),
                    typeof(ILinkedToFileArgs),
                    typeof(IUpdatePlainTextValueAndSetKeyWords),
                    typeof(IGetStopwordsArgs),
                    typeof(ICustomSearchArgs),
                    typeof(ISetBulkDataKeyMappingsCommand),
                    typeof(IRelateDefaultPermaLinksCommand),
                    typeof(IBuildHierarchyInformationFromRuleSetTypesCommand),
                    typeof(IGetOriginKeysArgs),
                    typeof(IUpdatePlainTextValueCommand),
                    typeof(IMoveRenderedDiagramsToFilesCommand),
                    typeof(ICacheUserPermissionsCommand),
                    typeof(IGetReferenceCountArgs)
                };
                return true;
            }

            if (args.CommandType == typeof(ISearchArgs))
                if (args is ISearchArgs searchArgs)
                    return Search(searchArgs);
            if (args.CommandType == typeof(IFindArgs))
                if (args is IFindArgs findArgs)
                    return Search(findArgs);
            if (args.CommandType == typeof(IViewArgs))
                if (args is IViewArgs viewArgs)
                    return Search(viewArgs);
            if (args.CommandType == typeof(IConnectionItemsArgs))
                if (args is IConnectionItemsArgs connectionItemsArgs)
                    return Search(connectionItemsArgs);
            if (args.CommandType == typeof(IGroupArgs))
                if (args is IGroupArgs groupArgs)
                    return Search(groupArgs);
            if (args.CommandType == typeof(IConnectedItemsArgs))
                if (args is IConnectedItemsArgs connectedItemsArgs)
                    return Search(connectedItemsArgs);
            if (args.CommandType == typeof(IConnectionAndConnectedItemsArgs))
                if (args is IConnectionAndConnectedItemsArgs connectionAndConnectedItemsArgs)
                    return Search(connectionAndConnectedItemsArgs);
            if (args.CommandType == typeof(IConnectedShapesArgs))
                if (args is IConnectedShapesArgs connectedShapesArgs)
                    return Search(connectedShapesArgs);
            if (args.CommandType == typeof(IViaShapesConnectedItemsArgs))
                if (args is IViaShapesConnectedItemsArgs viaShapesConnectedItemsArgs)
                    return Search(viaShapesConnectedItemsArgs);
            if (args.CommandType == typeof(IRemoveAllButOneParentRelationsArgs))
                if (args is IRemoveAllButOneParentRelationsArgs removeParentRelationsArgs)
                    return Search(removeParentRelationsArgs);
            if (args.CommandType == typeof(ISetPipesOnAttributes))
                if (args is ISetPipesOnAttributes setPipesOnAttributes)
                    return Search(setPipesOnAttributes);
            if (args.CommandType == typeof(ICopyAttributeCommand))
                if (args is ICopyAttributeCommand copyAttributeCommand)
                    return Execute(copyAttributeCommand);
            if (args.CommandType == typeof(IConvertAttributeCommand))
                if (args is IConvertAttributeCommand convertAttributeCommand)
                    return Execute(convertAttributeCommand);
            if (args.CommandType == typeof(IConvertCultureCommand))
                if (args is IConvertCultureCommand convertCultureAttributeCommand)
                    return Execute(convertCultureAttributeCommand);
            if (args.CommandType == typeof(IExecuteStoredProcedureCommand))
                if (args is IExecuteStoredProcedureCommand executeStoredProcedureCommand)
                    return Execute(executeStoredProcedureCommand);
            if (args.CommandType == typeof(IDropAttributeCommand))
                if (args is IDropAttributeCommand dropAttributeCommand)
                    return Execute(dropAttributeCommand);
            if (args.CommandType == typeof(IAddMissingHierarchyOrphanedCommand))
                if (args is IAddMissingHierarchyOrphanedCommand addMissingHierarchyOrphanedCommand)
                    return Execute(addMissingHierarchyOrphanedCommand);
            if (args.CommandType == typeof(IRemoveParentKeyOnRootElementsCommand))
                if (args is IRemoveParentKeyOnRootElementsCommand removeParentKeyOnRootElementsCommand)
                    return Execute(removeParentKeyOnRootElementsCommand);
            if (args.CommandType == typeof(ISetSearchableAttributesCommand))
                if (args is ISetSearchableAttributesCommand setSearchableAttributesCommand)
                    return Execute(setSearchableAttributesCommand);
            // The provider persists the attribute types first; the local LinksValueAttributes set
            // is then replaced by the command's types.
            if (args.CommandType == typeof(ISetLinksValueAttributesCommand))
                if (args is ISetLinksValueAttributesCommand setLinksValueAttributesCommand)
                {
                    Configuration.StorageProvider.SetLinksValueAttributes(this, setLinksValueAttributesCommand);
                    LinksValueAttributes = setLinksValueAttributesCommand.LinksValueAttributeTypes.ToHashSet();
                    return true;
                }
            // Only persisted; no local state is kept for relation attribute types.
            if (args.CommandType == typeof(ISetRelationAttributeTypesCommand))
                if (args is ISetRelationAttributeTypesCommand setRelationAttributeTypesCommand)
                {
                    Configuration.StorageProvider.SetRelationAttributes(this, setRelationAttributeTypesCommand);
                    return true;
                }
            if (args.CommandType == typeof(IMyInfoCountArgs))
                if (args is IMyInfoCountArgs myInfoCountArgs)
                    return Execute(myInfoCountArgs);
            if (args.CommandType == typeof(ILinkedToFileArgs))
                if (args is ILinkedToFileArgs linkedToFileArgs)
                    return Search(linkedToFileArgs);
            if (args.CommandType == typeof(IGetStopwordsArgs))
                if (args is IGetStopwordsArgs getStopwordsArgs)
                    return Execute(getStopwordsArgs);
            // Reports true once the provider call returns, whatever the provider did.
            if (args.CommandType == typeof(IUpdatePlainTextValueAndSetKeyWords))
                if (args is IUpdatePlainTextValueAndSetKeyWords updatePlainTextValueAndSetKeyWords)
                {
                    Configuration.StorageProvider.Execute(this, updatePlainTextValueAndSetKeyWords);
                    return true;
                }
            if (args.CommandType == typeof(ICustomSearchArgs))
                if (args is ICustomSearchArgs customSearchArgs)
                    return Search(customSearchArgs);
            // Uses the provider overload that takes no storage argument.
            if (args.CommandType == typeof(ISetBulkDataKeyMappingsCommand))
                if (args is ISetBulkDataKeyMappingsCommand setBulkDataKeyMappingsCommand)
                    return Configuration.StorageProvider.Execute(setBulkDataKeyMappingsCommand);
            if (args.CommandType == typeof(IRelateDefaultPermaLinksCommand))
                if (args is IRelateDefaultPermaLinksCommand relateDefaultPermaLinksCommand)
                    return Configuration.StorageProvider.Execute(this, relateDefaultPermaLinksCommand);
            // Goes through the private overload, which also reloads the hierarchy once the stored
            // procedure has run.
            if (args.CommandType == typeof(IBuildHierarchyInformationFromRuleSetTypesCommand))
                if (args is IBuildHierarchyInformationFromRuleSetTypesCommand
                    buildHierarchyInformationFromRuleSetTypesCommand)
                    return Execute(buildHierarchyInformationFromRuleSetTypesCommand);
            if (args.CommandType == typeof(IGetOriginKeysArgs))
                if (args is IGetOriginKeysArgs getOriginKeysArgs)
                    return Execute(getOriginKeysArgs);
            if (args.CommandType == typeof(IUpdatePlainTextValueCommand))
                if (args is IUpdatePlainTextValueCommand updatePlainTextValueCommand)
                    return Execute(updatePlainTextValueCommand);
            if (args.CommandType == typeof(IMoveRenderedDiagramsToFilesCommand))
                if (args is IMoveRenderedDiagramsToFilesCommand moveRenderedDiagramsToFilesCommand)
                    return Execute(moveRenderedDiagramsToFilesCommand);
            if (args.CommandType == typeof(ICacheUserPermissionsCommand))
                if (args is ICacheUserPermissionsCommand cacheUserPermissionsCommand)
                    return Execute(cacheUserPermissionsCommand);
            if (args.CommandType == typeof(IGetReferenceCountArgs))
                if (args is IGetReferenceCountArgs getReferenceCountArgs)
                    return Execute(getReferenceCountArgs);

            return false;
        }

        #region In memory querying

        /// <summary>
        /// Origin keys are turned into entity keys through the index and joined with the given
        /// keys. Sources are queried in the order transient entities, entity cache, transaction,
        /// and the first entity found for a key wins. Deleted keys are those the transaction marks
        /// as deleted; unknown keys are neither found nor deleted. Unresolved origin keys are those
        /// matching no found entity's OriginKey. With keys {A} and origin key "o" indexed to B,
        /// where A is transient and B cached, the results are {A, B} and unknown is empty.
        /// </summary>
        public FindEntitiesResult FindInMemoryEntities(IEnumerable<Guid> entityKeys, IEnumerable<string> originKeys, DbTransaction transaction = null)
        {
            if (originKeys == null)
                originKeys = Enumerable.Empty<string>();

            var referencedEntityKeys = entityKeys.ToHashSet();
            referencedEntityKeys.UnionWith(
                originKeys.Where(o => _originKeyReferences.ContainsKey(o))
                          .Select(o => _originKeyReferences[o]));

            var results = new Dictionary<Guid, DbEntity>();
            // The transient lookup is skipped when no transient entities exist.
            if (_transientEntities.IsNotEmpty())
                TryAdd(results,
                       referencedEntityKeys
                           .Select(e => _transientEntities.TryGetValue(e, out var entity) ? entity : null)
                           .ExcludeNullValues());

            if (_useLegacyCache)
            {
                TryAdd(results,
                       referencedEntityKeys.Where(_cachedEntities.ContainsKey)
                                            .Select(e => _cachedEntities[e]));
            }
            else
            {
                // _cache.Get returns null for a missing key, and ExcludeNullValues drops those
                // nulls.
                TryAdd(results,
                       referencedEntityKeys.Select(_cache.Get)
                                           .ExcludeNullValues());
            }

            // An explicit transaction argument takes precedence over the current thread's
            // transaction.
            if (transaction == null)
                transaction = GetTransaction();
            if (transaction != null)
                TryAdd(results, transaction.TryGetEntities(referencedEntityKeys));

            // IsDeleted returns null when there is no transaction, so nothing counts as deleted
            // then; the comparison with true handles that null.
            var deleted = referencedEntityKeys.Where(e => IsDeleted(e) == true);
            var unknown = referencedEntityKeys.Except(results.Keys).Except(deleted);

            var unresolvedOriginKeys = originKeys.Except(results.Values.Select(e => e.OriginKey));
            return new FindEntitiesResult(results.Values, unknown, unresolvedOriginKeys, deleted);
        }

        /// <summary>
        /// Same lookup order as the overload above, without origin keys. Null keys are treated as
        /// empty, and the result's unresolved origin keys are null.
        /// </summary>
        public FindEntitiesResult FindInMemoryEntities(IEnumerable<Guid> entityKeys, DbTransaction transaction = null)
        {
            var referencedEntityKeys = entityKeys ?? Enumerable.Empty<Guid>();
            var results = new Dictionary<Guid, DbEntity>();
            if (_transientEntities.IsNotEmpty())
                TryAdd(results,
                       referencedEntityKeys
                           .Select(e => _transientEntities.TryGetValue(e, out var entity) ? entity : null)
                           .ExcludeNullValues());

            if (_useLegacyCache)
            {
                TryAdd(results,
                       referencedEntityKeys.Where(_cachedEntities.ContainsKey)
                                            .Select(e => _cachedEntities[e]));
            }
            else
            {
                TryAdd(results,
                       referencedEntityKeys.Select(_cache.Get)
                                           .ExcludeNullValues());
            }

            if (transaction == null)
                transaction = GetTransaction();
            if (transaction != null)
                TryAdd(results, transaction.TryGetEntities(referencedEntityKeys));

            var deleted = referencedEntityKeys.Where(e => IsDeleted(e) == true);
            var unknown = referencedEntityKeys.Except(results.Keys).Except(deleted);

            return new FindEntitiesResult(results.Values, unknown, null, deleted);
        }

        /// <summary>
        /// Resolves only through the origin-key index; origin keys that are not indexed can appear
        /// only among the unresolved keys. referencedEntityKeys is a deferred query, evaluated
        /// again for every source. The result's unknown keys are null.
        /// </summary>
        public FindEntitiesResult FindInMemoryEntities(IEnumerable<string> originKeys, DbTransaction transaction = null)
        {
            if (originKeys == null)
                originKeys = Enumerable.Empty<string>();
            var referencedEntityKeys = originKeys.Where(o => _originKeyReferences.ContainsKey(o))
                                                 .Select(o => _originKeyReferences[o]);

            var results = new Dictionary<Guid, DbEntity>();
            if (_transientEntities.IsNotEmpty())
                TryAdd(results,
                       referencedEntityKeys
                           .Select(e => _transientEntities.TryGetValue(e, out var entity) ? entity : null)
                           .ExcludeNullValues());

            if (_useLegacyCache)
            {
                TryAdd(results,
                       referencedEntityKeys.Where(_cachedEntities.ContainsKey)
                                            .Select(e => _cachedEntities[e]));
            }
            else
            {
                TryAdd(results,
                       referencedEntityKeys.Select(_cache.Get)
                                           .ExcludeNullValues());
            }

            if (transaction == null)
                transaction = GetTransaction();
            if (transaction != null)
                TryAdd(results, transaction.TryGetEntities(referencedEntityKeys));

            var deleted = referencedEntityKeys.Where(e => IsDeleted(e) == true);
            var unresolvedOriginKeys = originKeys.Except(results.Values.Select(e => e.OriginKey));

            return new FindEntitiesResult(results.Values, null, unresolvedOriginKeys, deleted);
        }

        /// <summary>
        /// Runs the search over transient entities and the current transaction only. Cached
        /// entities are not searched, since the provider covers persisted data.
        /// </summary>
        public Dictionary<Guid, DbEntity> FindInMemoryEntities(ISearchArgs arguments)
        {
            var results = new Dictionary<Guid, DbEntity>();
            TryAdd(results,
                   StorageFindEntitiesUtility.FindEntities(_transientEntities.Values, arguments).OfType<DbEntity>());

            var transaction = GetTransaction();
            if (transaction != null)
                TryAdd(results, transaction.FindEntities(arguments).OfType<DbEntity>());

            return results;
        }

        public Dictionary<Guid, DbEntity> FindInMemoryEntities(IViewArgs arguments)
        {
            var results = new Dictionary<Guid, DbEntity>();
            TryAdd(results,
                   StorageFindEntitiesUtility.FindEntities(_transientEntities.Values, arguments)
                       .OfType<DbEntity>());

            var transaction = GetTransaction();
            if (transaction != null)
                TryAdd(results, transaction.FindEntities(arguments).OfType<DbEntity>());

            return results;
        }

        /// <summary>
        /// Returns null for a null or empty origin key and for one that is not indexed; otherwise
        /// it does the entity-key lookup below.
        /// </summary>
        public DbEntity FindInMemoryEntity(string originKey, DbTransaction transaction = null)
        {
            if (string.IsNullOrEmpty(originKey))
                return null;
            if (!_originKeyReferences.TryGetValue(originKey, out var entityKey))
                return null;
            return FindInMemoryEntity(entityKey, transaction);
        }

        /// <summary>
        /// The order here is transient entity, transaction, legacy dictionary, DbCache. Unlike the
        /// multi-key overloads, a transaction copy wins over a cached one.
        /// </summary>
        public DbEntity FindInMemoryEntity(Guid entityKey, DbTransaction transaction = null)
        {
            if (_transientEntities.TryGetValue(entityKey, out var transientEntity))
                return transientEntity;

            if (transaction == null)
                transaction = GetTransaction();

            if (transaction != null)
            {
                var transactionEntity = transaction.TryGetEntities(entityKey.YieldThis()).FirstOrDefault();
                if (transactionEntity != null)
                    return transactionEntity;
            }

            if (_useLegacyCache && _cachedEntities.TryGetValue(entityKey, out var entity))
                return entity;

            // The property pattern matches any non-null result; in legacy mode _cache is null and
            // this check is skipped.
            if (_cache?.Get(entityKey) is { } dbEntity)
                return dbEntity;

            return null;
        }

        #endregion

        /// <summary>
        /// Returns null when the regex does not match or has no "Storable" group. The first "Key"
        /// capture is parsed as a Guid, and the entity is always loaded through the provider rather
        /// than from the cache. For a DbAttribute, the second and third captures give the LCID and
        /// the attribute type, and the attribute's primary key is returned. For any other kind the
        /// entity's own primary key is returned. A malformed Guid or LCID throws FormatException.
        /// </summary>
        public IPrimaryKey FromKeyString(string key)
        {
            var match = _keyStringRegex.Match(key);
            if (!match.Success)
                return null;
            if (!match.Groups["Storable"].Success)
                return null;
            var type = match.Groups["Storable"].Value;
            var entityKey = new Guid(match.Groups["Key"].Captures[0].Value);

            var dbEntity = Configuration.StorageProvider
                                        .GetEntities(this, entityKey.YieldThis())
                                        .FirstOrDefault();
            if (type == nameof(DbAttribute))
            {
                var lcid = int.Parse(match.Groups["Key"].Captures[1].Value);
                var attributeType = match.Groups["Key"].Captures[2].Value;
                if (dbEntity is null) return null;
                var attribute = dbEntity.GetAttribute(attributeType, new CultureInfo(lcid));
                return (attribute as IStorable)?.PrimaryKey;
            }
            else
            {
                if (dbEntity is null) return null;
                return dbEntity.PrimaryKey;
            }
        }

        /// <summary>
        /// Asks the provider for all objects with no type or key filter, drops null entries and
        /// entries without an Object, and keys the rest by StorageUtility.TypeKey. Two objects that
        /// map to the same composite key make ToDictionary throw.
        /// </summary>
        public IDictionary<string, StorageObject> GetAllObjects()
        {
            return Configuration.StorageProvider.GetObjects(this, null, null)
                .CheckNull().ExcludeNullValues().Where(o => o.Object != null)
                .ToDictionary(o => StorageUtility.TypeKey(this, o.Type, o.Key));
        }

        /// <summary>
        /// A non-null parent must be a DbEntity. Children come from the stored hierarchy. When the
        /// transaction hierarchy contains the parent, every entity it tracks under this hierarchy
        /// name is removed from that result, and the children the transaction records are added
        /// back. With stored children {A, B}, B tracked by the transaction and C a transaction
        /// child, the result is {A, C}.
        /// </summary>
        public IEnumerable<IEntity> GetChildEntities(IEntity parent, string hierarchyName, int depth = 1)
        {
            if (parent != null && !(parent is DbEntity))
                throw new ArgumentException($"The type of the parameter {nameof(parent)} is not of the type {typeof(DbEntity)}");

            var entities = _hierarchy.GetChildPrimaryKeys(parent?.PrimaryKey, hierarchyName, depth)
                .Select(x => (IEntity)x.Load())
                .ExcludeNullValues();

            var transactionHierarchy = GetTransaction()?.Hierarchy;
            if (transactionHierarchy != null && transactionHierarchy.IsContainedInTransactionHierarchy(parent, hierarchyName))
            {
                var deleted = transactionHierarchy.GetEntitiesByHierarchyName(hierarchyName).Select(x => (IEntity)x.Load()).ToHashSet();
                var children = transactionHierarchy.GetChildPrimaryKeys(parent?.PrimaryKey, hierarchyName, depth).Select(x => (IEntity)x.Load()).ToHashSet();

                return entities.Except(deleted).Union(children);
            }

            return entities;
        }

        /// <summary>
        /// The factory builds the entity, and its origin key is then indexed, replacing any earlier
        /// mapping for the same origin key.
        /// </summary>
        public TEntity GetEntity<TEntity, TEntityCreationInformation>(
            TEntityCreationInformation creationInformation,
            Func<DbStorage, TEntityCreationInformation, TEntity> newEntityMethod) where TEntity : DbEntity
                                                                                  where TEntityCreationInformation : DbEntityCreationInformation
        {
            if (creationInformation == null)
                throw new ParameterException(nameof(creationInformation), nameof(GetEntity));
            if (newEntityMethod == null)
                throw new ParameterException(nameof(newEntityMethod), nameof(GetEntity));

            var entity = newEntityMethod.Invoke(this, creationInformation);
            return UpdateOriginKeyReference(entity);
        }

        public DbEntity GetEntityByEntityKey(Guid entityKey)
        {
            return Configuration.StorageProvider.GetEntityByEntityKey(this, entityKey);
        }

        /// <summary>
        /// Inside a non-committing transaction its hierarchy is returned; otherwise, including
        /// during commit, the stored hierarchy is returned.
        /// </summary>
        public IReadonlyStorageHierarchy GetHierarchy()
        {
            if (GetTransaction()?.IsCommitting == false)
                return GetTransaction()?.Hierarchy;

            return _hierarchy;
        }

        public string GetName()
        {
            return Configuration.StorageProvider.GetStorageName(this);
        }

        /// <summary>
        /// The provider filters by type and key, then an exact ordinal key match picks the entry; a
        /// null key is compared as an empty string. Returns null when nothing matches.
        /// </summary>
        public object GetObject(Type objectType, string key)
        {
            var storageObject = Configuration.StorageProvider.GetObjects(this, objectType, key)
                .FirstOrDefault(o => (key ?? string.Empty).Equals(o.Key, StringComparison.Ordinal));
            return storageObject?.Object;
        }

        /// <summary>
        /// Uses the transaction hierarchy when it contains the entity, otherwise the stored one;
        /// returns null when there is no parent or it does not load as an entity.
        /// </summary>
        public IEntity GetParentEntity(IEntity entity, string hierarchyName)
        {
            if (!(entity is DbEntity))
                throw new ArgumentException($"The type of the parameter {nameof(entity)} is not of the type {typeof(DbEntity)}");

            var transactionHierarchy = GetTransaction()?.Hierarchy;
            if (transactionHierarchy != null && transactionHierarchy.IsContainedInTransactionHierarchy(entity, hierarchyName))
                return transactionHierarchy.GetParentEntityPrimaryKey(entity.PrimaryKey, hierarchyName)?.Load() as IEntity;
            return _hierarchy.GetParentEntityPrimaryKey(entity.PrimaryKey, hierarchyName)?.Load() as IEntity;
        }

        /// <summary>
        /// Returns nothing when the key does not load as a DbEntity. Masters are read from storage.
        /// Inside a non-committing transaction, stored masters are dropped if the transaction
        /// removed this slave's redirects, and the masters the transaction added are appended.
        /// Duplicates collapse in the HashSet.
        /// </summary>
        public IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(IPrimaryKey slaveKey)
        {
            if (!(slaveKey.Load() is DbEntity slaveEntity)) return Enumerable.Empty<IPrimaryKey>();
            var masterKeysInStorage = Configuration.StorageProvider.GetPermissionRedirectMasters(this, slaveEntity.YieldThis()).ToHashSet();

            var transaction = GetTransaction();
            if (transaction?.IsCommitting == false)
            {
                var slaveGuid = slaveEntity.PrimaryKey;

                if (transaction.RemovedPermissionRedirects.GetSlaveKeys().Contains(slaveEntity.PrimaryKey))
                    masterKeysInStorage = new HashSet<IPrimaryKey>();

                foreach (var masterKey in transaction.GetPermissionRedirectMasters(slaveGuid))
                    masterKeysInStorage.Add(masterKey);
            }

            return masterKeysInStorage;
        }

        /// <summary>
        /// When no users are given, all users are used. Permissions are gathered from the redirect
        /// masters, or from the entity itself when it has none. The first master's permissions
        /// become a lazy mutable copy, and the rest are aggregated into it. The result is read-only
        /// and filtered to the requested users, or unfiltered when none were given. It is null when
        /// no master had permissions.
        /// </summary>
        public UserPermissions<IPrimaryKey> GetPermissions(IPrimaryKey entityPrimaryKey,
                                                           IEnumerable<IPrimaryKey> userPrimaryKeys)
        {
            if (entityPrimaryKey == null)
                throw new ParameterException(nameof(entityPrimaryKey), nameof(GetPermissions));

            var userHash = (userPrimaryKeys.IsEmpty()
                                ? StorageFindEntitiesUtility.GetAllUsers(this).Select(u => u.PrimaryKey)
                                : userPrimaryKeys).ToHashSet();

            var masterKeysInStorage = GetPermissionRedirectMasters(entityPrimaryKey);
            if (masterKeysInStorage.IsEmpty())
                masterKeysInStorage = entityPrimaryKey.YieldThis();

            UserPermissions<IPrimaryKey> entityUserPermissions = null;
            foreach (var masterKey in masterKeysInStorage)
            {
                UserPermissions<IPrimaryKey> permissionsFromDictionaryOrDatabase = GetPermissionsFromDictionaryOrDatabase(masterKey, userHash);
                entityUserPermissions = entityUserPermissions?.AggregateWith(permissionsFromDictionaryOrDatabase)
                                                             ?? permissionsFromDictionaryOrDatabase?.CreateMutableValueCopyLazy(concurrent: false);
            }

            return entityUserPermissions?.AsReadOnlyWithFilter(userPrimaryKeys.IsEmpty() ? null : userPrimaryKeys.ToHashSet());
        }

        /// <summary>
        /// Memory first, through the origin-key index and transaction, then the provider; null for
        /// a blank origin key or when no entity is found.
        /// </summary>
        public IPrimaryKey GetPrimaryKeyByOriginKey(string originKey)
        {
            if (string.IsNullOrWhiteSpace(originKey))
                return null;
            var entity = FindInMemoryEntity(originKey) ??
                         Configuration.StorageProvider.GetEntityByOriginKey(this, originKey);
            return entity?.PrimaryKey;
        }

        /// <summary>
        /// Stored roots come first. When any transaction hierarchy exists, every entity it tracks
        /// for this name is removed and the transaction's roots are added. Unlike the child query,
        /// this does not check whether the transaction contains a given node. Keys that do not load
        /// as entities are dropped.
        /// </summary>
        public IEnumerable<IEntity> GetRootEntities(string hierarchyName)
        {
            if (string.IsNullOrEmpty(hierarchyName))
                throw new ArgumentNullException($"The parameter {nameof(hierarchyName)} is null or empty");

            var roots = _hierarchy.GetRootEntities(hierarchyName);

            var transactionHierarchy = GetTransaction()?.Hierarchy;
            if (transactionHierarchy != null)
            {
                var deleted = transactionHierarchy.GetEntitiesByHierarchyName(hierarchyName)?.ToHashSet() ?? new HashSet<IPrimaryKey>();
                var children = transactionHierarchy.GetRootEntities(hierarchyName);
                return roots.Except(deleted).Union(children).Select(x => x.Load()).OfType<IEntity>();
            }

            return roots.Select(x => x.Load()).OfType<IEntity>();
        }

        public IEnumerable<IFolder> GetRootFolders() => Enumerable.Empty<IFolder>();

        /// <summary>
        /// The path comes from the transaction hierarchy when it contains the child, otherwise from
        /// the stored hierarchy; keys that do not load as entities are dropped.
        /// </summary>
        public IEnumerable<IEntity> GetRootPathEntities(IEntity childEntity, string hierarchyName)
        {
            if (!(childEntity is DbEntity))
                throw new ArgumentException($"The type of the parameter {nameof(childEntity)} is not of the type {typeof(DbEntity)}");

            var transactionHierarchy = GetTransaction()?.Hierarchy;
            if (transactionHierarchy != null && transactionHierarchy.IsContainedInTransactionHierarchy(childEntity, hierarchyName))
                return transactionHierarchy.GetRootPathEntityPrimaryKeys(childEntity.PrimaryKey, hierarchyName).Select(x => x.Load()).OfType<IEntity>();

            return _hierarchy.GetRootPathEntityPrimaryKeys(childEntity.PrimaryKey, hierarchyName).Select(x => x.Load()).OfType<IEntity>();
        }

        /// <summary>
        /// The predicate assigns the captured local through TryGetValue, so after Contains succeeds
        /// the local holds the transaction of the thread id that matched. Returns null when no
        /// thread id matches.
        /// </summary>
        public DbTransaction GetTransaction()
        {
            DbTransaction transaction = null;
            if (ThreadManager.Contains(true, t => _transactions.TryGetValue(t, out transaction)) &&
                transaction != null)
                return transaction;
            return null;
        }

        /// <summary>
        /// Returns the live value collection, not a copy.
        /// </summary>
        public IEnumerable<DbEntity> GetTransientEntities()
        {
            return _transientEntities.Values;
        }

        public void ImportHierarchy(IStorageHierarchySupport sourceStorageHierarchy,
                                    HashSet<IPrimaryKey> relevantKeys = null)
        {
            _hierarchy.ImportHierarchy(sourceStorageHierarchy.GetHierarchy(), relevantKeys);
        }

        /// <summary>
        /// Both the entity and any given root nodes must be DbEntity instances. The transaction
        /// hierarchy answers when it contains the entity; otherwise the stored hierarchy answers.
        /// </summary>
        public bool IsContainedInHierarchy(IEntity entity,
                                           string hierarchyName,
                                           IEnumerable<IEntity> rootNodes)
        {
            if (!(entity is DbEntity))
                throw new ArgumentException($"The type of the parameter {nameof(entity)} is not of the type {typeof(DbEntity)}");
            if (rootNodes is not null && !rootNodes.All(e => e is DbEntity))
                throw new ArgumentException($"One or more types of the parameter {nameof(rootNodes)} is not of the type {typeof(DbEntity)}");

            var transactionHierarchy = GetTransaction()?.Hierarchy;
            if (transactionHierarchy != null && transactionHierarchy.IsContainedInTransactionHierarchy(entity, hierarchyName))
                return transactionHierarchy.IsContainedInHierarchy(entity.PrimaryKey, hierarchyName, rootNodes.Select(x => x.PrimaryKey).ToList());

            return _hierarchy.IsContainedInHierarchy(entity.PrimaryKey, hierarchyName,
                                                 rootNodes.Select(x => x.PrimaryKey));
        }

        /// <summary>
        /// Null key or null user is never permitted. Privileged users are permitted before the
        /// DbUser type check runs, while other non-DbUser users throw. The entity is permitted when
        /// any of its redirect masters permits it; an entity without masters checks itself. With
        /// masters M1 denying and M2 granting, the result is true.
        /// </summary>
        public bool IsPermitted(IPrimaryKey entityPrimaryKey, IUser user, PermissionType permissionType)
        {
            if (entityPrimaryKey == null)
                return false;

            if (user == null)
                return false;

            if (user.IsPermittedEverywhereOrPrivileged())
                return true;

            if (!(user is DbUser))
                throw new ArgumentException("The user in IsPermitted of DbStorage needs to be a DbUser");

            var masterKeysInStorage = GetPermissionRedirectMasters(entityPrimaryKey);
            if (masterKeysInStorage.IsEmpty())
                masterKeysInStorage = entityPrimaryKey.YieldThis();

            return masterKeysInStorage.Any(x => GetIsPermittedForMaster(x, user, permissionType));
        }

        ITransaction IStorage.GetTransaction() => GetTransaction();

        /// <summary>
        /// True only when the key is registered as transient and the entity still reports
        /// IsTransient.
        /// </summary>
        public bool IsTransientEntityKey(Guid entityKey)
        {
            return _transientEntities.TryGetValue(entityKey, out var entity) && entity.IsTransient;
        }

        public IStorable Load(IPrimaryKey primaryKey)
        {
            return primaryKey?.Load();
        }

        /// <summary>
        /// Starts a provider maintenance run in the background and returns at once without awaiting
        /// it. A call while a run is pending returns without doing anything. The continuation
        /// records and logs the outcome, and its finally block clears _maintainTask under the same
        /// lock so a later call can start a new run.
        /// </summary>
        public void Maintain()
        {
            lock (_maintainLock)
            {
                if (_maintainTask != null)
                    return;

                _maintainTask = Configuration.StorageProvider.MaintainAsync(this)
                    .ContinueWith(t =>
                    {
                        try
                        {
                            // The status is checked first, so t.Result is read only after
                            // successful completion and a faulted or cancelled run counts as false
                            // rather than rethrowing.
                            _maintainResult = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && t.Result;
                            if (_maintainResult == true)
                            {
                                LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0,
                                                          "The database Maintain execution was successful");
                            }
                            else
                            {
                                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0,
                                                        "The database Maintain execution was faulty");
                            }
                        }
                        finally
                        {
                            lock (_maintainLock)
                            {
                                _maintainTask = null;
                            }
                        }
                    });
            }
        }

        public void ReloadHierarchy()
        {
            // The old hierarchy is disposed before the provider builds its replacement.
            _hierarchy?.Dispose();
            _hierarchy = Configuration.StorageProvider.CreateHierarchy(this);
        }

        /// <summary>
        /// Returns true for null or empty input, and true after any removal. For each removed key,
        /// every node it has in any hierarchy has its direct children re-parented to null in
        /// storage. The nodes are then removed from the in-memory hierarchy.
        /// </summary>
        public bool RemoveNodes(List<IPrimaryKey> primaryKeys)
        {
            if (primaryKeys == null) return true;
            if (primaryKeys.IsEmpty()) return true;

            // persist childeren of orphans in parent to orphans
            foreach (var orphanPrimaryKey in primaryKeys)
            {
                foreach (var orphanParentNode in _hierarchy.GetNodes(orphanPrimaryKey))
                {
                    foreach (var orphanChildNode in _hierarchy.GetChildNodes(orphanParentNode.Key, orphanParentNode.HierarchyName, 1))
                    {
                        Configuration.StorageProvider.UpdateHierarchy(this, null, (IEntity)orphanChildNode.Key.Load(), orphanChildNode.HierarchyName);
                    }
                }
            }

            _hierarchy.RemoveNodes(primaryKeys);
            return true;
        }

        #region remove redirect

        /// <summary>
        /// Returns false when no keys remain after nulls are dropped. Inside a non-committing
        /// transaction the removals are queued there and true is returned. Otherwise the provider
        /// removes the redirects; on success each slave's cached permissions are evicted and its
        /// cached redirects are cleared.
        /// </summary>
        public bool RemovePermissionRedirects(IEnumerable<IPrimaryKey> slaveKeys)
        {
            // The cast happens lazily, so a key that is not a DbEntity.Key throws only once the
            // sequence is enumerated, beginning with the IsEmpty check.
            slaveKeys = slaveKeys.CheckNull().ExcludeNullValues().Select(sk =>
                    sk as DbEntity.Key ?? throw new ArgumentException("The slave redirect key must be a Key"));

            if (slaveKeys.IsEmpty()) return false;

            var transaction = GetTransaction();
            if (transaction?.IsCommitting == false)
            {
                foreach (var slaveKey in slaveKeys)
                {
                    transaction.AddPermissionRedirectRemovalToTransaction(slaveKey);
                }

                return true;
            }

            if (Configuration.StorageProvider.RemovePermissionRedirects(this, slaveKeys.Select(sk => ConvertToEntityKey(sk))))
            {
                foreach (var slaveKey in slaveKeys)
                {
                    _permissions.TryRemove(slaveKey, out _);
                    if (TryGetFromCache(ConvertToEntityKey(slaveKey), out var slaveEntity))
                        slaveEntity.PermissionRedirects.Clear();
                }

                return true;
            }

            return false;
        }

        #endregion

        public string ReportState()
        {
            return string.Format($"Count of objects: {_cachedEntities.Count}.");
        }

        /// <summary>
        /// Commits the current transaction before the import so pending changes reach the database
        /// first, and resets it afterwards. An exception from the import leaves the reset undone.
        /// </summary>
        public OperationDataResult<IEnumerable<IEntity>> RunBulkImport(BulkData importData, IEventLog log = null)
        {
            var transaction = GetTransaction();

            transaction?.Commit();

            var result = Configuration.StorageProvider.RunBulkImport(this, importData, log);

            transaction?.Reset();

            return result;
        }

        /// <summary>
        /// Transient entities are never written here; the call only reports whether the entity is
        /// registered as transient. Otherwise the entity is put in the active cache first. With no
        /// transaction it is written through toStorageMethod, whose result is returned. Inside a
        /// transaction, including during commit, it is queued there and true is returned.
        /// </summary>
        public bool Set<TEntity>(TEntity entity,
                                 ChangeTypes changeTypes,
                                 Func<TEntity, ChangeTypes, bool> toStorageMethod) where TEntity : DbEntity
        {
            if (entity == null)
                throw new ParameterException(nameof(entity), nameof(Set));

            if (toStorageMethod == null)
                throw new ParameterException(nameof(toStorageMethod), nameof(Set));

            if (entity.IsTransient)
            {
                return _transientEntities.ContainsKey(entity.EntityKey);
            }

            if (_useLegacyCache)
            {
                _ = _cachedEntities.AddOrUpdate(entity.EntityKey,
                                                entity,
                                                (_, _) => entity);
            }
            else
            {
                _cache.AddOrUpdate(entity.EntityKey, entity);
            }

            var transaction = GetTransaction();
            if (transaction == null)
                return toStorageMethod(entity, changeTypes);
            transaction.TryAdd(entity, changeTypes);
            return true;
        }

        public void SetObject(Type objectType, string key, object o)
        {
            Configuration.StorageProvider.SetObject(this, objectType, key, o);
        }

        #region set perm

        /// <summary>
        /// Returns true for an empty grant, and uses all users when none are given. Inside a
        /// non-committing transaction, each entity's transaction entry is created or revived from
        /// null and overwritten per user. Otherwise CompleteUsers fills in missing users and the
        /// provider persists the result. Caches of redirects that point at these masters are reset,
        /// and the cache entries are refreshed. With users {U1, U2} and a grant for U1 only, U2
        /// keeps its current permissions and U1 gets the granted value.
        /// </summary>
        public bool SetPermissions(
            EntityUserPermissions<IPrimaryKey> grantedPermissions,
            IEnumerable<IPrimaryKey> users = null)
        {
            if (grantedPermissions.IsEmpty()) return true;
            if (users.IsEmpty())
                users = StorageFindEntitiesUtility.GetAllUsers(this).Select(u => u.PrimaryKey);

            var transaction = GetTransaction();
            if (transaction?.IsCommitting == false)
            {
                foreach (var entityPair in grantedPermissions)
                {
                    var refreshing = transaction.GrantedPermissions.AddOrUpdate(
                        entityPair.Key,
                        _ => UserPermissions<IPrimaryKey>.Create(true),
                        (_, existing) => existing ?? UserPermissions<IPrimaryKey>.Create(true));
                    // Every listed user's entry is overwritten; a user missing from the grant is
                    // set to the default value.
                    RefreshEntityPermissions(users, entityPair.Value, refreshing);
                }

                return true;
            }

            // CompleteUsers may return a mutable copy when the grant is read-only, so from here on
            // the result is used, not the argument.
            var result = CompleteUsers(grantedPermissions, users);

            if (Configuration.StorageProvider.SetPermissions(this, result, users))
            {
                foreach (var redirectKeys in Configuration.StorageProvider.GetPermissionRedirectsOfMaster(this, result.Keys))
                {
                    ResetPermissionCache(redirectKeys.slave, redirectKeys.master);
                }

                foreach (var resultPair in result)
                {
                    var refreshing = _permissions.AddOrUpdate(resultPair.Key,
                        _ => UserPermissions<IPrimaryKey>.Create(true),
                        (_, existingPermissions) => existingPermissions ?? UserPermissions<IPrimaryKey>.Create(true));
                    RefreshEntityPermissions(users, resultPair.Value, refreshing);
                }

                return true;
            }

            return false;
        }

        #endregion

        public void StoreWithDependencies(IStorable transientStorable)
        {
            StoreWithDependencies(transientStorable.YieldThis());
        }

        /// <summary>
        /// Collects the transient dependencies of every storable and processes them in ascending
        /// GetDependencyOrder. An attribute is persisted together with its owning entity when that
        /// entity is still transient. An entity is persisted once, when still transient. Each
        /// owning or persisted entity is recorded once. Only after the loop are they removed from
        /// the transient set, and a single Store event lists them.
        /// </summary>
        public void StoreWithDependencies(IEnumerable<IStorable> transientStorables)
        {
            var persistedEntities = new Dictionary<Guid, DbEntity>();
            foreach (var transientDbStorable in transientStorables
                .SelectMany(transientStorable => transientStorable.GetTransientDependencies().OfType<DbStorable>())
                .OrderBy(s => s.GetDependencyOrder()))
            {
                if (transientDbStorable is DbAttribute dbAttribute)
                {
                    dbAttribute.Persist();

                    if (dbAttribute.DbEntity.IsTransient)
                        PersistEntity(dbAttribute.DbEntity);

                    // The owning entity is recorded even when it was not transient, so it also
                    // appears in the Store event.
                    if (!persistedEntities.ContainsKey(dbAttribute.DbEntity.EntityKey))
                        persistedEntities.Add(dbAttribute.DbEntity.EntityKey, dbAttribute.DbEntity);
                }
                else
                {
                    if (transientDbStorable is DbEntity dbEntity && dbEntity.IsTransient
                        && !persistedEntities.ContainsKey(dbEntity.EntityKey))
                    {
                        PersistEntity(dbEntity);
                        persistedEntities.Add(dbEntity.EntityKey, dbEntity);
                    }
                }
            }

            foreach (var entity in persistedEntities.Values)
                RemoveTransientEntity(entity);

            OnStorageChanged(persistedEntities.Select(e => e.Value), StorageChangedAction.Store);
        }

        /// <summary>
        /// Returns null with dataType null for a blank type string. The type is resolved
        /// case-insensitively and must exist. A TypeLoadException is logged and the value is then
        /// deserialized as string. The other listed failures are rethrown as ApplicationException
        /// naming the exception and the type string, without the original as inner exception. A
        /// null serialized value returns null, with dataType already set.
        /// </summary>
        public object TryDeserialize(string dataTypeString, string serializedValue, out Type dataType)
        {
            dataType = null;

            if (string.IsNullOrWhiteSpace(dataTypeString))
                return null;

            try
            {
                dataType = Type.GetType(dataTypeString, true, true);
            }
            catch (ArgumentNullException)
            {
                throw new ApplicationException(string.Format("An {0} occurred on loading type {1}.",
                                                             nameof(ArgumentNullException),
                                                             dataTypeString));
            }
            catch (System.Reflection.TargetInvocationException)
            {
                throw new ApplicationException(string.Format("An {0} occurred on loading type {1}.",
                                                             nameof(System.Reflection.TargetInvocationException),
                                                             dataTypeString));
            }
            catch (ArgumentException)
            {
                throw new ApplicationException(string.Format("An {0} occurred on loading type {1}.",
                                                             nameof(ArgumentException),
                                                             dataTypeString));
            }
            catch (TypeLoadException ex)
            {
                // Falling back to string lets the value still be read instead of failing the whole
                // load.
                dataType = typeof(string);
                LoggingUtility.LogException(
                    new ApplicationException(
                        string.Format("An {0} occurred on loading type {1}.", nameof(TypeLoadException), dataTypeString),
                        ex),
                    0,
                    null,
                    System.Diagnostics.TraceEventType.Error,
                    false);
            }
            catch (System.IO.FileLoadException)
            {
                throw new ApplicationException(string.Format("An {0} occurred on loading type {1}.",
                                                             nameof(System.IO.FileLoadException),
                                                             dataTypeString));
            }
            catch (BadImageFormatException)
            {
                throw new ApplicationException(string.Format("An {0} occurred on loading type {1}.",
                                                             nameof(BadImageFormatException),
                                                             dataTypeString));
            }

            if (dataType != null && serializedValue != null)
                return ExternalServices.Serializer.Deserialize(serializedValue, dataType);

            return null;
        }

        public object TryDeserialize(string dataType, string serializedValue)
        {
            return TryDeserialize(dataType, serializedValue, out _);
        }

        public bool TryGetFromCache(Guid entityKey, out DbEntity entity)
        {
            if (_useLegacyCache)
            {
                return _cachedEntities.TryGetValue(entityKey, out entity);
            }
            return _cache.TryGet(entityKey, out entity);
        }

        /// <summary>
        /// Inside a non-committing transaction, the child's root path and children, and the
        /// parent's root path, are first loaded into the transaction hierarchy when it does not
        /// contain them yet. Only the transaction hierarchy is then changed. Otherwise storage is
        /// updated first, and the in-memory hierarchy only when storage succeeded.
        /// </summary>
        public bool UpdateHierarchy(IEntity parent, IEntity child, string hierarchyName)
        {
            var transaction = GetTransaction();
            if (transaction?.IsCommitting == false)
            {
                var transactionHierarchy = transaction.Hierarchy;

                if (!transactionHierarchy.IsContainedInTransactionHierarchy(child, hierarchyName))
                {
                    transactionHierarchy.LoadRootPathFromStorage(child, hierarchyName);
                    transactionHierarchy.LoadChildrenFromStorage(child, hierarchyName);
                }

                if (!transactionHierarchy.IsContainedInTransactionHierarchy(parent, hierarchyName))
                {
                    transactionHierarchy.LoadRootPathFromStorage(parent, hierarchyName);
                }

                return transactionHierarchy.UpdateHierarchy(parent?.PrimaryKey, child?.PrimaryKey, hierarchyName);
            }

            if (Configuration.StorageProvider.UpdateHierarchy(this, parent, child, hierarchyName))
                return _hierarchy.UpdateHierarchy(parent?.PrimaryKey, child?.PrimaryKey, hierarchyName);

            return false;
        }

        /// <summary>
        /// Acts only while the current transaction is committing and its hierarchy has nodes. The
        /// provider writes the transaction hierarchy, and only on success is it imported into the
        /// stored hierarchy.
        /// </summary>
        public void UpdateHierarchyFromTransactionCommit()
        {
            var transaction = GetTransaction();
            if (transaction?.IsCommitting == true)
            {
                if (transaction.Hierarchy.Nodes.IsEmpty())
                    return;

                if (Configuration.StorageProvider.UpdateHierarchyFromTransaction(this, transaction.Hierarchy))
                    _hierarchy.ImportHierarchy(transaction.Hierarchy);
            }
        }

        /// <summary>
        /// Registers the key under the new type and then removes it from the old one; blank types
        /// are skipped. Changing "A" to "B" leaves the key only under "B". The removal creates an
        /// empty set for an old type that was not indexed yet.
        /// </summary>
        public void UpdateType(Guid entityKey, string type, string oldType = null)
        {
            if (!string.IsNullOrWhiteSpace(type))
                _ = _entitiesByType.GetOrAdd(type, _ => new ConcurrentDictionary<Guid, byte>())
                                   .GetOrAdd(entityKey, 0);
            if (!string.IsNullOrWhiteSpace(oldType))
                _ = _entitiesByType.GetOrAdd(oldType, _ => new ConcurrentDictionary<Guid, byte>()).TryRemove(entityKey);
        }

        #region withdraw All redirects

        /// <summary>
        /// Inside a non-committing transaction, each entity's transaction entry gets every user set
        /// to the default value. Its redirects are then replaced by a redirect to itself, and these
        /// calls are queued in the same transaction. Otherwise the provider withdraws the
        /// permissions, the entities' cached permissions are evicted, and the same redirect reset
        /// goes straight to storage.
        /// </summary>
        public void WithdrawAllSpecialPermissionsForEntities(IEnumerable<IEntity> entities)
        {
            var transaction = GetTransaction();
            if (transaction?.IsCommitting == false)
            {
                foreach (var entityPrimaryKey in entities.Select(e => e.PrimaryKey))
                {
                    var entityUserPermissions = transaction.GrantedPermissions.GetOrAdd(
                        entityPrimaryKey,
                        _ => UserPermissions<IPrimaryKey>.Create(concurrent: true));
                    foreach (var user in StorageFindEntitiesUtility.GetAllUsers(this))
                    {
                        _ = entityUserPermissions.SetPermissions(user.PrimaryKey, default);
                    }

                    _ = RemovePermissionRedirects(entityPrimaryKey.YieldThis());
                    _ = AddPermissionRedirect(entityPrimaryKey, entityPrimaryKey);
                }

                return;
            }

            Configuration.StorageProvider.WithdrawAllSpecialPermissionsForEntities(
                this, entities.OfType<DbEntity>());
            foreach (var entityPrimaryKey in entities.Select(e => e.PrimaryKey))
            {
                _ = _permissions.TryRemove(entityPrimaryKey, out _);
                _ = RemovePermissionRedirects(entityPrimaryKey.YieldThis());
                _ = AddPermissionRedirect(entityPrimaryKey, entityPrimaryKey);
            }
        }

        /// <summary>
        /// The whole permission cache is cleared, since the withdrawn users may appear in any
        /// cached entry. There is no transaction path; the provider acts at once and its list of
        /// affected entities is returned.
        /// </summary>
        public IEnumerable<IEntity> WithdrawAllSpecialPermissionsForUsers(IEnumerable<IUser> users)
        {
            var withdrawnEntities =
                Configuration.StorageProvider.WithdrawAllSpecialPermissionsForUsers(this, users.OfType<DbUser>());
            _permissions.Clear();
            return withdrawnEntities;
        }

        #endregion

        /// <summary>
        /// The counter stays raised for the whole loop and is lowered in finally, so an exception
        /// in the source sequence cannot leave IsFillingCache stuck at true. The returned list
        /// holds the entities actually added, materialising a lazy input once.
        /// </summary>
        internal IEnumerable<TEntity> AddToCache<TEntity>(IEnumerable<TEntity> entities) where TEntity : DbEntity
        {
            var addedEntities = new List<TEntity>();
            try
            {
                Interlocked.Increment(ref _cacheFillingState);
                foreach (var entity in entities.CheckNull())
                {
                    AddToCache(entity);
                    addedEntities.Add(entity);
                }
            }
            finally
            {
                Interlocked.Decrement(ref _cacheFillingState);
            }

            return addedEntities;
        }

        internal void AddToCache<TEntity>(TEntity entity) where TEntity : DbEntity
        {
            if (_useLegacyCache)
            {
                _ = _cachedEntities.AddOrUpdate(entity.EntityKey,
                                                entity,
                                                (_, _) => entity);
                return;
            }

            _cache.AddOrUpdate(entity.EntityKey, entity);
        }

        /// <summary>
        /// Throws InvalidOperationException for any key that is not a DbEntity.Key.
        /// </summary>
        internal static Guid ConvertToEntityKey(IPrimaryKey key)
        {
            if (!(key is DbEntity.Key entityKey))
                throw new InvalidOperationException("Invalid primary key at db storage level.");
            return entityKey.EntityKey;
        }

        /// <summary>
        /// Loads the entity through the provider and throws InvalidOperationException when no
        /// entity has that Guid.
        /// </summary>
        internal IPrimaryKey ConvertToPrimaryKey(Guid guid)
        {
            var entity = GetEntityByEntityKey(guid);
            if (entity == null)
                throw new InvalidOperationException("Invalid GUID at db storage level.");
            return entity.PrimaryKey;
        }

        /// <summary>
        /// Tri-state: null when the thread has no transaction, otherwise the transaction's answer;
        /// callers compare with true.
        /// </summary>
        internal bool? IsDeleted(Guid entityKey)
        {
            var transaction = GetTransaction();
            if (transaction == null)
                return null;
            return transaction.IsDeleted(entityKey);
        }

        /// <summary>
        /// A blank type matches every entity, and a type never indexed matches none.
        /// </summary>
        internal bool IsEntityOfType(Guid entityKey, string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return true;
            if (!_entitiesByType.TryGetValue(type, out var entityKeys))
                return false;
            return entityKeys.ContainsKey(entityKey);
        }

        /// <summary>
        /// A null or empty type list matches everything; otherwise any matching non-null type is
        /// enough. A list containing only nulls is not empty, so it matches nothing and returns
        /// false.
        /// </summary>
        internal bool IsEntityOfType(Guid entityKey, IEnumerable<string> types)
        {
            if (types.CheckNull().IsEmpty())
                return true;

            foreach (var type in types.ExcludeNullValues())
            {
                if (IsEntityOfType(entityKey, type))
                    return true;
            }

            return false;
        }

        internal bool IsFillingCache()
        {
            return _cacheFillingState > 0;
        }

        /// <summary>
        /// Looks through every thread's transaction, not only the current one, and skips those
        /// already committed or rolled back.
        /// </summary>
        internal bool IsInAnyTransaction(Guid key)
        {
            return _transactions.Any(x => !x.Value.IsCommited && !x.Value.IsRolledBack && x.Value.IsUnderTransaction(key));
        }

        internal bool IsInCache(Guid entityKey)
        {
            if (!_useLegacyCache)
                return _cache.Exists(entityKey);
            return _cachedEntities.ContainsKey(entityKey);
        }

        /// <summary>
        /// For entity lists the default action is Store; the storable overload below defaults to
        /// Create.
        /// </summary>
        internal void OnStorageChanged(IEnumerable<DbEntity> entities, StorageChangedAction action = StorageChangedAction.Store)
        {
            StorageChanged?.Invoke(this, new StorageChangedEventArgs(action, entities));
        }

        internal void OnStorageChanged(IEnumerable<DbStorable> storables, StorageChangedAction action = StorageChangedAction.Create)
        {
            StorageChanged?.Invoke(this, new StorageChangedEventArgs(action, storables));
        }

        /// <summary>
        /// A null key list means every key in the active cache. Each existing key is removed
        /// through RemoveEntityFromCache, which also evicts its permissions. The keys are then
        /// dropped from the current transaction unless removeFromTransaction is false.
        /// </summary>
        internal void RemoveEntitiesFromCache(IEnumerable<Guid> entityKeys, bool removeFromRelations, bool removeFromTransaction = true)
        {
            if (_useLegacyCache)
            {
                if (entityKeys == null)
                    entityKeys = _cachedEntities.Keys;

                foreach (var entityKey in entityKeys.Where(e => _cachedEntities.ContainsKey(e)))
                {
                    RemoveEntityFromCache(_cachedEntities[entityKey], removeFromRelations);
                }
            }
            else
            {
                if (entityKeys == null)
                    entityKeys = _cache.Keys;

                foreach (var entityKey in entityKeys.Where(_cache.Exists))
                {
                    RemoveEntityFromCache(entityKey, removeFromRelations);
                }
            }

            if (removeFromTransaction)
                GetTransaction()?.TryRemove(entityKeys);
        }

        /// <summary>
        /// When removeFromRelations is set, the key is removed from all six relation managers
        /// whether or not it is cached. It returns true only when the active cache held the entity,
        /// whose cached permissions are then evicted as well.
        /// </summary>
        internal bool RemoveEntityFromCache(Guid entityKey, bool removeFromRelations)
        {
            if (removeFromRelations)
            {
                DiagramShapes.RemoveAll(entityKey);
                ItemRelations.RemoveAll(entityKey);
                ShapeRelations.RemoveAll(entityKey);
                Memberships.RemoveAll(entityKey);
                ItemShapes.RemoveAll(entityKey);
                Links.RemoveAll(entityKey);
            }

            if (_useLegacyCache)
            {
                if (_cachedEntities.TryRemove(entityKey, out var cachedEntity))
                {
                    _ = _permissions.TryRemove(cachedEntity.PrimaryKey, out _);
                    return true;
                }
            }
            else
            {
                var removedEntity = _cache.Remove(entityKey);
                if (removedEntity != null)
                {
                    _ = _permissions.TryRemove(removedEntity.PrimaryKey, out _);
                    return true;
                }
            }

            return false;
        }

        internal bool RemoveEntityFromCache(DbEntity entity, bool removeFromRelations)
        {
            if (entity == null)
                return false;
            return RemoveEntityFromCache(entity.EntityKey, removeFromRelations);
        }

        internal bool RemoveEntityFromPermissionCache(IPrimaryKey primaryKey)
        {
            return _permissions.TryRemove(primaryKey, out _);
        }

        /// <summary>
        /// Touches only DbCache; relations, the permission cache and the legacy dictionary are left
        /// as they are.
        /// </summary>
        internal void RemoveFromDbCacheOnly(Guid entityKey)
        {
            _cache.Remove(entityKey);
        }

        /// <summary>
        /// Each entity kind is removed from the relation managers that hold it, on the side it
        /// plays there. Kinds not listed, such as DbFile, leave every relation unchanged.
        /// </summary>
        internal void RemoveRelationKeys<TEntity>(TEntity entity) where TEntity : DbEntity
        {
            if (entity == null)
                return;

            switch (entity)
            {
                case DbItem _:
                    ItemRelations.RemoveAll(entity.EntityKey);
                    ItemShapes.RemoveAsSingle(entity.EntityKey);
                    Links.RemoveItem(entity.EntityKey);
                    break;
                case DbShape _:
                    ShapeRelations.RemoveAll(entity.EntityKey);
                    DiagramShapes.RemoveFromMany(entity.EntityKey);
                    ItemShapes.RemoveFromMany(entity.EntityKey);
                    break;
                case DbDiagram _:
                    DiagramShapes.RemoveAsSingle(entity.EntityKey);
                    Links.RemoveDiagram(entity.EntityKey);
                    break;
                case DbUser _:
                    Memberships.RemoveUser(entity.EntityKey);
                    break;
                case DbUserGroup _:
                    Memberships.RemoveUserGroup(entity.EntityKey);
                    break;
            }
        }

        internal void RemoveTransaction(DbTransaction transaction)
        {
            _ = _transactions.TryRemove(transaction.ThreadId, out _);
        }

        internal bool RemoveTransientEntity(DbEntity entity)
        {
            return _transientEntities.TryRemove(entity.EntityKey, out _);
        }

        /// <summary>
        /// When an old origin key is given, its mapping is removed before the current origin key is
        /// mapped to the entity. Renaming "a" to "b" therefore leaves only "b" pointing at the
        /// entity.
        /// </summary>
        internal TEntity UpdateOriginKeyReference<TEntity>(TEntity entity, string oldOriginKey = null) where TEntity : DbEntity
        {
            if (!string.IsNullOrWhiteSpace(oldOriginKey))
                _ = _originKeyReferences.TryRemove(oldOriginKey, out _);

            _ = _originKeyReferences.AddOrUpdate(entity.OriginKey, entity.EntityKey, (_, __) => entity.EntityKey);
            return entity;
        }

        /// <summary>
        /// The body runs once. Managed resources are disposed only when disposing is true, and
        /// _hierarchy is set to null in either case.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    _cache?.Dispose();
                    _cacheReporter?.Dispose();
                    _hierarchy?.Dispose();
                }

                _disposedValue = true;
                this._hierarchy = null;
            }
        }

        /// <summary>
        /// TryAdd keeps an existing entity with the same key, but the Create event is raised in
        /// either case.
        /// </summary>
        private TEntity AddTransientEntity<TEntity>(TEntity entity) where TEntity : DbEntity
        {
            _ = _transientEntities.TryAdd(entity.EntityKey, entity);
            _ = OnCreate(entity);
            return entity;
        }

        /// <summary>
        /// For each entity entry with a non-null value, it finds the users not yet in that entry,
        /// reads their current permissions through GetPermissions and adds them without replacing
        /// granted values. When the grant is read-only, it restarts on a mutable copy. The
        /// read-only check comes before any mutation, so nothing has been changed when it restarts.
        /// </summary>
        private EntityUserPermissions<IPrimaryKey> CompleteUsers(
            EntityUserPermissions<IPrimaryKey> grantedPermissions,
            IEnumerable<IPrimaryKey> users)
        {
            foreach (var entityEntry in grantedPermissions)
            {
                if (entityEntry.Value == null)
                    continue;
                var missingUsers = users.Except(entityEntry.Value.Keys);
                if (missingUsers.IsEmpty())
                    continue;
                var permissions = GetPermissions(entityEntry.Key, missingUsers);
                if (permissions.IsEmpty())
                    continue;
                if (grantedPermissions.IsReadOnly)
                    return CompleteUsers(grantedPermissions.CreateMutableValueCopyLazy(concurrent: false), users);
                foreach (var missingUser in missingUsers)
                {
                    if (permissions.TryGetValue(missingUser, out var userPermission))
                        _ = entityEntry.Value.GetOrAdd(missingUser, _ => userPermission);
                }
            }

            return grantedPermissions;
        }

        private bool Execute(IMoveRenderedDiagramsToFilesCommand moveRenderedDiagramsToFiles) =>
            Configuration.StorageProvider.Execute(this, moveRenderedDiagramsToFiles);

        /// <summary>
        /// The caller's types are copied into a new command, and "application/x-property.Name" is
        /// always added as searchable. The provider persists the command, and the local sets are
        /// then replaced by the command's sets, so SearchableAttributes always contains that
        /// default.
        /// </summary>
        private bool Execute(ISetSearchableAttributesCommand setSearchableAttributesCommand)
        {
            var command = new SetSearchableAttributesCommand(setSearchableAttributesCommand.SearchableAttributeTypes,
                                                             setSearchableAttributesCommand.KeywordAttributeTypes);

            var defaultSearchableAttributeType = "application/x-property.Name";
            command.SearchableAttributeTypes.Add(defaultSearchableAttributeType);

            Configuration.StorageProvider.SetSearchableAttributes(this, command);
            SearchableAttributes = command.SearchableAttributeTypes;
            KeywordAttributes = command.KeywordAttributeTypes;
            return true;
        }

        private bool Execute(IBuildHierarchyInformationFromRuleSetTypesCommand
            buildHierarchyInformationFromRuleSetTypesArgs)
        {
            var xmlMapping = SerializationUtility
                .ToXml(buildHierarchyInformationFromRuleSetTypesArgs.HierarchyRelations);
            var xmlRootNodes = SerializationUtility.ToXml(buildHierarchyInformationFromRuleSetTypesArgs.RootElements);

            var args = new ExecuteStoredProcedureCommand("evvitor.BuildFullHierarchyInformation");
            args.Parameters.Add("@mappings", xmlMapping);
            args.Parameters.Add("@rootnodes", xmlRootNodes);

            var result = Execute(args);
            ReloadHierarchy();
            return result;
        }

        private bool Execute(IUpdatePlainTextValueCommand args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IGetOriginKeysArgs args) => Configuration.StorageProvider.Execute(this, args);

        #region cache user permission

        /// <summary>
        /// Returns false for a missing user or key and when the provider returns null. Each
        /// returned entity permission set is merged into the permission cache under a key built
        /// from entity type and key, and existing entries are aggregated.
        /// </summary>
        private bool Execute(ICacheUserPermissionsCommand args)
        {
            if (args?.User?.PrimaryKey is null)
            {
                return false;
            }

            var permissions = Configuration.StorageProvider.GetUserPermissions(this, args.User.PrimaryKey);

            if (permissions is null)
            {
                return false;
            }

            foreach (var result in permissions)
            {
                _ = _permissions.AddOrUpdate(
                    new DbEntity.Key(this, result.EntityType, result.EntityKey),
                    _ => result.Permissions,
                    (_, per) => per.AggregateWith(result.Permissions));
            }

            return true;
        }

        #endregion

        /// <summary>
        /// The private Execute and Search overloads without a body are plain pass-throughs to the
        /// provider, which does all the work.
        /// </summary>
        private bool Execute(IGetReferenceCountArgs args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IMyInfoCountArgs args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IGetStopwordsArgs args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IExecuteStoredProcedureCommand args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IConvertAttributeCommand args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IConvertCultureCommand args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IDropAttributeCommand args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IAddMissingHierarchyOrphanedCommand args) => Configuration.StorageProvider.Execute(this, args);

        private bool Execute(IRemoveParentKeyOnRootElementsCommand args) => Configuration.StorageProvider.Execute(this, args);

        /// <summary>
        /// A target culture without a source culture is rejected before the provider is called.
        /// </summary>
        private bool Execute(ICopyAttributeCommand args)
        {
            if (args.TargetCulture != null && args.SourceCulture == null)
                throw new InvalidOperationException(
                    "For a given target culture, the source culture needs to be defined");
            return Configuration.StorageProvider.Execute(this, args);
        }

        /// <summary>
        /// False when the key does not load as an entity. The transaction answers first, then the
        /// permission cache, and only then storage. When storage has nothing for the entity, the
        /// user's default permissions are cached and used. When storage has permissions, they must
        /// include the user, or KeyNotFoundException is thrown. An absent cache entry is created
        /// from the stored set, and the user's permissions are set on that entry.
        /// </summary>
        private bool GetIsPermittedForMaster(IPrimaryKey entityPrimaryKey,
                                             IUser user,
                                             PermissionType permissionType)
        {
            var masterStorable = entityPrimaryKey.Load();
            if (!(masterStorable is IEntity))
                return false;

            if (TryGetIsPermittedFromTransaction(entityPrimaryKey, user, permissionType, out var isPermittedInTransaction))
                return isPermittedInTransaction;

            if (TryGetIsPermittedFromCache(entityPrimaryKey, user, permissionType, out var isPermittedInCache))
                return isPermittedInCache;

            var userPermissions =
                Configuration.StorageProvider.GetPermissions(this, entityPrimaryKey, user.PrimaryKey.YieldThis());

            if (userPermissions == null)
            {
                _ = _permissions.AddOrUpdate(entityPrimaryKey, a =>
                {
                    userPermissions = UserPermissions<IPrimaryKey>.Create(true);
                    _ = userPermissions.GetOrAdd(user.PrimaryKey,
                                                 _ => PermissionHelper.GetDefaultPermissions(user));
                    return userPermissions;
                }, (a, per) =>
                {
                    _ = per.AddOrUpdate(user.PrimaryKey, _ => PermissionHelper.GetDefaultPermissions(user),
                                        (_, __) => PermissionHelper.GetDefaultPermissions(user));
                    return per;
                });

                var defaultPermissions = PermissionHelper.GetDefaultPermissions(user);
                return defaultPermissions.IsPermitted(permissionType);
            }

            if (!userPermissions.TryGetValue(user.PrimaryKey, out var permissions))
                throw new KeyNotFoundException("user not found in permissions loaded from storage");

            _ = _permissions.GetOrAdd(entityPrimaryKey,
                                      _ => userPermissions)
                            .SetPermissions(user.PrimaryKey, permissions);

            return permissions.IsPermitted(permissionType);
        }

        /// <summary>
        /// The caller's userHash is changed in place: users already cached for this entity are
        /// removed, and a cached null counts as covering every user. Remaining users are read from
        /// storage, merged into the cached value and stored, or the entry is dropped when the merge
        /// is null. Transaction grants are overlaid on a copy so the cache never holds uncommitted
        /// data. With {U1} cached and {U1, U2} requested, only U2 is loaded.
        /// </summary>
        private UserPermissions<IPrimaryKey> GetPermissionsFromDictionaryOrDatabase(
            IPrimaryKey entityPrimaryKey,
            HashSet<IPrimaryKey> userHash)
        {
            UserPermissions<IPrimaryKey> entityPermissions = null;
            if (_permissions.TryGetValue(entityPrimaryKey, out entityPermissions))
            {
                userHash.RemoveWhere(userKey => entityPermissions?.TryGetValue(userKey, out _) ?? true);
            }

            if (!userHash.IsEmpty())
            {
                var permissions = Configuration.StorageProvider.GetPermissions(this, entityPrimaryKey, userHash);

                entityPermissions = UpdateEntityPermissions(entityPermissions, permissions);

                if (entityPermissions == null)
                    _ = _permissions.TryRemove(entityPrimaryKey, out _);
                else
                    _ = _permissions.AddOrUpdate(entityPrimaryKey,
                                                 _ => entityPermissions,
                                                 (_, __) => entityPermissions);
            }

            var transaction = GetTransaction();
            // A null transaction entry, as set by ClearPermissions, makes UpdateEntityPermissions
            // return null, so the entity reads as having no permissions.
            if (transaction != null && transaction.GrantedPermissions
                    .TryGetValue(entityPrimaryKey, out var transactionPermissions))
                return UpdateEntityPermissions(entityPermissions?.CreateMutableValueCopyLazy(concurrent: false),
                                               transactionPermissions);
            return entityPermissions;
        }

        private TStorable OnCreate<TStorable>(TStorable storable) where TStorable : DbStorable
        {
            OnStorageChanged(storable.YieldThis(), StorageChangedAction.Create);
            return storable;
        }

        /// <summary>
        /// Persists only an entity that is both marked transient and registered in
        /// _transientEntities; otherwise a warning naming its origin key is logged and nothing is
        /// written.
        /// </summary>
        private void PersistEntity(DbEntity entity)
        {
            if (!entity.IsTransient || !_transientEntities.ContainsKey(entity.EntityKey))
            {
                LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0,
                                          "You cannot persist a not really transient entity. This entity might be deleted before or is already persisted. (OriginKey: {0})",
                                          entity.OriginKey);
            }
            else
                entity.Persist();
        }

        /// <summary>
        /// Throws for a null or empty user list. Every listed user's entry is overwritten with the
        /// granted value, or with the default value when the grant is null or lacks that user, so
        /// unlisted permissions are reset and not kept.
        /// </summary>
        private void RefreshEntityPermissions(
            IEnumerable<IPrimaryKey> users,
            UserPermissions<IPrimaryKey> grantedPermissions,
            UserPermissions<IPrimaryKey> entityPermissions)
        {
            if (users.IsEmpty())
                throw new ParameterException(nameof(users), "Must not be null or empty");

            foreach (var userPrimaryKey in users)
            {
                var userPermission = grantedPermissions == null ||
                                     !grantedPermissions.TryGetValue(userPrimaryKey, out var value)
                    ? default
                    : value;
                _ = entityPermissions.SetPermissions(userPrimaryKey, userPermission);
            }
        }

        /// <summary>
        /// A cached master loses its cached permissions, and its redirects are reset to a single
        /// self-redirect carrying its type name. A cached slave only loses its cached permissions.
        /// Entities not in the entity cache are left alone.
        /// </summary>
        private void ResetPermissionCache(Guid slaveKey, Guid masterKey)
        {
            if (TryGetFromCache(masterKey, out DbEntity masterEntity))
            {
                _ = _permissions.TryRemove(masterEntity.PrimaryKey, out _);
                masterEntity.PermissionRedirects.Clear();
                masterEntity.PermissionRedirects.Add((masterEntity.EntityKey, masterEntity.GetEntityType().Name));
            }

            if (TryGetFromCache(slaveKey, out DbEntity slaveEntity))
                _ = _permissions.TryRemove(slaveEntity.PrimaryKey, out _);
        }

        private bool Search(IConnectionItemsArgs args) => Configuration.StorageProvider.Search(this, args);

        private bool Search(ISetPipesOnAttributes args) => Configuration.StorageProvider.Search(this, args);

        private bool Search(IRemoveAllButOneParentRelationsArgs args) => Configuration.StorageProvider.Search(this, args);

        private bool Search(IConnectedShapesArgs args) => Configuration.StorageProvider.Search(this, args);

        private bool Search(IConnectedItemsArgs args) => Configuration.StorageProvider.Search(this, args);

        private bool Search(IConnectionAndConnectedItemsArgs args) => Configuration.StorageProvider.Search(this, args);

        private bool Search(IViaShapesConnectedItemsArgs args) => Configuration.StorageProvider.Search(this, args);

        private bool Search(IViewArgs viewArgs) => Configuration.StorageProvider.Search(this, viewArgs);

        private bool Search(IFindArgs findArgs) => Configuration.StorageProvider.Search(this, findArgs);

        private bool Search(ILinkedToFileArgs linkedToFileArgs) => Configuration.StorageProvider.Search(this, linkedToFileArgs);

        private bool Search(ISearchArgs searchArgs) => Configuration.StorageProvider.Search(this, searchArgs);

        private bool Search(ICustomSearchArgs customSearchArgs) => Configuration.StorageProvider.Search(this, customSearchArgs);

        private bool Search(IGroupArgs groupArgs) => Configuration.StorageProvider.Search(this, groupArgs);

        /// <summary>
        /// The first entity seen for a key wins, including among duplicates within one batch, which
        /// is why callers add the higher-priority sources first.
        /// </summary>
        private void TryAdd(Dictionary<Guid, DbEntity> entities, IEnumerable<DbEntity> entitiesToAdd)
        {
            foreach (var entity in entitiesToAdd)
            {
                if (!entities.ContainsKey(entity.EntityKey))
                    entities.Add(entity.EntityKey, entity);
            }
        }

        #region try is permitted

        /// <summary>
        /// Returning false means "no answer here" and lets the caller go on to storage. A cached
        /// null entry is answered with the user's default permissions, and an entry without this
        /// user gives no answer.
        /// </summary>
        private bool TryGetIsPermittedFromCache(IPrimaryKey entityPrimaryKey, IUser user,
                                                PermissionType permissionType, out bool isPermitted)
        {
            isPermitted = false;
            if (!_permissions.TryGetValue(entityPrimaryKey, out var permissionDictionary))
                return false;

            if (permissionDictionary is null)
            {
                var defaultPermissions = user.GetDefaultPermissions();
                isPermitted = defaultPermissions.IsPermitted(permissionType);
                return true;
            }

            if (!permissionDictionary.TryGetValue(user.PrimaryKey, out var storedPermissions))
                return false;

            isPermitted = storedPermissions.IsPermitted(permissionType);
            return true;
        }

        /// <summary>
        /// Same rules as the cache check, applied to the current transaction's granted permissions;
        /// a null entry, as written by ClearPermissions, gives the user's default permissions.
        /// </summary>
        private bool TryGetIsPermittedFromTransaction(IPrimaryKey entityPrimaryKey, IUser user,
                                                      PermissionType permissionType, out bool isPermitted)
        {
            isPermitted = false;
            var transaction = GetTransaction();
            if (transaction == null)
                return false;

            if (!transaction.GrantedPermissions.TryGetValue(entityPrimaryKey, out var permissionDictionary))
                return false;

            if (permissionDictionary is null)
            {
                var defaultPermissions = user.GetDefaultPermissions();
                isPermitted = defaultPermissions.IsPermitted(permissionType);
                return true;
            }

            if (!permissionDictionary.TryGetValue(user.PrimaryKey, out var storedPermissions))
                return false;

            isPermitted = storedPermissions.IsPermitted(permissionType);
            return true;
        }

        #endregion
    }
}
