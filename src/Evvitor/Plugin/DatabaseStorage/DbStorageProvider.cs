using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
using Resources = Evvitor.Plugin.DatabaseStorage.Properties.Resources;
using Method = Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.DatabaseStorage
{
    /// <summary>
    /// This is the base storage provider that should be implemented by any plug-in in order to have a working evvitor.storage.database after the plug-in.
    /// </summary>
    public abstract class DbStorageProvider : IStorageProvider, IPlugin
    {
        #region Fields

        /// <summary>
        /// A single lock for the whole process, shared by all provider instances and connection
        /// strings, so that only one storage creation runs at a time.
        /// </summary>
        private static object _lockForSingleStorageCreation = new object();

        #endregion

        #region Properties

        /// <summary>
        /// This list holds all existing entity types of Evvitor.
        /// </summary>
        protected HashSet<string> AllEntityTypes { get; } = new HashSet<string>(typeof(IEntity).Assembly.GetTypes()
                                                                                     .Where(t => typeof(IEntity).IsAssignableFrom(t) && t.IsInterface)
                                                                                     .Select(t => t.Name)
                                                                                     .Distinct()
                                                                                     .ToList());

        /// <summary>
        /// This is a list of Key Mappings to be used in a Bulk Import operation and it should be updated by the method OnBulkImportToStorage.
        /// </summary>
        protected List<ISetBulkDataKeyMappingsCommand.KeyMapping> KeyMappings { get; } = [];

        #endregion

        #region Interface Methods

        #region IStorageProvider Implementation

        public virtual void BeginSystemSpecificTransaction(DbTransaction transaction)
        {
            // Override in case this is needed on system level.
        }

        public virtual bool CanCreateStorage(string connectionString)
        {
            return true;
        }

        public virtual bool CanDeleteStorage(string connectionString)
        {
            return false;
        }

        public virtual bool CanOpenStorage(string connectionString)
        {
            return true;
        }
        
        /// <summary>
        /// This method should return true if <see cref="RunBulkImportToStorage"/> is implemented by the plugin.
        /// </summary>
        /// <param name="storage">The storage that should get bulk data.</param>
        /// <returns>True, if RunBulkImportToStorage can be executed.</returns>
        public virtual bool CanRunBulkImport(DbStorage storage)
        {
            return false;
        }

        public virtual void CommitSystemSpecificTransaction(DbTransaction transaction)
        {
            // Override in case this is needed on system level.
        }

        /// <summary>
        /// Returns null instead of throwing when creation fails; the exception is logged. Callers
        /// must therefore check the result for null.
        /// </summary>
        public virtual IStorage CreateStorage(string connectionString)
        {
            try
            {
                if (connectionString == null)
                    throw new ArgumentNullException(nameof(connectionString), "Missing connection string settings.");

                // The creation of a storage requires a single lock because after the io operations for creating
                // the new storage anywhere, any further components of evvitor must know about this.
                // This should be possible because other instances of evvitor should only try to create a storage
                // with the same name if they also try to open the storage.
                // Therefore we need only a single lock for all created storages because if a storage XX is created and a storage YY
                // created by another evvitor running job tries to create a storage with the same name XX,
                // this would be locked. If they both create different storages XX and YY respectively then there
                // should not occur any trouble. So a single lock for those creation operations is sufficient.
                lock (_lockForSingleStorageCreation)
                {
                    return new DbStorage(new DbConfiguration(this, connectionString, DbConfiguration.Mode.Create));
                }
            }
            catch (Exception exception)
            {
                exception.LogException(exceptionInfo: Resources.CannotCreate);
                return null;
            }
        }

        public virtual bool DeleteStorage(string connectionString)
        {
            return false;
        }

        public virtual string GetDefaultSettings()
        {
            return string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DbEntity GetEntityByEntityKey(DbStorage storage, Guid entityKey)
        {
            // Returns null when the key is neither cached nor found in the storage.
            return GetEntities(storage, entityKey.YieldThis()).FirstOrDefault();
        }

        /// <returns>
        /// Returns the amount of entities that are stored in the current transaction and within the storage.
        /// </returns>
        /// <inheritdoc cref="IStorageProvider.GetEntityCount" />
        public int GetEntityCount(DbStorage storage)
        {
            // Transient entities exist only in memory, so they are counted separately from the
            // storage count. A null storage yields zero.
            return storage == null
                ? 0
                : storage.GetTransientEntities().Count() + GetEntityCountFromStorage(storage);
        }

        public bool IsInterfaceSupported(Type interfaceType)
        {
            return typeof(IStorageProvider).Equals(interfaceType);
        }

        /// <summary>
        /// Like CreateStorage, this returns null and logs the error on any failure, but it opens
        /// without taking the creation lock.
        /// </summary>
        public virtual IStorage OpenStorage(string connectionString)
        {
            try
            {
                if (connectionString == null)
                    throw new ArgumentNullException(nameof(connectionString), "Missing connection string settings.");

                return new DbStorage(new DbConfiguration(this, connectionString, DbConfiguration.Mode.Open));
            }
            catch (Exception exception)
            {
                exception.LogException(exceptionInfo: Resources.CannotOpen);
                return null;
            }
        }

        public virtual void RollbackSystemSpecificTransaction(DbTransaction transaction)
        {
            // Override in case this is needed on system level.
        }

        #endregion

        #region IBulkDataImporter Implementation

        /// <summary>
        /// <para>In case a Bulk Data Import is running on a system this method will call the overridable method
        /// <see cref="RunBulkImportToStorage"/> and get data of the generated entities returned.</para>
        /// <para>The signature of <paramref name="log"/> is set to <see cref="IEventLog"/> in order to prevent a recompilation of
        /// the data access layer in case new log capabilities have been implemented.
        /// The recommended object of the signature implementation would be <see cref="EventLog"/>.</para>
        /// </summary>
        /// <inheritdoc cref="IBulkDataImporter.RunBulkImport" />
        public OperationDataResult<IEnumerable<IEntity>> RunBulkImport(DbStorage storage, BulkData importData, IEventLog log)
        {
            var operationResult = new OperationDataResult<IEnumerable<IEntity>>();
            // This sequence is lazy, and it is enumerated again by the cache removal and by
            // GetEntities below. The tuples returned by RunBulkImportToStorage must therefore be
            // safe to enumerate more than once.
            var entityKeys = RunBulkImportToStorage(storage, importData, log).Select(x => x.Item1);

            // Reload the whole hierarchy (after all OperationChanges have been processed).
            storage.ReloadHierarchy();

            // Apply changes on permanent (and transient) hierarchy objects but not to the database, because that was already done by the derived version of RunBulkImport.
            foreach (StorageObject storageObject in importData.GetAllChangedObjects())
                storage.SetObject(storageObject.Type, storageObject.Key, storageObject.Object);
            foreach (string objectKey in importData.GetAllDroppedObjectKeys())
                storage.DropObject(objectKey);

            // Remove entities from cache.
            storage.RemoveEntitiesFromCache(entityKeys, false, true);

            // SELECT
            IEnumerable<DbEntity> entities = GetEntities(storage, entityKeys);
            operationResult.Type = OperationResultType.Success;
            return operationResult.SetData(entities);
        }

        /// <summary>
        /// <para>The derived implementation of this method must do everything that is necessary for
        /// the storage to run a bulk import that was issued in evvitor. This MUST at least include the
        /// saving of the relations stored in the importData object. It also should include the saving
        /// and deletion of entities described in the importData object. In contrast to RunBulkImport
        /// it should not do anything with the Hierarchy nor with the initial cache on the deriving side
        /// because that is already done on the DbStorageProvider which manages those operations and will be
        /// automatically executed after the last step in RunBulkImport.
        /// That last step refers to the process of removing the deleted entities from cache and the permanent/transient
        /// hierarchy as well as reloading the permanent hierarchy.</para>
        /// <para>The second parameter is the importData that defines the stuff which needs to be processed.
        /// It contains entities (<see cref="Entity"/>, <see cref="Item"/>, <see cref="Shape"/> etc.) which
        /// represent the entities served from the client. For actual connection of <see cref="Item"/>'s
        /// and <see cref="Shape"/>'s, the method <see cref="DbStorage.GetKeyMappingEntityKey"/> should be used.
        /// This can be used for <see cref="BulkData.BulkOperationData"/> and <see cref="BulkData.RelationData"/>
        /// members.</para>
        /// </summary>
        /// <inheritdoc cref="IBulkDataImporter.RunBulkImport"/>
        public abstract IEnumerable<Tuple<Guid, string>> RunBulkImportToStorage(DbStorage storage, BulkData importData, IEventLog log = null);

        #endregion

        #pragma warning disable IDE0060
        #region IStorage Implementation

        internal bool AddPermissionRedirects(DbStorage storage, RedirectSlaveToMasters<IPrimaryKey> slaveToMasterRedirects)
        {
            // Key conversion goes primary key to Guid for storage, and the reverse converter is
            // supplied for use the other way round.
            var slaveToMasterEntityKeyRedirects = slaveToMasterRedirects.ApplyKeyConverter(DbStorage.ConvertToEntityKey, storage.ConvertToPrimaryKey);
            return AddPermissionRedirectsInStorage(storage, slaveToMasterEntityKeyRedirects);
        }

        internal bool ClearPermissions(DbStorage storage, IEnumerable<IPrimaryKey> entityPrimaryKeys)
        {
            // Keys that cannot be loaded as DbEntity are silently dropped before the storage call.
            return ClearPermissionsInStorage(storage, entityPrimaryKeys.Select(pk => pk.Load() as DbEntity).ExcludeNullValues().ToList());
        }

        internal void CopyPermissionsFromUserToUser(DbStorage storage, Guid sourceUserKey, Guid targetUserKey)
        {
            CopyPermissionsFromUserToUserInStorage(storage, sourceUserKey, targetUserKey);
        }

        internal void Delete(IEnumerable<DbEntity> entities)
        {
            // Check for entities that have renamed in-memory implementations and use them for deletion.
            var preparedEntities = ExpandForDelete(entities).DistinctBy(e => e.PrimaryKey).ToList();

            // Do nothing of no entities to delete.
            if (preparedEntities.IsEmpty())
                return;

            // All entities are assumed to share the storage of the first one; entities from
            // another storage would be handled through this one.
            var storage = preparedEntities.First().DbStorage;

            // Remove all transient entities.
            var transientEntities = preparedEntities.Where(e => e.IsTransient);
            var persistentEntities = preparedEntities.Except(transientEntities);

            // Relation keys are removed for transient and persistent entities alike, before any
            // deletion happens.
            foreach (DbEntity entity in preparedEntities)
                storage.RemoveRelationKeys(entity);

            foreach (DbEntity transientEntity in transientEntities)
                transientEntity.DbStorage.RemoveTransientEntity(transientEntity);

            if (persistentEntities.IsEmpty())
                return;

            var transaction = storage.GetTransaction();
            // With no transaction, or one that is already committing, the entities are deleted
            // from the database straight away. Otherwise the deletion is only recorded in the
            // transaction.
            if (transaction?.IsCommitting != false)
            {
                // Clear the permanent hierarchy manually because that will not be done by the storage.
                storage.Hierarchy.RemoveNodes(persistentEntities.Select(e => e.PrimaryKey).ToList());

                // Delete the persistent entities.
                var deletedEntityKeys = DeleteFromStorage(persistentEntities);

                // Clear cache.
                storage.RemoveEntitiesFromCache(deletedEntityKeys, false, true);
                // Evicts by both the keys the storage reported and the requested keys, and uses
                // different flags for each, so that the cache is cleared even when the storage
                // returns fewer keys than were requested.
                storage.RemoveEntitiesFromCache(persistentEntities.Select(e => e.EntityKey), true, true);

                return;
            }

            // Clear the shadow hierarchy manually because that will not be done by the transaction.
            transaction.Hierarchy.RemoveNodes(persistentEntities.Select(e => e.PrimaryKey).ToList());

            // Delete the persistent entities under the transaction.
            foreach (DbEntity dbEntity in persistentEntities)
            {
                transaction.TryDelete(dbEntity);
            }
        }

        internal void DeleteEntity(DbEntity dbEntity)
        {
            Delete(ExpandForDelete(dbEntity));
        }

        internal void DropObject(DbStorage storage, string key)
        {
            DropObjectFromStorage(storage, key);
        }

        internal bool Execute(ISetBulkDataKeyMappingsCommand setBulkDataKeyMappingsCommand)
        {
            // Clears the list before adding, so duplicate commands replace the mappings instead of
            // accumulating them.
            KeyMappings.Clear();
            KeyMappings.AddRange(setBulkDataKeyMappingsCommand.KeyMappings);
            return true;
        }

        internal void Execute(DbStorage dbStorage, IUpdatePlainTextValueAndSetKeyWords updatePlainTextValueAndSetKeyWords)
        {
            ExecuteInStorage(dbStorage, updatePlainTextValueAndSetKeyWords, out var changedEntities);
            if (changedEntities.IsNotEmpty())
                dbStorage.RemoveEntitiesFromCache(changedEntities, false, true);
            // Throws if the storage leaves changedEntities null; an empty set gives a count of
            // zero.
            updatePlainTextValueAndSetKeyWords.ChangedEntitiesCount = changedEntities.Count;
        }

        internal bool Execute(DbStorage dbStorage, IUpdatePlainTextValueCommand updatePlainTextValueCommand)
        {
            return ExecuteInStorage(dbStorage, updatePlainTextValueCommand);
        }

        internal bool Execute(DbStorage dbStorage, ICopyAttributeCommand args)
        {
            var changed = ExecuteInStorage(dbStorage, args, out var changedEntities);

            if (changedEntities.IsNotEmpty())
            {
                // Updates only cached instances, using the in-memory copy; entities that are not
                // cached read the new values from the storage when they are next loaded.
                foreach (DbEntity entity in dbStorage.FindInMemoryEntities(changedEntities, null).Entities)
                {
                    foreach (var attribute in entity.GetAttributes(args.SourceAttributeType.YieldThis(), args.SourceCulture?.YieldThis()).OfType<DbAttribute>())
                    {
                        // Without ForceOverride only an empty target value is filled. A null
                        // target culture falls back to the culture of each source attribute.
                        if (args.ForceOverride || string.IsNullOrEmpty(entity.GetAttributeValue<string>(args.TargetAttributeType, args.TargetCulture ?? attribute.Culture)))
                            entity.SetAttributeValue(args.TargetAttributeType, args.TargetCulture ?? attribute.Culture, attribute.Value);
                        // Reports a change for every matching source attribute, even when the
                        // target was not overwritten.
                        changed = true;
                    }
                }
            }

            return changed;
        }

        internal bool Execute(DbStorage dbStorage, IConvertAttributeCommand args)
        {
            var changed = ExecuteInStorage(dbStorage, args, out var changedEntities);

            if (changedEntities.IsNotEmpty())
            {
                foreach (DbEntity dbEntity in dbStorage.FindInMemoryEntities(changedEntities, null).Entities)
                    foreach (DbAttribute dbAttribute in dbEntity.GetAttributes(args.SourceAttributeType.YieldThis()).OfType<DbAttribute>().ToList())
                    {
                        DbAttribute newDbAttribute = new DbAttribute(dbStorage, dbEntity, args.TargetAttributeType, dbAttribute.Culture.LCID)
                                                         {
                                                             Value = dbAttribute.Value
                                                         };
                        dbEntity.AddOrUpdateAttribute(newDbAttribute);
                        dbAttribute.Delete();
                    }
            }

            return changed;
        }

        internal bool Execute(DbStorage dbStorage, IConvertCultureCommand args)
        {
            var changed = ExecuteInStorage(dbStorage, args, out var changedEntities);
            if (changedEntities.IsNotEmpty())
                dbStorage.RemoveEntitiesFromCache(changedEntities, false, true);
            return changed;
        }

        internal bool Execute(DbStorage dbStorage, IExecuteStoredProcedureCommand args)
        {
            var changed = ExecuteInStorage(dbStorage, args, out var changedEntities);
            if (changedEntities.IsNotEmpty())
                dbStorage.RemoveEntitiesFromCache(changedEntities, false, true);
            return changed;
        }

        internal bool Execute(DbStorage dbStorage, IDropAttributeCommand args)
        {
            var changed = ExecuteInStorage(dbStorage, args, out var changedEntities);
            if (changedEntities.IsNotEmpty())
                foreach (DbEntity dbEntity in dbStorage.FindInMemoryEntities(changedEntities, null).Entities)
                    foreach (DbAttribute dbAttribute in dbEntity.GetAttributes(args.AttributeType.YieldThis()).OfType<DbAttribute>().ToList())
                        dbAttribute.Delete();
            return changed;
        }

        internal bool Execute(DbStorage dbStorage, IAddMissingHierarchyOrphanedCommand args)
        {
            if (!ExecuteInStorage(dbStorage, args, out var changedEntities))
                return false;
            // Only storage-reported keys are re-rooted in the cached hierarchy, under the
            // command's hierarchy name.
            foreach (DbEntity dbEntity in GetEntities(dbStorage, changedEntities))
                dbStorage.Hierarchy.UpdateHierarchy(null, dbEntity.PrimaryKey, args.HierarchyName);
            return true;
        }

        internal bool Execute(DbStorage dbStorage, IRemoveParentKeyOnRootElementsCommand args)
        {
            if (!ExecuteInStorage(dbStorage, args, out var changedEntities))
                return false;
            foreach (DbEntity dbEntity in GetEntities(dbStorage, changedEntities.Keys))
                dbStorage.Hierarchy.UpdateHierarchy(null, dbEntity.PrimaryKey, changedEntities[dbEntity.EntityKey]);
            return true;
        }

        internal bool Execute(DbStorage dbStorage, IGetOriginKeysArgs args)
        {
            // Only keys of type DbEntity.Key are considered; other keys are ignored and never
            // appear in the result.
            var primaryKeys = args.PrimaryKeys.OfType<DbEntity.Key>();
            var missingPrimaryKeys = primaryKeys.ToList<IPrimaryKey>();
            if (missingPrimaryKeys.IsEmpty())
                return false;

            var returnValue = new Dictionary<IPrimaryKey, string>();
            var transaction = dbStorage.GetTransaction();

            // Collect cached entities in the transaction and a dictionary of originKeys.
            foreach (var entity in dbStorage.FindInMemoryEntities(primaryKeys.Select(k => k.EntityKey), transaction).Entities)
            {
                returnValue[entity.PrimaryKey] = entity.OriginKey;
                missingPrimaryKeys.Remove(entity.PrimaryKey);
            }

            // The partial result is assigned before the storage lookup, and the lookup later adds
            // into this same dictionary.
            args.Result = returnValue;
            if (missingPrimaryKeys.IsEmpty())
                return true;

            var missingArgs = new GetOriginKeysArgs(missingPrimaryKeys);
            // Only keys that were not cached are queried in the storage, and a cached origin key
            // takes precedence because the storage values are merged in afterwards.
            ExecuteInStorage(dbStorage, missingArgs);
            foreach (var (key, value) in missingArgs.Result)
            {
                args.Result[key] = value;
            }

            return true;
        }

        internal bool Execute(DbStorage dbStorage, IMyInfoCountArgs args)
        {
            return ExecuteInStorage(dbStorage, args);
        }

        internal bool Execute(DbStorage dbStorage, IGetStopwordsArgs args)
        {
            return ExecuteInStorage(dbStorage, args);
        }

        internal bool Execute(DbStorage dbStorage, IRelateDefaultPermaLinksCommand args)
        {
            var changed = ExecuteInStorage(dbStorage, args, out var changedEntities);
            if (changedEntities.IsNotEmpty())
                dbStorage.RemoveEntitiesFromCache(changedEntities, false, true);
            return changed;
        }

        internal bool Execute(DbStorage dbStorage, IMoveRenderedDiagramsToFilesCommand moveRenderedDiagramsToFiles)
        {
            var changed = ExecuteInStorage(dbStorage, moveRenderedDiagramsToFiles, out var changedEntities);
            if (changedEntities.IsNotEmpty())
                dbStorage.RemoveEntitiesFromCache(changedEntities, false, true);
            return changed;
        }

        internal bool Execute(DbStorage dbStorage, IGetReferenceCountArgs getReferenceCount)
        {
            return ExecuteInStorage(dbStorage, getReferenceCount);
        }

        internal IEnumerable<DbDiagram> GetDiagrams(DbStorage dbStorage, IEnumerable<Guid> entityKeys, DbTransaction transaction = null)
        {
            return GetEntities(dbStorage, entityKeys, null, transaction).OfType<DbDiagram>();
        }

        internal IEnumerable<DbEntity> GetEntities(DbStorage dbStorage, IEnumerable<Guid> entityKeys, IEnumerable<string> originKeys = null, DbTransaction transaction = null, bool lazy = true)
        {
            var findEntitiesResult = dbStorage.FindInMemoryEntities(entityKeys, originKeys, transaction);
            if (findEntitiesResult.MissedEntityKeys.IsNotEmpty() || findEntitiesResult.MissedOriginKeys.IsNotEmpty())
            {
                var entities = GetEntitiesFromStorage(dbStorage, findEntitiesResult.MissedEntityKeys, findEntitiesResult.MissedOriginKeys, out var relatedEntities);
                foreach (var relatedEntity in relatedEntities)
                {
                    dbStorage.AddToCache(relatedEntity);
                }
                var allEntities = dbStorage.AddToCache(entities.Union(findEntitiesResult.Entities));
                return lazy ? allEntities : allEntities.ToList();
            }

            return findEntitiesResult.Entities;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal DbEntity GetEntityByOriginKey(DbStorage storage, string originKey)
        {
            return GetEntities(storage, null, originKey.YieldThis()).FirstOrDefault();
        }

        internal byte[] GetFileData(DbFile file)
        {
            return GetFileDataFromStorage(file);
        }

        internal IEnumerable<DbItem> GetItems(DbStorage dbStorage, IEnumerable<Guid> entityKeys, DbTransaction transaction = null)
        {
            return GetEntities(dbStorage, entityKeys, null, transaction).OfType<DbItem>();
        }

        internal IEnumerable<StorageObject> GetObjects(DbStorage storage, Type objectType = null, string key = null)
        {
            return GetObjectsFromStorage(storage, objectType, key);
        }

        internal IEnumerable<IPrimaryKey> GetPermissionRedirectMasters(DbStorage storage, IEnumerable<DbEntity> slaveEntities)
        {
            var dbTransaction = storage.GetTransaction();
            var masterKeys = slaveEntities
                .SelectMany(s => s.PermissionRedirects)
                .Where(e => storage.GetTransaction()?.IsUnderTransaction(e.Item1) != true)
                .Select(e => e.Item1);
            var entities = GetEntities(storage, masterKeys, transaction: dbTransaction);
            return entities.Select(e => e.PrimaryKey);
        }

        internal IEnumerable<(Guid slave, Guid master)> GetPermissionRedirectsOfMaster(DbStorage storage, IEnumerable<IPrimaryKey> keys)
        {
            return GetPermissionRedirectsOfMasterFromStorage(storage, keys.Select(pk => pk.Load() as DbEntity).ExcludeNullValues());
        }

        internal UserPermissions<IPrimaryKey> GetPermissions(DbStorage storage, IPrimaryKey entityPrimaryKey, IEnumerable<IPrimaryKey> userPrimaryKeys)
        {
            var entity = entityPrimaryKey?.Load() as DbEntity;
            // An unknown or unloadable entity yields permissions created with true rather than an
            // empty result.
            if (entity == null)
                return UserPermissions<IPrimaryKey>.Create(true);
            var users = userPrimaryKeys.Select(pk => pk.Load() as DbUser).ExcludeNullValues();
            var permissions = GetPermissionsFromStorage(storage, entity, users);
            return permissions?.ApplyKeyConverter(storage.ConvertToPrimaryKey, DbStorage.ConvertToEntityKey);
        }

        internal IEnumerable<DbShape> GetShapes(DbStorage dbStorage, IEnumerable<Guid> entityKeys, DbTransaction transaction = null)
        {
            return GetEntities(dbStorage, entityKeys, null, transaction).OfType<DbShape>();
        }

        internal IEnumerable<DbUserGroup> GetUserGroups(DbStorage dbStorage, IEnumerable<Guid> entityKeys, DbTransaction transaction = null)
        {
            return GetEntities(dbStorage, entityKeys, null, transaction).OfType<DbUserGroup>();
        }

        internal IEnumerable<GetUserPermissionsResult> GetUserPermissions(DbStorage storage, IPrimaryKey userPrimaryKey)
        {
            // A key that does not load as a DbUser yields an empty result.
            if (!(userPrimaryKey.Load() is DbUser user))
                return Enumerable.Empty<GetUserPermissionsResult>();
            return GetUserPermissionsFromStorage(storage, user);
        }

        internal IEnumerable<DbUser> GetUsers(DbStorage dbStorage, IEnumerable<Guid> entityKeys, DbTransaction transaction = null)
        {
            return GetEntities(dbStorage, entityKeys, null, transaction).OfType<DbUser>();
        }

        internal bool RemovePermissionRedirects(DbStorage storage, IEnumerable<Guid> slaves)
        {
            return RemovePermissionRedirectsInStorage(storage, slaves);
        }

        internal bool Search(DbStorage dbStorage, ISetPipesOnAttributes args)
        {
            var changed = SearchInStorage(dbStorage, args, out var changedEntities);
            foreach (DbEntity dbEntity in dbStorage.FindInMemoryEntities(changedEntities, null).Entities)
                foreach (DbAttribute dbAttribute in dbEntity.GetAttributes(args.AttributeTypes).OfType<DbAttribute>())
                {
                    // Wraps every non-empty cached value in double pipes on both ends, for example
                    // "a" becomes "||a||". A change is flagged only when the text differs from the
                    // original value.
                    var value = dbAttribute.Value != null ? string.Format("{0}", dbAttribute.Value) : null;
                    if (string.IsNullOrEmpty(value)) continue;
                    if (!value.StartsWith("||"))
                        value = $"||{value}";
                    if (!value.EndsWith("||"))
                        value = $"{value}||";
                    if (!value.Equals(dbAttribute.Value))
                    {
                        changed = true;
                    }
                    dbAttribute.ChangeCachedValue(value);
                }

            return changed;
        }

        internal bool Search(DbStorage storage, IRemoveAllButOneParentRelationsArgs args)
        {
            var changedEntities = SearchInStorage(storage, args).ToList();
            // This command may touch any entity, so the whole cache is dropped instead of selected
            // entries.
            if (changedEntities.IsNotEmpty())
                storage.ClearCache();
            args.Changes = changedEntities.Count;

            return true;
        }

        internal bool Search(DbStorage storage, IGroupArgs groupArgs)
        {
            var result = SearchInStorage(storage, groupArgs);
            groupArgs.Result = result.AsReadOnly();
            return true;
        }

        internal bool Search(DbStorage storage, ISearchArgs searchArgs)
        {
            // Set the search results lazily to prevent RAM space usage in case the result is never used.
            var inMemoryEntities = storage.FindInMemoryEntities(searchArgs).Select(x => x.Value).ToHashSet();
            var entities = SearchInStorage(storage, searchArgs, out var additionalEntities);
            var transaction = storage.GetTransaction();
            searchArgs.SearchResult = new LazyEntityResult<IEntity>(entities.Select(t => t.Item1),
                                                                    () => inMemoryEntities.Union(
                                                                        GetEntities(storage,
                                                                                    entities.Select(x => x.Item1), 
                                                                                    additionalEntities
                                                                                        .Select(x => x.Key), 
                                                                                    transaction, 
                                                                                    false)));
            return true;
        }

        internal bool Search(DbStorage storage, ICustomSearchArgs customSearchArgs)
        {
            var entities = SearchInStorage(storage, customSearchArgs);

            // Set the search results lazily to prevent RAM space usage in case the result is never used.
            var transaction = storage.GetTransaction();
            customSearchArgs.SearchResult = new LazyEntityResult<IEntity>(entities.Select(t => t.Item1),
                                                                          () => GetEntities(storage,
                                                                                            entities.Select(t => t.Item1),
                                                                                            transaction: transaction));
            return true;
        }

        internal bool Search(DbStorage storage, IViewArgs viewArgs)
        {
            var originallyFoundEntities = new HashSet<Guid>();
            var additionallyFoundEntities = new HashSet<Guid>();

            foreach (var entity in storage.FindInMemoryEntities(viewArgs))
            {
                originallyFoundEntities.Add(entity.Key);
            }

            // Hits on entities the transaction has touched are discarded, since the in-memory
            // matches above already reflect their state inside the transaction.
            var storageEntities = SearchInStorage(storage, viewArgs, out var additionalEntities, out var totalCount);
            foreach (var entity in storageEntities.Where(e => storage.GetTransaction()?.IsUnderTransaction(e.Item1) != true))
            {
                originallyFoundEntities.Add(entity.Item1);
            }

            foreach (var entity in additionalEntities.Where(e => storage.GetTransaction()?.IsUnderTransaction(e.Key) != true))
            {
                additionallyFoundEntities.Add(entity.Key);
            }

            // Set the search results lazily to prevent RAM space usage in case the result is never used.
            var transaction = storage.GetTransaction();
            viewArgs.SearchResult = new LazyEntityResult<IEntity>(
                originallyFoundEntities,
                () =>
                {
                    // The view ordering and filters are applied again in memory because the
                    // in-memory and storage hits are merged as an unordered set.
                    var entities = GetEntities(storage, originallyFoundEntities, additionallyFoundEntities, transaction, false);
                    var queryOptions = new EntityViewQuery(
                        viewArgs.OrderByTypes,
                        null,
                        null,
                        null,
                        null,
                        viewArgs.Culture,
                        viewArgs.ItemKindFilter,
                        viewArgs.ContextToken,
                        LastVersionStrategy.DoNotDetect,
                        viewArgs.PermissionType);

                    return entities.FindEntities(queryOptions).ToList();
                });
            if (viewArgs.Paging != null)
                viewArgs.Paging.TotalCount = totalCount;

            return true;
        }

        internal bool Search(DbStorage storage, IFindArgs findArgs)
        {
            var originallyFoundEntities = new HashSet<Guid>();
            var additionallyFoundEntities = new HashSet<Guid>();

            // Perform the search.
            var entityKeys = SearchInStorage(storage, findArgs, out var additionalEntities, out var totalCount).Select(x => x.Item1).ToArray();

            foreach (var key in entityKeys)
            {
                originallyFoundEntities.Add(key);
            }

            foreach (var entity in additionalEntities)
            {
                additionallyFoundEntities.Add(entity.Key);
            }

            // Set the search results lazily to prevent RAM space usage in case the result is never used.
            // Create a lazy Evvitor entity search result.
            var transaction = storage.GetTransaction();
            findArgs.SearchResult = new LazyEntityResult<IEntity>(
                originallyFoundEntities,
                () =>
                {
                    var entities = GetEntities(storage, originallyFoundEntities, additionallyFoundEntities, transaction, false)
                        .ToDictionary(x => x.EntityKey);
                    // Keys that were deleted or could not be loaded are skipped.
                    return entityKeys.Where(x => entities.ContainsKey(x)).Select(x => entities[x]);
                });
            if (findArgs.Paging != null)
                findArgs.Paging.TotalCount = totalCount;

            return true;
        }

        internal bool Search(DbStorage storage, ILinkedToFileArgs linkedToFileArgs)
        {
            var entityKeys = SearchInStorage(storage, linkedToFileArgs).Select(x => x.Item1);
            var transaction = storage.GetTransaction();
            linkedToFileArgs.SearchResult = GetEntities(storage, entityKeys, null, transaction);
            return true;
        }

        internal bool Search(DbStorage storage, IConnectedShapesArgs args)
        {
            var entityKeys = new HashSet<Guid>();
            var allShapeKeys = default(HashSet<Guid>);

            if (!SearchInMemory(storage, args, entityKeys))
            {
                entityKeys = SearchInStorage(storage, args, out allShapeKeys).ToHashSet();
            }

            args.SearchResult = new LazyEntityResult<IShape>(entityKeys, () =>
            {
                // With no extra shapes from the storage, only the matching keys are loaded.
                if (allShapeKeys.IsEmpty())
                {
                    return GetShapes(storage, entityKeys);
                }

                // Query all shapes which are referred by the relation.
                allShapeKeys.UnionWith(entityKeys);

                // Query the shapes in the memory of the transaction and the storage.
                return GetShapes(storage, allShapeKeys)
                    // Filter the results to the original results.
                    .Where(x => entityKeys.Contains(x.EntityKey));
            });

            return true;
        }

        internal bool Search(DbStorage storage, IConnectedItemsArgs args)
        {
            var entityKeys = new HashSet<Guid>();
            var allItemKeys = default(HashSet<Guid>);

            if (!SearchInMemory(storage, args, entityKeys))
            {
                entityKeys = SearchInStorage(storage, args, out allItemKeys).ToHashSet();
            }

            args.SearchResult = new LazyEntityResult<IItem>(entityKeys, () =>
            {
                if (allItemKeys.IsEmpty())
                {
                    return GetItems(storage, entityKeys);
                }

                // Query all items which are referred by the relation.
                allItemKeys.UnionWith(entityKeys);

                // Query the items in the memory of the transaction and the storage.
                return GetItems(storage, allItemKeys)
                    // Filter the results to the original results.
                    .Where(x => entityKeys.Contains(x.EntityKey));
            });

            return true;
        }

        internal bool Search(DbStorage storage, IConnectionAndConnectedItemsArgs args)
        {
            var memoryKeyTuples = new HashSet<ConnectionAndConnected<Guid>>();
            var allKeyTuples = default(HashSet<ConnectionAndConnected<Guid>>);

            // Search in memory entities and if we found everything just return the results.
            if (!SearchInMemory(storage, args, memoryKeyTuples))
            {
                SearchInStorage(storage, args, out allKeyTuples);
            }

            // The storage tuples replace the in-memory ones only when the storage was queried,
            // because allKeyTuples stays null otherwise.
            var entityKeys = new HashSet<Guid>((allKeyTuples ?? memoryKeyTuples)
                .SelectMany(x => StorageUtility.Yield(x.Connection, x.Connected)));

            args.SearchResultWithConnections = new LazyResult<ConnectionAndConnected<Guid>, ConnectionAndConnected<IItem>>(
                allKeyTuples ?? memoryKeyTuples,
                () =>
                {
                    var items = GetItems(storage, entityKeys).ToDictionary(x => x.EntityKey, x => x);

                    return (allKeyTuples ?? memoryKeyTuples)
                        .Select(x => new ConnectionAndConnected<IItem>(items[x.Connection], items[x.Connected]));
                },
                itemTuple =>
                {
                    // A tuple with a non-DbItem side maps back to null.
                    if (!(itemTuple.Connection is DbItem connection)
                        || !(itemTuple.Connected is DbItem connected)) return null;

                    return new ConnectionAndConnected<Guid>(connection.EntityKey, connected.EntityKey);
                });

            return true;
        }

        internal bool Search(DbStorage storage, IConnectionItemsArgs args)
        {
            var entityKeys = new HashSet<Guid>();

            // The cached relation graph is used only when both endpoints are cached; otherwise the
            // storage is asked.
            if (args.Item1 is DbItem item1
                && args.Item2 is DbItem item2
                && storage.IsInCache(item1.EntityKey)
                && storage.IsInCache(item2.EntityKey))
            {
                if (args.Direction.In(Method.Direction.Source, Method.Direction.Both))
                {
                    entityKeys.UnionWith(storage.ItemRelations
                                                .GetSources(item1.EntityKey, args.ConnectionTypes)
                                                .Where(i => storage.ItemRelations.GetSources(i)
                                                                   .Contains(item2.EntityKey)));
                }

                if (args.Direction.In(Method.Direction.Target, Method.Direction.Both))
                {
                    entityKeys.UnionWith(storage.ItemRelations
                                                .GetTargets(item1.EntityKey, args.ConnectionTypes)
                                                .Where(i => storage.ItemRelations.GetTargets(i)
                                                                   .Contains(item2.EntityKey)));
                }
            }
            else
            {
                entityKeys.UnionWith(SearchInStorage(storage, args));
            }

            args.SearchResult = new LazyEntityResult<IItem>(entityKeys, () => GetItems(storage, entityKeys));

            return true;
        }

        internal bool Search(DbStorage storage, IViaShapesConnectedItemsArgs args)
        {
            var entityKeys = new HashSet<Guid>();
            var additionalEntities = default(HashSet<Guid>);

            if (!SearchInMemory(storage, args, entityKeys))
            {
                entityKeys = SearchInStorage(storage, args, out additionalEntities).ToHashSet();
            }
            else if (args.Paging?.PageSize > 0)
            {
                // Storage paging is done by the storage itself. In-memory hits are paged here by
                // ordering on the Guid, so that pages come out the same each time. Example: page 2
                // with size 10 skips 10 keys. HasProbablyMorePages is only a guess and reports
                // true when a page is exactly full.
                entityKeys = entityKeys
                             .OrderBy(x => x)
                             .Skip(((int) args.Paging.Page - 1) * (int) args.Paging.PageSize)
                             .Take((int) args.Paging.PageSize)
                             .ToHashSet();

                args.Paging.HasProbablyMorePages = entityKeys.Count == args.Paging.PageSize;
            }

            args.SearchResult = new LazyEntityResult<IItem>(entityKeys, () =>
            {
                // additionalEntities stays null after an in-memory search, and CheckNull covers
                // that case.
                var allEntityKeys = entityKeys.Union((additionalEntities).CheckNull());

                return GetEntities(storage, allEntityKeys, (IEnumerable<string>)null, null, false)
                       .Where(x => entityKeys.Contains(x.EntityKey))
                       .OfType<IItem>();
            });

            return true;
        }

        internal bool SetEntities(IEnumerable<DbEntityAndChangeTypes> entities)
        {
            // Transient entities are never written. Only persistent ones reach the storage, and an
            // all-transient batch counts as success.
            entities = entities.CheckNull().Where(e => e.Entity.IsPersistent);
            if (entities.IsEmpty())
                return true;
            var storage = entities.First().Entity.DbStorage;
            return SetEntitiesToStorage(storage, entities);
        }

        internal bool SetEntity(DbEntity entity, ChangeTypes changeTypes)
        {
            return entity.DbStorage.Set(entity, changeTypes, (e, c) => SetEntitiesToStorage(entity.DbStorage, new DbEntityAndChangeTypes(e, c).YieldThis()));
        }

        internal bool SetFile(DbFile file, ChangeTypes changeTypes, bool setDataToo = false)
        {
            return file.DbStorage.Set(file, changeTypes, (f, c) => SetFileToStorage(f, setDataToo));
        }

        internal void SetLinksValueAttributes(DbStorage storage, ISetLinksValueAttributesCommand command)
        {
            SetLinksValueAttributesInStorage(storage, command);
        }

        internal void SetObject(DbStorage storage, Type objectType, string key, object o)
        {
            SetObjectToStorage(storage, objectType, key, o);
        }

        internal bool SetPermissions(DbStorage storage, EntityUserPermissions<IPrimaryKey> grantedPermissions, IEnumerable<IPrimaryKey> users)
        {
            var grantedEntityKeyPermissions = grantedPermissions?.ApplyKeyConverter(DbStorage.ConvertToEntityKey, storage.ConvertToPrimaryKey);
            var userKeys = users.CheckNull().Select(pk => DbStorage.ConvertToEntityKey(pk));
            return SetPermissionsToStorage(storage, grantedEntityKeyPermissions, userKeys);
        }

        internal void SetRelationAttributes(DbStorage storage, ISetRelationAttributeTypesCommand command)
        {
            SetRelationAttributesInStorage(storage, command);
        }

        internal void SetSearchableAttributes(DbStorage storage, ISetSearchableAttributesCommand command)
        {
            SetSearchableAttributesInStorage(storage, command);
        }

        internal bool UpdateHierarchy(DbStorage dbStorage, IEntity parent, IEntity child, string hierarchyName)
        {
            var dbParentEntity = parent as DbEntity;
            // A parent that is not a DbEntity is rejected, while a null parent is allowed and
            // means no parent.
            if (parent != null && dbParentEntity == null)
                return false;

            if (child is not DbEntity dbChildEntity)
                return false;
            // A parent and child from different storages are rejected.
            if (dbParentEntity != null && !dbParentEntity.DbStorage.Equals(dbChildEntity.DbStorage))
                return false;

            return UpdateHierarchyInStorage(dbStorage, dbParentEntity, dbChildEntity, hierarchyName);
        }

        internal bool UpdateHierarchyFromTransaction(DbStorage dbStorage, DbTransactionHierarchy hierarchy)
        {
            if (dbStorage == null || hierarchy == null)
                return false;

            return UpdateHierarchyFromTransactionInStorage(dbStorage, hierarchy);
        }

        internal void WithdrawAllSpecialPermissionsForEntities(DbStorage storage, IEnumerable<DbEntity> entities)
        {
            if (entities.IsEmpty())
                return;

            WithdrawAllSpecialPermissionsForEntitiesInStorage(storage, entities);
        }

        internal IEnumerable<IEntity> WithdrawAllSpecialPermissionsForUsers(DbStorage storage, IEnumerable<DbUser> users)
        {
            if (users.IsEmpty())
                return Enumerable.Empty<IEntity>();

            var entityKeys = WithdrawAllSpecialPermissionsForUsersInStorage(storage, users)
                             .Where(t => !string.IsNullOrWhiteSpace(t.Item2))
                             .Select(x => x.Item1);
            var transaction = storage.GetTransaction();
            return GetEntities(storage, entityKeys, null, transaction);
        }

        #endregion

        #region IPermanentSchemaManager Implementation

        /// <summary>
        /// The implementation of CreateStorage calls this method to actually setup the content and structure for the new storage.
        /// </summary>
        /// <param name="configuration">The new storage's configuration.</param>
        /// <returns>True, if the storage creation was successful.</returns>
        public abstract bool CreateDatabase(DbConfiguration configuration);

        /// <returns>
        /// Creates a new database hierarchy object to be used.
        /// </returns>
        /// <param name="storage">Necessary reference to understand the installation of the database and access it.</param>
        public abstract IStorageHierarchy CreateHierarchy(DbStorage storage);

        public abstract StorageConnectionStringBuilder CreateLocationConnectionStringBuilder(string connectionString);

        /// <summary>
        /// Counts the stored entities that match the attribute filter and the entity and type filters.
        /// </summary>
        public abstract int GetCount(DbStorage storage, ViewFilter attributeFilter, System.Globalization.CultureInfo culture, IEnumerable<Type> entityTypeFilter, IEnumerable<string> typeStringFilter);

        /// <returns>
        /// Returns the name of the database.
        /// </returns>
        public abstract string GetStorageName(DbStorage storage);

        /// <summary>
        /// Maintains the database.
        /// </summary>
        /// <param name="storage">The storage to maintain.</param>
        public abstract Task<bool> MaintainAsync(DbStorage storage);

        /// <returns>
        /// Returns the database schema version.
        /// </returns>
        public abstract int SchemaVersion { get; }

        #endregion
        #pragma warning restore IDE0060

        #endregion

        #region Class Abstract Methods

        protected bool IsInCache(DbStorage storage, Guid entityKey)
        {
            return storage.IsInCache(entityKey);
        }

        /// <param name="storage">The storage to add the permission redirects in.</param>
        /// <param name="slaveToMasterRedirects">The required map to define the redirects.</param>
        /// <returns>True, if the permission redirects could be added.</returns>
        protected abstract bool AddPermissionRedirectsInStorage(DbStorage storage, RedirectSlaveToMasters<Guid> slaveToMasterRedirects);

        /// <param name="storage">The storage where the permissions should be cleared in.</param>
        /// <param name="entities">The entities whose permissions should be cleared.</param>
        /// <returns>True if all the permissions of all users were cleared properly.</returns>
        protected abstract bool ClearPermissionsInStorage(DbStorage storage, IEnumerable<DbEntity> entities);

        /// <param name="storage">The storage where the permission should be copied in.</param>
        /// <param name="sourceUserKey">The source user of the copy operation.</param>
        /// <param name="targetUserKey">The destination user of the copy operation.</param>
        protected abstract void CopyPermissionsFromUserToUserInStorage(DbStorage storage, Guid sourceUserKey, Guid targetUserKey);

        /// <param name="entities">The instances of the entities that should be deleted.</param>
        /// <returns>The persistent keys of the deleted entities.</returns>
        protected abstract IEnumerable<Guid> DeleteFromStorage(IEnumerable<DbEntity> entities);

        /// <param name="storage">The storage where the object should be deleted from.</param>
        /// <param name="key">The key of the object that should be deleted.</param>
        protected abstract void DropObjectFromStorage(DbStorage storage, string key);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="getReferenceCount">The command object containing the requested entity keys and the managed results.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IGetReferenceCountArgs getReferenceCount);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="moveRenderedDiagramsToFiles">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IMoveRenderedDiagramsToFilesCommand moveRenderedDiagramsToFiles, out HashSet<Guid> changedEntities);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IRelateDefaultPermaLinksCommand args, out HashSet<Guid> changedEntities);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys and the old hierarchy names that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IRemoveParentKeyOnRootElementsCommand args, out Dictionary<Guid, string> changedEntities);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="updatePlainTextValueAndSetKeyWords">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        protected abstract void ExecuteInStorage(DbStorage dbStorage, IUpdatePlainTextValueAndSetKeyWords updatePlainTextValueAndSetKeyWords, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage storage, IConvertAttributeCommand args, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage storage, IConvertCultureCommand args, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage storage, ICopyAttributeCommand args, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage storage, IExecuteStoredProcedureCommand args, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage storage, IDropAttributeCommand args, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys and assigned hierarchy names that were affected by this change.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage storage, IAddMissingHierarchyOrphanedCommand args, out HashSet<Guid> changedEntities);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IGetOriginKeysArgs args);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IUpdatePlainTextValueCommand args);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IMyInfoCountArgs args);

        /// <param name="dbStorage">The source storage to run the command at.</param>
        /// <param name="args">The command issued.</param>
        /// <returns>True if the command succeeded.</returns>
        protected abstract bool ExecuteInStorage(DbStorage dbStorage, IGetStopwordsArgs args);

        /// <param name="dbStorage">The storage to look for the entities in.</param>
        /// <param name="entityKeys">
        /// The keys to look for in the storage.
        /// <para>This parameter is a non optional parameter and <see cref="originKeys"/> is optional.</para>
        /// </param>
        /// <param name="originKeys">
        /// The keys to look for in the storage.
        /// <para>This parameter is an optional parameter and <see cref="entityKeys"/> is non optional.</para>
        /// </param>
        /// <param name="additionalEntities">Other entities which are required to be loaded. This is not needed, if hierarcher object are loaded.</param>
        /// <param name="timeout">The waiting timeout if a database query is used.</param>
        /// <returns>The data objects representing the stored instance.</returns>
        protected abstract IEnumerable<DbEntity> GetEntitiesFromStorage(DbStorage dbStorage, IEnumerable<Guid> entityKeys, IEnumerable<string> originKeys, out List<DbEntity> additionalEntities, int? timeout = null);

        /// <summary>
        /// Returns the entity count without the transient ones.
        /// </summary>
        /// <inheritdoc cref="IStorageProvider.GetEntityCount" />
        protected abstract int GetEntityCountFromStorage(DbStorage storage);

        /// <param name="file">The object that desribes the file object.</param>
        /// <returns>The blob content of the file.</returns>
        protected abstract byte[] GetFileDataFromStorage(DbFile file);

        /// <param name="storage">The data storage to store the results.</param>
        /// <param name="objectType">The requested entity type.</param>
        /// <param name="key">The entity key.</param>
        /// <returns>The dynamic accessed data object (<see cref="StorageObject.Object"/>) based on the specified type.</returns>
        protected abstract IEnumerable<StorageObject> GetObjectsFromStorage(DbStorage storage, Type objectType, string key);

        /// <param name="storage">The data storage to process.</param>
        /// <param name="entities">The collection of slave object to lookup.</param>
        /// <returns>A collection of tuples that contain the slave and its redirecting master's keys.</returns>
        protected abstract IEnumerable<(Guid slave, Guid master)> GetPermissionRedirectsOfMasterFromStorage(DbStorage storage, IEnumerable<DbEntity> entities);

        /// <param name="storage">The storage to fetch the permissions from.</param>
        /// <param name="entity">The user entity to be fetched.</param>
        /// <param name="users">The user to get the permissions of.</param>
        /// <returns>The fetched user permissions.</returns>
        protected abstract UserPermissions<Guid> GetPermissionsFromStorage(DbStorage storage, DbEntity entity, IEnumerable<DbUser> users);

        /// <summary>
        /// Gets all the permissions recursively of a user. This also includes the permissions inherited from groups / roles and reverse ownerships.
        /// </summary>
        /// <param name="storage">The storage to fetch the permissions from.</param>
        /// <param name="user">The user to fetch the permissions of.</param>
        /// <returns>A collection of all permissions of a user.</returns>
        protected abstract IEnumerable<GetUserPermissionsResult> GetUserPermissionsFromStorage(DbStorage storage, DbUser user);

        /// <summary>
        /// Removes the permission redirects for a list of slaves.
        /// </summary>
        /// <param name="storage">The storage to remove the permission redirects in.</param>
        /// <param name="slaves">The slaves to remove.</param>
        protected abstract bool RemovePermissionRedirectsInStorage(DbStorage storage, IEnumerable<Guid> slaves);

        /// <param name="storage">The source storage to run the command at.</param>
        /// <param name="referencingEntityKeys">If given, the query is only done in these source entities.</param>
        /// <param name="referencingAttributeTypes">If given, the query is only done on these source attribute types.</param>
        /// <param name="originKeysToRemove">The target references that should be removed in the source document at the attribute types.</param>
        /// <param name="changedEntities">The entity keys that were affected by this search.</param>
        /// <returns>True if the search succeeded.</returns>
        protected abstract bool RemoveReferencesFromAttributesInStorage(DbStorage storage, IEnumerable<Guid> referencingEntityKeys, IEnumerable<string> referencingAttributeTypes, IEnumerable<string> originKeysToRemove, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="args">The command issued.</param>
        /// <param name="changedEntities">The entity keys that were affected by this search.</param>
        /// <returns>True if the search succeeded.</returns>
        protected abstract bool SearchInStorage(DbStorage storage, ISetPipesOnAttributes args, out HashSet<Guid> changedEntities);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="args">The command issued.</param>
        /// <returns>The entity keys that were affected by this command.</returns>
        protected abstract IEnumerable<Guid> SearchInStorage(DbStorage storage, IRemoveAllButOneParentRelationsArgs args);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="args">The query object.</param>
        /// <param name="edges">Returns the shapes that are just edges without codes.</param>
        /// <returns>The requested entity keys.</returns>
        protected abstract IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectedShapesArgs args, out HashSet<Guid> edges);

        /// <param name="storage">The storage.</param>
        /// <param name="args">The query object.</param>
        /// <param name="connections">Returns the collection of connections between the items.</param>
        /// <returns>The requested entity keys of the connected items.</returns>
        protected abstract IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectedItemsArgs args, out HashSet<Guid> connections);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="args">The query object.</param>
        /// <param name="connectionsAndTheirConnectedItems">Returns the mapping lists for connections and their source and target objects.</param>
        /// <returns>The requested entity keys of the source and target objects.</returns>
        protected abstract IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectionAndConnectedItemsArgs args, out HashSet<ConnectionAndConnected<Guid>> connectionsAndTheirConnectedItems);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="args">The query object.</param>
        /// <returns>The requested entity keys.</returns>
        protected abstract IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectionItemsArgs args);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="args">The query object.</param>
        /// <param name="additionalEntities">Returns the additionally loaded entities as they are needed to model the query reply.</param>
        /// <returns>The requested entity keys.</returns>
        protected abstract IEnumerable<Guid> SearchInStorage(DbStorage storage, IViaShapesConnectedItemsArgs args, out HashSet<Guid> additionalEntities);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="groupArgs">The search query to run within the storage.</param>
        /// <returns>The requested result.</returns>
        protected abstract IEnumerable<Tuple<object, int>> SearchInStorage(DbStorage storage, IGroupArgs groupArgs);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="searchArgs">The search query to run within the storage.</param>
        /// <param name="additionalEntities">The other entities (shapes etc.) that are needed to model the output <paramref name="searchArgs"/>.</param>
        /// <returns>The (entity key, origin key) tuple result which can then be requested from a storage straightforward.</returns>
        protected abstract IEnumerable<Tuple<Guid, string>> SearchInStorage(DbStorage storage, ISearchArgs searchArgs, out IDictionary<Guid, string> additionalEntities);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="customSearchArgs">The search query to run within the storage.</param>
        /// <returns>The (entity key, origin key) tuple result which can then be requested from a storage straightforward.</returns>
        protected abstract IEnumerable<Tuple<Guid, string>> SearchInStorage(DbStorage storage, ICustomSearchArgs customSearchArgs);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="viewArgs">The search query to run within the storage.</param>
        /// <param name="additionalEntities">The other entities (shapes etc.) that are needed to model the output <paramref name="viewArgs"/>.</param>
        /// <param name="totalCount">Assigned with the total count of found entities if paging is given.</param>
        /// <returns>The (entity key, origin key) tuple result which can then be requested from a storage straightforward.</returns>
        protected abstract IEnumerable<Tuple<Guid, string>> SearchInStorage(DbStorage storage, IViewArgs viewArgs, out IDictionary<Guid, string> additionalEntities, out int totalCount);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="findArgs">The search query to run within the storage.</param>
        /// <param name="additionalEntities">The other entities (shapes etc.) that are needed to model the output <paramref name="findArgs"/>.</param>
        /// <param name="totalCount">Assigned with the total count of found entities if paging is given.</param>
        /// <returns>The (entity key, origin key) tuple result which can then be requested from a storage straightforward.</returns>
        protected abstract IEnumerable<Tuple<Guid, string>> SearchInStorage(DbStorage storage, IFindArgs findArgs, out IDictionary<Guid, string> additionalEntities, out int totalCount);

        /// <param name="storage">The source storage to search at.</param>
        /// <param name="linkedToFileArgs">The search query to run within the storage.</param>
        /// <returns>The (entity key, origin key) tuple result which can then be requested from a storage straightforward.</returns>
        protected abstract IEnumerable<(Guid, string)> SearchInStorage(DbStorage storage, ILinkedToFileArgs linkedToFileArgs);

        /// <summary>
        /// Saves all given entities to the storage.
        /// </summary>
        /// <param name="storage">The storage the entities should be saved to.</param>
        /// <param name="entities">The entities to save and how they should be saved.</param>
        /// <returns>True if all entities have been saved successfully.</returns>
        protected abstract bool SetEntitiesToStorage(DbStorage storage, IEnumerable<DbEntityAndChangeTypes> entities);

        /// <param name="file">The object that desribes the file object.</param>
        /// <returns>True if the operation succeeds.</returns>
        protected abstract bool SetFileDataToStorage(DbFile file);

        /// <param name="file">The DB file object.</param>
        /// <param name="setDataToo">The boolean to indicate whether the binary data within the file should be written to storage too.</param>
        /// <returns>True if the operation succeeded.</returns>
        protected abstract bool SetFileToStorage(DbFile file, bool setDataToo);

        /// <param name="storage">The same storage to save the results to.</param>
        /// <param name="command">The command that specifies search options and results.</param>
        protected abstract void SetLinksValueAttributesInStorage(DbStorage storage, ISetLinksValueAttributesCommand command);

        /// <param name="storage">The data storage to store the results.</param>
        /// <param name="objectType">The requested entity type.</param>
        /// <param name="key">The entity key.</param>
        /// <param name="o">The dynamic accessed data object (<see cref="StorageObject.Object"/>) based on the specified type.</param>
        protected abstract void SetObjectToStorage(DbStorage storage, Type objectType, string key, object o);

        /// <summary>
        /// Replaces the permissions of users.
        /// </summary>
        /// <param name="storage">The storage where the permissions should be replaced in.</param>
        /// <param name="grantedPermissions">The entity and the users whose permissions should be replaced.</param>
        /// <param name="users">The users that should receive the new permissions.</param>
        /// <returns>True if the operation succeeds.</returns>
        protected abstract bool SetPermissionsToStorage(DbStorage storage, EntityUserPermissions<Guid> grantedPermissions, IEnumerable<Guid> users);

        /// <param name="storage">The same storage to save the results to.</param>
        /// <param name="command">The command that specifies relations attribute types and their values, unique identifiers.</param>
        protected abstract void SetRelationAttributesInStorage(DbStorage storage, ISetRelationAttributeTypesCommand command);

        /// <param name="storage">The same storage to save the results to.</param>
        /// <param name="command">The command that specifies search options and results.</param>
        protected abstract void SetSearchableAttributesInStorage(DbStorage storage, ISetSearchableAttributesCommand command);

        /// <param name="dbStorage">The storage to run the hierarchy change in storage transaction.</param>
        /// <param name="hierarchy">The transaction description object in storage to run.</param>
        /// <returns>True if the change operation succeeded.</returns>
        protected abstract bool UpdateHierarchyFromTransactionInStorage(DbStorage dbStorage, DbTransactionHierarchy hierarchy);

        /// <param name="storage">The destination storage to store the hierarchy.</param>
        /// <param name="parent">The DbEntity to serve as new parent in a hierarchy.</param>
        /// <param name="child">The DbEntity to attach to the parent in a hierarchy.</param>
        /// <param name="hierarchyName">The name of the hierarchy in which the update operation should take place.</param>
        /// <returns>True if the update operation succeeds.</returns>
        protected abstract bool UpdateHierarchyInStorage(DbStorage storage, DbEntity parent, DbEntity child, string hierarchyName);

        /// <param name="dbStorage">The origin of the given entities.</param>
        /// <param name="entities">The entities from which the compounds of the permissions should be removed.</param>
        protected abstract void WithdrawAllSpecialPermissionsForEntitiesInStorage(DbStorage dbStorage, IEnumerable<DbEntity> entities);

        /// <param name="dbStorage">The storage to remove the permissions from.</param>
        /// <param name="users">The users to remove the permissions of.</param>
        protected abstract IEnumerable<(Guid, string)> WithdrawAllSpecialPermissionsForUsersInStorage(DbStorage dbStorage, IEnumerable<DbUser> users);

        #endregion

        #region Helpers

        /// <summary>
        /// Adds results until the set holds limit entries and returns true when the limit was hit,
        /// which tells the caller to stop searching further directions. A limit of zero or less
        /// means no limit, and then it always returns false. Example: limit 3 with 2 entries
        /// already held and 4 new results adds 1 and returns true.
        /// </summary>
        private static bool AddSearchInMemoryResults<T>(HashSet<T> results, IEnumerable<T> newResults, int limit)
        {
            foreach (var result in newResults)
            {
                if (limit > 0
                    && results.Count >= limit)
                    return true;

                results.Add(result);
            }

            return false;
        }

        /// <summary>
        /// Answers the query from the cached relation graph only when every connection item is in
        /// the cache. A false return means the result would be incomplete, and the caller must fall
        /// back to the storage search.
        /// </summary>
        private static bool SearchInMemory(DbStorage storage,
                                           IConnectionAndConnectedItemsArgs args,
                                           HashSet<ConnectionAndConnected<Guid>> connectionKeysAndTheirConnectedItemKeys)
        {
            if (args.Item is not DbItem item)
                return false;

            var itemKey = item.EntityKey;
            if (!storage.IsInCache(itemKey))
                return false;

            if (args.Direction.In(Method.Direction.Source, Method.Direction.Both))
            {
                var sources = storage.ItemRelations.GetSources(itemKey, args.ConnectionTypes);
                if (sources.Any(x => !storage.IsInCache(x)))
                    return false;

                if (AddSearchInMemoryResults(
                    connectionKeysAndTheirConnectedItemKeys,
                    sources
                        .SelectMany(x => storage.ItemRelations
                                                .GetSources(x, args.ConnectedTypes)
                                                .Select(y => new ConnectionAndConnected<Guid>(x, y))),
                    args.Limit))
                    return true;
            }

            if (args.Direction.In(Method.Direction.Target, Method.Direction.Both))
            {
                var targets = storage.ItemRelations.GetTargets(itemKey, args.ConnectionTypes);
                if (targets.Any(x => !storage.IsInCache(x)))
                    return false;
                AddSearchInMemoryResults(
                    connectionKeysAndTheirConnectedItemKeys,
                    targets
                        .SelectMany(x => storage.ItemRelations
                                                .GetTargets(x, args.ConnectedTypes)
                                                .Select(y => new ConnectionAndConnected<Guid>(x, y))),
                    args.Limit);
                // Returns true even when the limit was not reached, since the backward pass is the
                // last direction to be searched.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Same rule as the connection-and-connected search: it returns false as soon as any
        /// connection on the path is missing from the cache, so that a partial in-memory answer is
        /// never used.
        /// </summary>
        private static bool SearchInMemory(DbStorage storage, IConnectedItemsArgs args, HashSet<Guid> entityKeys)
        {
            if (args.Item is not DbItem item)
                return false;

            var itemKey = item.EntityKey;
            if (!storage.IsInCache(itemKey))
                return false;

            if (args.Direction.In(Method.Direction.Source, Method.Direction.Both))
            {
                var sources = storage.ItemRelations.GetSources(itemKey, args.ConnectionTypes);
                if (sources.Any(x => !storage.IsInCache(x)))
                    return false;

                if (AddSearchInMemoryResults(entityKeys, sources.SelectMany(s => storage.ItemRelations.GetSources(s, args.ConnectedTypes)), args.Limit))
                    return true;
            }

            if (args.Direction.In(Method.Direction.Target, Method.Direction.Both))
            {
                var targets = storage.ItemRelations.GetTargets(itemKey, args.ConnectionTypes);
                if (targets.Any(x => !storage.IsInCache(x)))
                    return false;

                AddSearchInMemoryResults(entityKeys, targets.SelectMany(s => storage.ItemRelations.GetTargets(s, args.ConnectedTypes)), args.Limit);
                return true;
            }

            return true;
        }

        /// <summary>
        /// In-memory search goes item, then its shapes, then connection shapes and their items,
        /// then connected shapes and their items. Every hop must be cached and every connection or
        /// connected shape must belong to an item; otherwise it returns false and the storage is
        /// queried instead.
        /// </summary>
        private static bool SearchInMemory(DbStorage storage,
                                           IViaShapesConnectedItemsArgs args,
                                           HashSet<Guid> entityKeys)
        {
            var items = args.Items.OfType<DbItem>();
            if (items.IsEmpty() || items.Any(i => !storage.IsInCache(i.EntityKey)))
                return false;

            var connectionShapeOrItemTypes = args.ConnectionShapeOrItemTypes.ToHashSet();
            var connectedShapeOrItemTypes = args.ConnectedShapeOrItemTypes.ToHashSet();

            var relatedShapeKeys = items
                                   .SelectMany(i =>
                                                   storage.ItemShapes
                                                          .GetRelatedEntities(i.EntityKey, null)
                                                          .Select(x => (ItemKey: i.EntityKey, ShapeKey: x)))
                                   .ToList();
            // Any uncached shape means the cached relations may be incomplete.
            if (relatedShapeKeys.Any(x => !storage.IsInCache(x.ShapeKey))) // Not all shapes are in cache? Stop here!
                return false;

            if (args.Direction.In(Method.Direction.Source, Method.Direction.Both))
            {
                var connectionKeys = relatedShapeKeys
                                     .SelectMany(s =>
                                                     storage.ShapeRelations
                                                            .GetSources(s.ShapeKey, null)
                                                            .Select(x => (ConnectionShape: x, ConnectionItem: storage.ItemShapes.GetSingle(x))))
                                     .Where(x =>
                                                !x.ConnectionItem.HasValue
                                                || connectionShapeOrItemTypes.IsEmpty()
                                                || storage.IsEntityOfType(x.ConnectionItem.Value, connectionShapeOrItemTypes)
                                                || storage.IsEntityOfType(x.ConnectionShape, connectionShapeOrItemTypes))
                                     .ToList();

                // Skip, if not all related connection entities are in cache.
                if (connectionKeys.Any(x => !x.ConnectionItem.HasValue || !storage.IsInCache(x.ConnectionShape) || !storage.IsInCache(x.ConnectionItem.Value)))
                    return false;

                // Query all connected shapes.
                var connectedKeys = connectionKeys
                                    .SelectMany(s =>
                                                    storage.ShapeRelations
                                                           .GetSources(s.ConnectionShape, null)
                                                           .Select(x => (Shape: x, Item: storage.ItemShapes.GetSingle(x)))
                                                           .Where(x =>
                                                                      !x.Item.HasValue
                                                                      || connectedShapeOrItemTypes.IsEmpty()
                                                                      || storage.IsEntityOfType(x.Item.Value, connectedShapeOrItemTypes)
                                                                      || storage.IsEntityOfType(x.Shape, connectedShapeOrItemTypes))
                                    )
                                    .ToList();

                // Skip, if not all related connection entities are in cache.
                if (connectedKeys.Any(x => !x.Item.HasValue || !storage.IsInCache(x.Shape) || !storage.IsInCache(x.Item.Value)))
                    return false;

                // Only the item keys are returned, not the shape keys.
                entityKeys.UnionWith(connectedKeys.Where(x => x.Item.HasValue).Select(x => x.Item.Value));
            }

            if (args.Direction.In(Method.Direction.Target, Method.Direction.Both))
            {
                var connectionKeys = relatedShapeKeys
                                     .SelectMany(s =>
                                                     storage.ShapeRelations
                                                            .GetTargets(s.ShapeKey, null)
                                                            .Select(x => (ConnectionShape: x, ConnectionItem: storage.ItemShapes.GetSingle(x)))
                                                            .Where(x =>
                                                                       !x.ConnectionItem.HasValue
                                                                       || connectionShapeOrItemTypes.IsEmpty()
                                                                       || storage.IsEntityOfType(x.ConnectionItem.Value, connectionShapeOrItemTypes)
                                                                       || storage.IsEntityOfType(x.ConnectionShape, connectionShapeOrItemTypes)))
                                     .ToList();

                // Skip, if not all related connection entities are in cache.
                if (connectionKeys.Any(x => !x.ConnectionItem.HasValue || !storage.IsInCache(x.ConnectionShape) || !storage.IsInCache(x.ConnectionItem.Value)))
                    return false;

                // Query all connected shapes.
                var connectedKeys = connectionKeys
                                    .SelectMany(s =>
                                                    storage.ShapeRelations
                                                           .GetTargets(s.ConnectionShape, null)
                                                           .Select(x => (Shape: x, Item: storage.ItemShapes.GetSingle(x)))
                                                           .Where(x =>
                                                                      !x.Item.HasValue
                                                                      || connectedShapeOrItemTypes.IsEmpty()
                                                                      || storage.IsEntityOfType(x.Item.Value, connectedShapeOrItemTypes)
                                                                      || storage.IsEntityOfType(x.Shape, connectedShapeOrItemTypes))
                                    )
                                    .ToList();

                // Skip, if not all related connection entities are in cache.
                if (connectedKeys.Any(x => !x.Item.HasValue || !storage.IsInCache(x.Shape) || !storage.IsInCache(x.Item.Value)))
                    return false;

                entityKeys.UnionWith(connectedKeys.Where(x => x.Item.HasValue).Select(x => x.Item.Value));
            }

            return true;
        }

        /// <summary>
        /// The shape-level counterpart of the connected-items search: edges first, then the shapes
        /// at their other ends, with the same all-cached rule and the same limit handling.
        /// </summary>
        private static bool SearchInMemory(DbStorage storage, IConnectedShapesArgs args, HashSet<Guid> entityKeys)
        {
            if (args.Shape is not DbShape shape)
                return false;

            var shapeKey = shape.EntityKey;
            if (!storage.IsInCache(shapeKey))
                return false;

            if (args.Direction.In(Method.Direction.Source, Method.Direction.Both))
            {
                var sources = storage.ShapeRelations.GetSources(shapeKey, args.EdgeTypes);
                if (sources.Any(x => !storage.IsInCache(x)))
                    return false;

                if (AddSearchInMemoryResults(entityKeys, sources.SelectMany(s => storage.ShapeRelations.GetSources(s, args.ShapeTypes)), args.Limit))
                    return true;
            }

            if (args.Direction.In(Method.Direction.Target, Method.Direction.Both))
            {
                var targets = storage.ShapeRelations.GetTargets(shapeKey, args.EdgeTypes);
                if (targets.Any(x => !storage.IsInCache(x)))
                    return false;

                AddSearchInMemoryResults(entityKeys, targets.SelectMany(s => storage.ShapeRelations.GetTargets(s, args.ShapeTypes)), args.Limit);
                return true;
            }

            return true;
        }

        private IEnumerable<DbEntity> ExpandForDelete(DbEntity entity)
        {
            return ExpandForDelete(entity.YieldThis());
        }
        /// <summary>
        /// Yields the dependants of each entity before the entity itself, so a diagram's shapes, an
        /// item's shapes and the connection items touching an item come first and are removed
        /// before what they hang on. The recursion can yield the same entity more than once, so
        /// Delete de-duplicates by primary key.
        /// </summary>
        private IEnumerable<DbEntity> ExpandForDelete(IEnumerable<DbEntity> entities)
        {
            // A null sequence yields nothing, so Delete then sees an empty list and returns at
            // once.
            if (entities == null)
                yield break;
            // Return all concurrent entities.
            foreach (var diagram in entities.OfType<DbDiagram>())
            {
                foreach (var entity in diagram.GetShapes().OfType<DbShape>().SelectMany(s => ExpandForDelete(s)))
                {
                    yield return entity;
                }
            }
            foreach (var item in entities.OfType<DbItem>())
            {
                foreach (var entity in item.GetShapes().OfType<DbShape>().SelectMany(s => ExpandForDelete(s)))
                {
                    yield return entity;
                }
                // Only connection items among the sources and targets are expanded, because a
                // connection cannot exist without the item it joins; ordinary neighbouring items
                // are left alone.
                foreach (var entity in item.GetSourceItems().Where(i => i.Kind == ItemKind.CXN).OfType<DbItem>().SelectMany(i => ExpandForDelete(i)))
                {
                    yield return entity;
                }
                foreach (var entity in item.GetTargetItems().Where(i => i.Kind == ItemKind.CXN).OfType<DbItem>().SelectMany(i => ExpandForDelete(i)))
                {
                    yield return entity;
                }
            }
            // The requested entities come last, after all of their dependants.
            foreach (var entity in entities)
            {
                yield return entity;
            }
        }

        /// <summary>
        /// Loads the union of original and additional keys so related entities arrive in one query,
        /// skipping keys the storage reports as deleted (an unknown state counts as not deleted),
        /// then keeps only entities whose key is among the original ones. Example: original {A, B},
        /// additional {S}, S deleted, so only A and B are loaded and returned.
        /// </summary>
        private IEnumerable<DbEntity> GetEntities(
            DbStorage storage,
            IEnumerable<Guid> originallyFoundEntities,
            IEnumerable<Guid> additionallyFoundEntities,
            DbTransaction transaction,
            bool lazy)
        {
            // Restore the found entities to a collection of Evvitor entity objects.
            return GetEntities(storage, originallyFoundEntities.Union(additionallyFoundEntities).Where(x => !storage.IsDeleted(x).GetValueOrDefault()), (IEnumerable<string>)null, transaction, lazy)
                // Filter the results to the original results, since we may have got more than requested.
                .Where(x => originallyFoundEntities.Contains(x.EntityKey));
        }

        #endregion
    }
}
