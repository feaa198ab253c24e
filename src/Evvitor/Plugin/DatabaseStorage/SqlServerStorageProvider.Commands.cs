/*
 * Turns the provider's maintenance operations into calls to SQL Server stored procedures, and
 * includes a static helper that builds connection-string builders. Every override reads the tenant
 * from the storage configuration and creates a StoredProcedure SqlCommand whose first parameter is
 * @tenant. It then adds scalar parameters, or table-valued parameters wrapped in mapper objects,
 * and usually sets a long timeout. The command is run through the shared ExecuteNonQuery or
 * ExecuteReader helpers, together with the storage. The ExecuteInStorage variants collect the keys
 * the procedure returns and write their count back into the command object. DeleteFromStorage
 * differs: it opens its own connection inside an impersonation scope, using the storage of the
 * first entity it is given.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

#endregion Using Directives

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        #region Internals

        #region SharedPool

        internal static SqlConnectionStringBuilder GetSqlConnectionStringBuilder(string server, string user,
            string password, string db)
        {
            // The connect timeout is 10 seconds, and MultipleActiveResultSets is turned on so that
            // one connection can keep more than one open reader.
            var cnn = new SqlConnectionStringBuilder{ ConnectTimeout = 10, MultipleActiveResultSets = true, ApplicationName = "Evvitor" };
            // A null or empty server leaves DataSource unset on the builder.
            if (!string.IsNullOrEmpty(server))
            {
                cnn.DataSource = server;
            }

            // If either credential is blank or whitespace, the other one is ignored and integrated
            // security is used. For example, user "sa" with an empty password gives an
            // integrated-security connection with no UserID.
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password))
            {
                cnn.IntegratedSecurity = true;
            }
            else
            {
                cnn.UserID = user;
                // The stored password is passed through CryptoUtility.TryDecrypt before it is put
                // on the builder; the user name is used as given.
                cnn.Password = CryptoUtility.TryDecrypt(password);
            }

            if (!string.IsNullOrEmpty(db))
            {
                cnn.InitialCatalog = db;
            }

            return cnn;
        }

        internal static string GetTenant(DbConfiguration configuration)
        {
            // Reads the tenant from the common property TenantName and passes "Default" as the
            // fallback. Every command in this class sends this value as @tenant.
            return configuration.GetCommonProperty(TenantName, "Default");
        }

        #endregion SharedPool

        #endregion Internals

        #region Overrides of DbStorageProvider

        #region AddPermissionRedirect

        protected override bool AddPermissionRedirectsInStorage(DbStorage storage,
            RedirectSlaveToMasters<Guid> slaveToMasterRedirects)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.AddPermissionRedirects"))
            {
                // Flattens the slave-to-master map into pairs and casts both keys to nullable
                // Guid, the element shape the PermissionRedirectListMapper takes. The Select is
                // deferred, so the Count below enumerates it separately from the mapper.
                var permissionRedirectList = slaveToMasterRedirects.ToFlatEnumeration().Select(p =>((Guid?)p.Item1,(Guid?)p.Item2));
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                AddStructuredParameter(command, "@permissionRedirectList"
                    , new PermissionRedirectListMapper(permissionRedirectList));

                // The timeout is one second per three redirects, but never less than the
                // configured _permissionTimeout. Because of integer division, 3000 redirects give
                // 1000 s, while 2 redirects give 0 and so the configured value.
                var timeout = Math.Max(permissionRedirectList.Count() / 3, // 3/Second as heuristic timeout
                    _permissionTimeout.Value);
                command.CommandTimeout = timeout;
                // The command is built without a connection; it goes to ExecuteNonQuery together
                // with the storage.
                ExecuteNonQuery(storage, command);
            }

            // Returns true whenever ExecuteNonQuery comes back without throwing; this method has
            // no false path.
            return true;
        }

        #endregion AddPermissionRedirect

        #region ClearPermissions

        protected override bool ClearPermissionsInStorage(DbStorage storage, IEnumerable<DbEntity> entities)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.ClearPermissions"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                // Only the entity keys are sent, as a table-valued parameter of Guids.
                AddStructuredParameter(command, "@entityKeys", new GuidsMapper(entities.Select(e => e.EntityKey)));

                // Allows 10 seconds per entity, with a floor of 300 seconds. For example, 50
                // entities give 500 s and 12 entities give 300 s. Count() enumerates the entities
                // a second time.
                var timeout = Math.Max(entities.Count() * 10,
                    300);
                command.CommandTimeout = timeout;
                ExecuteNonQuery(storage, command);
            }

            return true;
        }

        #endregion ClearPermissions

        #region CopyPermissionsProcessor

        protected override void CopyPermissionsFromUserToUserInStorage(DbStorage storage, Guid sourceUserKey,
            Guid targetUserKey)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.CopyPermissionsFromUserToUser"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                // Both user keys are Guids, so they go through AddStructParameter, while the
                // string tenant goes through AddClassParameter.
                AddStructParameter(command, "@sourceUserKey", sourceUserKey);
                AddStructParameter(command, "@targetUserKey", targetUserKey);
                ExecuteNonQuery(storage, command);
            }
        }

        #endregion CopyPermissionsProcessor

        #region DeleteEntities

        protected override IEnumerable<Guid> DeleteFromStorage(IEnumerable<DbEntity> entities)
        {
            // An empty input returns an empty result without opening a connection.
            if (entities.IsEmpty())
            {
                return Enumerable.Empty<Guid>();
            }

            // Only the first entity's storage is used. Its configuration supplies the
            // impersonation identity, the connection string and the tenant for the whole batch.
            var dbStorage = entities.First().DbStorage;

            var entityKeys = entities.Select(e => e.EntityKey);

            var tenant = GetTenant(dbStorage.Configuration);

            // The impersonation scope encloses both opening the connection and running the
            // procedure, so both happen under the configured domain user.
            using (new ImpersonationScope(dbStorage.Configuration.ImpersonationDomain,
                dbStorage.Configuration.ImpersonationUser, dbStorage.Configuration.ImpersonationPassword))
            {
                using (var connection = new SqlConnection(dbStorage.Configuration.SystemSpecificConnectionString))
                {
                    connection.Open();

                    // Unlike the other commands, this one is bound directly to the connection
                    // opened here and gets a fixed one-hour timeout.
                    using (var command = new SqlCommand("evvitor.DeleteEntities", connection)
                    {
                        CommandTimeout = 3600
                    })
                    {
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        AddStructuredParameter(command, "@entityKeys", new GuidsMapper(entityKeys));
                        AddClassParameter(command, "@tenant", tenant);

                        // Each result row gives its EntityKey column as a Guid. When this return
                        // leaves the using blocks, the connection and the impersonation scope are
                        // disposed.
                        return ExecuteReader(dbStorage, command, r => Get<Guid>(r, "EntityKey"));
                    }
                }
            }
        }

        #endregion DeleteEntities

        #region DropObject

        protected override void DropObjectFromStorage(DbStorage storage, string key)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.DeleteObject"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                // No CommandTimeout is set here, unlike most commands in this class.
                AddClassParameter(command, "@key", key);
                AddClassParameter(command, "@tenant", tenant);
                ExecuteNonQuery(storage, command);
            }
        }

        #endregion DropObject

        #region ICopyAttributeCommand

        protected override bool ExecuteInStorage(DbStorage storage, ICopyAttributeCommand args,
            out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.CopyAttribute"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                AddClassParameter(command, "@sourceAttribute", args.SourceAttributeType);
                AddClassParameter(command, "@targetAttribute", args.TargetAttributeType);
                // A null culture is sent as LCID 0, and so is the target culture below.
                AddStructParameter(command, "@sourceCulture", args.SourceCulture?.LCID ?? 0);
                AddStructParameter(command, "@targetCulture", args.TargetCulture?.LCID ?? 0);
                AddStructParameter(command, "@forceOverwrite", args.ForceOverride);
                // Entity types are sent by their Name only. Each list goes through CheckNull
                // before it is mapped into a table-valued parameter.
                AddStructuredParameter(command, "@entityTypes",
                    new StringsMapper(args.EntityTypes.CheckNull().Select(t => t.Name)));
                AddStructuredParameter(command, "@entityTypeStrings",
                    new StringsMapper(args.EntityTypeStrings.CheckNull()));
                // Item kinds are cast to their integer values for the IntsMapper.
                AddStructuredParameter(command, "@itemKinds", new IntsMapper(args.ItemKinds.CheckNull().Select(k => (int)k)));
                command.CommandTimeout = 3600;

                // Reads the Value column of each row, drops null results and removes duplicates
                // through the HashSet. ChangedEntitiesCount therefore counts distinct entities,
                // not rows.
                changedEntities = ExecuteReader(storage, command, r => Get<Guid>(r, "Value")).ExcludeNullValues().ToHashSet();
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion ICopyAttributeCommand

        #region IConvertAttributeCommand

        protected override bool ExecuteInStorage(DbStorage storage, IConvertAttributeCommand args,
            out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.ConvertAttribute"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                AddClassParameter(command, "@sourceAttribute", args.SourceAttributeType);
                AddClassParameter(command, "@targetAttribute", args.TargetAttributeType);
                // A null EntityType is sent as a null name, next to the optional type string.
                AddClassParameter(command, "@entityType", args.EntityType?.Name);
                AddClassParameter(command, "@entityTypeString", args.EntityTypeString);
                // The item kind is cast to int?, so a null kind goes through AddNullableParameter
                // rather than being sent as 0.
                AddNullableParameter(command, "@itemKind", (int?)args.ItemKind);
                command.CommandTimeout = 3600;

                changedEntities = ExecuteReader(storage, command, r => Get<Guid>(r, "value")).ExcludeNullValues().ToHashSet();
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion IConvertAttributeCommand

        #region IConvertCultureCommand

        protected override bool ExecuteInStorage(DbStorage storage, IConvertCultureCommand args,
            out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.ConvertCulture"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                // AddWithValue takes the SQL type of each LCID from its CLR value rather than from
                // a helper.
                command.Parameters.AddWithValue("@sourceLcid", args.SourceLcid);
                command.Parameters.AddWithValue("@targetLcid", args.TargetLcid);
                command.CommandTimeout = 3600;

                changedEntities = ExecuteReader(storage, command, r => Get<Guid>(r, "Value")).ExcludeNullValues().ToHashSet();
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion IConvertCultureCommand

        #region IRelateDefaultPermaLinksCommand

        protected override bool ExecuteInStorage(DbStorage dbStorage, IRelateDefaultPermaLinksCommand args,
            out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(dbStorage.Configuration);

            using (var command = new SqlCommand("evvitor.RelateDefaultPermaLinks"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                command.CommandTimeout = 3600;

                changedEntities =
                    ExecuteReader(dbStorage, command, r => Get<Guid>(r, "Value")).ExcludeNullValues().ToHashSet();
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion IRelateDefaultPermaLinksCommand

        #region IExecuteStoredProcedureCommand

        protected override bool ExecuteInStorage(DbStorage storage, IExecuteStoredProcedureCommand args,
            out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(storage.Configuration);

            // The procedure name comes from the command arguments unchanged. @tenant is added
            // before any caller-supplied parameter.
            using (var command = new SqlCommand(args.StoredProcedureName))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);

                foreach (var p in args.Parameters)
                {
                    // Type patterns are tried in order and the first match wins. For example, an
                    // int[] maps to IntsMapper. A Dictionary<string,string> is not an
                    // IEnumerable<KeyValuePair<string,object>>, because KeyValuePair is a struct
                    // and allows no variance, so it reaches the KeyValueStringMapper case. A null
                    // value matches no type pattern and falls through to the default case.
                    switch (p.Value)
                    {
                        case string value: AddClassParameter(command, p.Key, value);
                            break;

                        case Guid value: AddStructParameter(command, p.Key, value);
                            break;

                        case IEnumerable<string> value: AddStructuredParameter(command, p.Key, new StringsMapper(value));
                            break;

                        case IEnumerable<Guid> value: AddStructuredParameter(command, p.Key, new GuidsMapper(value));
                            break;

                        case IEnumerable<int> value: AddStructuredParameter(command, p.Key, new IntsMapper(value));
                            break;

                        case IEnumerable<KeyValuePair<string, object>> value: AddStructuredParameter(command, p.Key, new KeyValueJsonMapper(value));
                            break;

                        case IEnumerable<KeyValuePair<string, string>> value: AddStructuredParameter(command, p.Key, new KeyValueStringMapper(value));
                            break;

                        // A lone int, a bool or null ends up here. The exception names both the
                        // value and the parameter key, and the procedure is never run.
                        default: throw new InvalidOperationException($"ExecuteInStorage: The value '{p.Value}' of parameter {p.Key} is of an invalid type.");
                    }
                }

                command.CommandTimeout = 3600;

                // As in the other maintenance commands, the Value column is collected into a set
                // of distinct, non-null Guids.
                changedEntities = ExecuteReader(storage, command, r => Get<Guid>(r, "Value")).ExcludeNullValues().ToHashSet();
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion IExecuteStoredProcedureCommand

        #region IExecuteDropAttributeCommand

        protected override bool ExecuteInStorage(DbStorage storage, IDropAttributeCommand args,
            out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.DropAttribute"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                AddClassParameter(command, "@attributeType", args.AttributeType);
                AddClassParameter(command, "@entityType", args.EntityType?.Name);
                AddClassParameter(command, "@entityTypeString", args.EntityTypeString);
                // The item kind is optional: null is passed through AddNullableParameter.
                AddNullableParameter(command, "@itemKind", (int?)args.ItemKind);
                command.CommandTimeout = 3600;

                changedEntities = ExecuteReader(storage, command, r => Get<Guid>(r, "Value")).ExcludeNullValues().ToHashSet();
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion IExecuteDropAttributeCommand

        #region IExecuteAddMissingHierarchyOrphanedCommand

        protected override bool ExecuteInStorage(DbStorage storage, IAddMissingHierarchyOrphanedCommand args,
            out HashSet<Guid> changedEntities)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var command = new SqlCommand("evvitor.AddMissingHierarchyOrphaned"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                AddClassParameter(command, "@hierarchyName", args.HierarchyName);
                // HierarchicalTypes is handed straight to the mapper, without the CheckNull step
                // used by CopyAttribute.
                AddStructuredParameter(command, "@hierarchicalTypes", new StringsMapper(args.HierarchicalTypes));
                command.CommandTimeout = 3600;

                changedEntities =
                    ExecuteReader(storage, command, r => Get<Guid>(r, "value")).ExcludeNullValues().ToHashSet();
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion IExecuteAddMissingHierarchyOrphanedCommand

        #region IExecuteRemoveParentKeyOnRootElementsCommand

        protected override bool ExecuteInStorage(DbStorage dbStorage, IRemoveParentKeyOnRootElementsCommand args,
            out Dictionary<Guid, string> changedEntities)
        {
            var tenant = GetTenant(dbStorage.Configuration);

            using (var command = new SqlCommand("evvitor.RemoveParentKeyOnRootElements"))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", tenant);
                command.CommandTimeout = 3600;

                // Each row gives a key from the value column and the name from its HierarchyName
                // column. Unlike the other commands, rows are not filtered for nulls. ToDictionary
                // throws an ArgumentException if the same key comes back twice.
                changedEntities = ExecuteReader(dbStorage, command, r => (Guid: Get<Guid>(r, "value"),
                        HierarchyName: Get<string>(r, "HierarchyName"))).ToDictionary(x => x.Guid, x => x.HierarchyName);
                args.ChangedEntitiesCount = changedEntities.Count;
                return true;
            }
        }

        #endregion IExecuteRemoveParentKeyOnRootElementsCommand

        #endregion Overrides of DbStorageProvider
    }
}
