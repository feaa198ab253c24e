/*
 * Reads entities, file contents, stored objects and permission data from SQL Server through stored
 * procedures, most of them given a tenant taken from the storage configuration. Entity loading
 * runs in stages: keys and their type names are selected first, then the data shared by all
 * entities, then type-specific data for six entity types fetched in parallel. All stages write
 * into the same two dictionaries. The other methods build a SqlCommand, attach scalar or
 * table-valued parameters, and hand it to ExecuteReader, ExecuteScalar or ExecuteNonQuery, with a
 * row mapper where rows are read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;

namespace Evvitor.Plugin.DatabaseStorage
{
    /// <summary>
    /// Storage provider for sql server databases
    /// </summary>
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <inheritdoc />
        protected override IEnumerable<DbEntity> GetEntitiesFromStorage(DbStorage dbStorage, IEnumerable<Guid> entityKeys, IEnumerable<string> originKeys, out List<DbEntity> additionalEntities, int? timeout = null)
        {
            // Both dictionaries map an entity key to its creation information; every select step
            // below receives both and fills them, and the entities are only built from them at the
            // end.
            Dictionary<Guid, DbEntityCreationInformation> result = new Dictionary<Guid, DbEntityCreationInformation>();
            Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict = new Dictionary<Guid, DbEntityCreationInformation>();

            string tenant = GetTenant(dbStorage.Configuration);

            // Converting to sets drops duplicate keys, so each requested key reaches the queries
            // once.
            HashSet<Guid> entityKeysSet = entityKeys.ToHashSet<Guid>();
            HashSet<string> originKeysSet = originKeys.ToHashSet();

            // Returns entity key to type name for the entities found; ToLookup then groups the
            // keys by type name, and indexing the lookup with a type that has no keys yields an
            // empty sequence rather than throwing.
            Dictionary<Guid, string> selectedEntityTypes = SelectEntitiesKeys(dbStorage, entityKeysSet, originKeysSet, timeout, result, additionalEntitiesDict, tenant);
            var entityKeyForType = selectedEntityTypes.ToLookup(kvp => kvp.Value, kvp => kvp.Key);

            // Loads the common entity data for every selected key before the type-specific queries
            // start, and also passes the original key sets as a tuple.
            SelectEntitiesEntity(selectedEntityTypes.Keys, dbStorage, timeout, result, additionalEntitiesDict, tenant, (entityKeysSet, originKeysSet));

            // The six queries run concurrently and WaitAll blocks until all have finished,
            // rethrowing any failure wrapped in an AggregateException; the type strings must match
            // the names returned by SelectEntitiesKeys, and keys of any other type get no
            // type-specific query.
            Task.WaitAll(new List<Task>
            {
                Task.Factory.StartNew(() => SelectEntitiesForItems(entityKeyForType["IItem"], dbStorage, timeout, result, additionalEntitiesDict, tenant)),
                Task.Factory.StartNew(() => SelectEntitiesForShapes(entityKeyForType["IShape"], dbStorage, timeout, result, additionalEntitiesDict, tenant)),
                Task.Factory.StartNew(() => SelectEntitiesForDiagrams(entityKeyForType["IDiagram"], dbStorage, timeout, result, additionalEntitiesDict, tenant)),
                Task.Factory.StartNew(() => SelectEntitiesForUsers(entityKeyForType["IUser"], dbStorage, timeout, result, additionalEntitiesDict, tenant)),
                Task.Factory.StartNew(() => SelectEntitiesForUserGroups(entityKeyForType["IUserGroup"], dbStorage, timeout, result, additionalEntitiesDict, tenant)),
                Task.Factory.StartNew(() => SelectEntitiesForFiles(entityKeyForType["IFile"], dbStorage, timeout, result, additionalEntitiesDict, tenant, (entityKeysSet, originKeysSet)))
            }.ToArray());

            // Additional entities for which CreateEntity returns null are dropped, while the main
            // result is not filtered and is returned as a deferred query, so CreateEntity runs
            // only when the caller enumerates it, and again on each enumeration.
            additionalEntities = additionalEntitiesDict.Values.Select(ci => CreateEntity(dbStorage, ci)).ExcludeNullValues().ToList();
            return result.Values.Select(ci => CreateEntity(dbStorage, ci));
        }

        /// <inheritdoc />
        protected override int GetEntityCountFromStorage(DbStorage storage)
        {
            // A null storage is rejected with a ParameterException before the configuration is
            // read.
            if (storage == null) throw new ParameterException(nameof(storage), nameof(GetEntityCountFromStorage));
            string tenant = GetTenant(storage.Configuration);

            // Runs the GetEntityCount stored procedure and returns its scalar result as an int.
            return ExecuteScalar<int>(storage, "GetEntityCount", command =>
            {
                command.CommandType = CommandType.StoredProcedure;
            }, -1);
        }

        /// <inheritdoc />
        protected override byte[] GetFileDataFromStorage(DbFile file)
        {
            // The first column of the first row returned by GetFileData, looked up by the file's
            // entity key, is returned as the raw file bytes.
            return ExecuteScalar<byte[]>(file.DbStorage, "GetFileData", cmd =>
                AddStructParameter(cmd, "@entityKey", file.EntityKey)
            );
        }

        /// <inheritdoc />
        protected override IEnumerable<StorageObject> GetObjectsFromStorage(DbStorage storage, Type objectType, string key)
        {
            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand cmd = new SqlCommand("evvitor.SelectObjects"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // The prefix passed to the procedure is built by StorageUtility.TypeKey from the
                // storage, the requested type and the key.
                AddClassParameter(cmd, "@keyPrefix", StorageUtility.TypeKey(storage, objectType, key));
                AddClassParameter(cmd, "@tenant", tenant);
                return ExecuteReader(storage, cmd, r =>
                {
                    string objKey = Get<string>(r, nameof(StorageObject.Key));
                    string dataType = Get<string>(r, "DataType");
                    string value = Get<string>(r, "Value");
                    try
                    {
                        // TryDeserialize reports the type it resolved, and that type, not
                        // objectType, is the one passed to UntypeKey to turn the stored key back
                        // into the object's key.
                        object obj = storage.TryDeserialize(dataType, value, out var type);

                        return new Evvitor.Base.Framework.StorageObject(type, StorageUtility.UntypeKey(storage, type, objKey), obj);
                    }
                    catch (Exception)
                    {
                        // deserialize failed, ignore
                        return null;
                    }
                }).ExcludeNullValues();
            }
        }

        /// <inheritdoc />
        protected override IEnumerable<(Guid slave, Guid master)> GetPermissionRedirectsOfMasterFromStorage(DbStorage storage, IEnumerable<DbEntity> entities)
        {
            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand cmd = new SqlCommand("evvitor.GetPermissionRedirects"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Uses the configured permission timeout instead of the default command timeout.
                cmd.CommandTimeout = _permissionTimeout.Value;
                AddClassParameter(cmd, "@tenant", tenant);
                AddStructuredParameter(cmd, "@entityKeys", new GuidsMapper(entities.Select(e => e.EntityKey)));

                // The procedure returns the master key in column 0 and the slave key in column 1,
                // so the tuple swaps them into (slave, master) order.
                return ExecuteReader(storage, cmd, r => (r.GetGuid(1), r.GetGuid(0)));
            }
        }

        /// <inheritdoc />
        protected override UserPermissions<Guid> GetPermissionsFromStorage(DbStorage storage, DbEntity entity, IEnumerable<DbUser> users)
        {
            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand cmd = new SqlCommand("evvitor.GetPermissions"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 300;

                AddClassParameter(cmd, "@tenant", tenant);
                AddStructParameter(cmd, "@entityKey", entity.EntityKey);
                AddStructuredParameter(cmd, "@userKeys", new GuidsMapper(users.Select(u => u.EntityKey)));

                // Every permission type except None is read, each from its own boolean column
                // named by GetPermissionTypeColumnName.
                PermissionType[] permissionTypes = PermissionTypeInfo.AllPermissionTypes.Where(pt => pt != PermissionType.None).ToArray();
                UserPermissions<Guid> result = UserPermissions<Guid>.Create(true);

                // The mapper records each row's permissions in result as a side effect and returns
                // null; IsEmpty only tells whether any row came back, and with no rows the method
                // returns null instead of an empty UserPermissions.
                if (ExecuteReader(storage, cmd, object (r) =>
                    {
                        Guid userKey = Get<Guid>(r, "UserKey");
                        PermissionsHolder permissions = new();

                        foreach (PermissionType permissionType in permissionTypes)
                        {
                            permissions.SetPermitted(permissionType, Get<bool>(r, GetPermissionTypeColumnName(permissionType)));
                        }

                        result.SetPermissions(userKey, permissions);

                        return null;
                    }).IsEmpty())
                {
                    return null;
                }

                return result;
            }
        }

        /// <inheritdoc />
        protected override IEnumerable<GetUserPermissionsResult> GetUserPermissionsFromStorage(DbStorage storage, DbUser user)
        {
            // A null user or a user without a primary key yields an empty sequence without
            // querying the database.
            if (user?.PrimaryKey == null) return Enumerable.Empty<GetUserPermissionsResult>();

            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand cmd = new SqlCommand("evvitor.GetUserPermissions"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandTimeout = 300;

                AddClassParameter(cmd, "@tenant", tenant);
                AddStructParameter(cmd, "@userKey", user.EntityKey);

                IReadOnlyList<PermissionType> permissionTypes = PermissionTypeInfo.AllPermissionTypesExceptNone;

                return ExecuteReader(storage, cmd, r =>
                {
                    // Each row gets its own UserPermissions holding only this user's permissions
                    // on that row's entity, keyed by the user's primary key.
                    UserPermissions<IPrimaryKey> permissions = UserPermissions<IPrimaryKey>.Create(true);

                    Guid key = Get<Guid>(r, nameof(GetUserPermissionsResult.EntityKey));
                    string type = Get<string>(r, nameof(GetUserPermissionsResult.EntityType));

                    PermissionsHolder perms = new();

                    foreach (PermissionType permissionType in permissionTypes)
                    {
                        perms.SetPermitted(permissionType, Get<bool>(r, GetPermissionTypeColumnName(permissionType)));
                    }

                    permissions.SetPermissions(user.PrimaryKey, perms);

                    return new GetUserPermissionsResult
                        {EntityKey = key, EntityType = type, Permissions = permissions};
                });
            }
        }

        /// <inheritdoc />
        protected override bool RemovePermissionRedirectsInStorage(DbStorage storage, IEnumerable<Guid> slaves)
        {
            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand cmd = new SqlCommand("evvitor.RemovePermissionRedirects"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // This timeout is overwritten a few lines below, so the value that counts is the
                // one computed from the number of slaves.
                cmd.CommandTimeout = _permissionTimeout.Value; // seconds
                AddClassParameter(cmd, "@tenant", tenant);
                AddStructuredParameter(cmd, "@requestKeys", new GuidsMapper(slaves));
                // One second per ten slaves with a floor of 120 seconds; for example, 5000 slaves
                // give 500 seconds and 600 slaves give 120.
                int timeout = Math.Max(slaves.Count() / 10, 120);
                cmd.CommandTimeout = timeout;

                ExecuteNonQuery(storage, cmd);
            }

            // Returns true whenever ExecuteNonQuery returns; no row count is checked.
            return true;
        }

        /// <inheritdoc />
        protected override bool RemoveReferencesFromAttributesInStorage(DbStorage storage, IEnumerable<Guid> referencingEntityKeys, IEnumerable<string> referencingAttributeTypes, IEnumerable<string> originKeysToRemove, out HashSet<Guid> changedEntities)
        {
            string tenant = GetTenant(storage.Configuration);

            using (SqlCommand cmd = new SqlCommand("evvitor.RemoveReferencesFromAttributes"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                AddClassParameter(cmd, "@tenant", tenant);
                AddStructuredParameter(cmd, "@entityKeys", new GuidsMapper(referencingEntityKeys));
                AddStructuredParameter(cmd, "@attributeTypes", new StringsMapper(referencingAttributeTypes));
                AddStructuredParameter(cmd, "@toBeRemoved", new StringsMapper(originKeysToRemove));
                // Allows 50 seconds per pair of entity and origin key with a floor of 120 seconds;
                // for example, 3 entities and 2 origin keys give 300 seconds, and 1 and 1 give
                // 120.
                cmd.CommandTimeout = Math.Max(120, referencingEntityKeys.Count() * originKeysToRemove.Count() * 50);
                // Each returned Value is the key of an entity whose attributes changed; the
                // HashSet collapses duplicate keys.
                changedEntities = ExecuteReader(storage, cmd, r => Get<Guid>(r, "Value")).ExcludeNullValues().ToHashSet();
                return true;
            }
        }

        /// <inheritdoc />
        protected override bool SearchInStorage(DbStorage storage, ISetPipesOnAttributes args, out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(storage.Configuration);
            // Runs PadAttributes with the pad string "||" over the given attribute types, allowing
            // up to an hour (3600 seconds) for the command.
            using var cmd = new SqlCommand("evvitor.PadAttributes");
            cmd.CommandType = CommandType.StoredProcedure;
            AddClassParameter(cmd, "@tenant", tenant);
            AddStructuredParameter(cmd, "@attributeTypes", new StringsMapper(args.AttributeTypes));
            AddClassParameter(cmd, "@padString", "||");
            cmd.CommandTimeout = 3600;
            // The keys of the changed entities are collected, and their count is written back to
            // args through IDbStorageCommand, so an args object that does not implement that
            // interface causes an InvalidCastException after the procedure has already run.
            changedEntities = ExecuteReader(storage, cmd, r => Get<Guid>(r, "Value")).ExcludeNullValues()
                .ToHashSet();
            ((IDbStorageCommand)args).ChangedEntitiesCount = changedEntities.Count;
            return true;
        }
    }
}
