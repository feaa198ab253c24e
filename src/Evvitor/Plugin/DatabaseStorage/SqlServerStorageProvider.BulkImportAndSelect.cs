/*
 * Handles bulk import into SQL Server and batched reads of entities, diagrams and files for the
 * storage provider. RunBulkImportToStorage builds DataTables from the import data, streams them
 * into evvitor-schema tables with SqlBulkCopy, and then runs the evvitor.BulkImport stored
 * procedure on the same connection and transaction. SearchEntitiesOfEntityTypeInStorage calls a
 * search stored procedure with table-valued filters and an optional permission user. The three
 * SelectEntities methods send a batch of keys as a table-valued parameter, copy it into a temp
 * table, and read one or more result sets into the shared result and additionalEntitiesDict
 * dictionaries. SelectEntitiesForFiles only enriches entries already in those dictionaries, so it
 * depends on the entity select having filled them first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider
    {

        /// <summary>
        /// Opens the given connection, so the caller must hand it over closed, because
        /// SqlConnection.Open throws on an open connection. The finally block closes it again,
        /// whatever the outcome of the drop.
        /// </summary>
        private void RemoveLockTable(SqlConnection connection)
        {
            connection.Open();
            // The using has no braces and wraps the whole try statement, so the command is
            // disposed after the finally block has closed the connection.
            using (var cmd = new SqlCommand("drop table [dbo].[LockTableForUpgrade]", connection))
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (SqlException exception) when (exception.Number == 3701)
                {
                    LoggingUtility.LogWarning(ExternalServices.SystemEventLog, 0, "The lock table has already been removed: {Message}", exception.Message);
                }
                finally
                {
                    connection.Close();
                }
        }

        private IEnumerable<Tuple<Guid, string>> RunBulkImportToStorage(
            DbStorage storage,
            BulkData importData,
            string tenant,
            SqlConnectionStringBuilder connStringBuilder,
            SqlInfoMessageEventHandler logEventHandler)
        {
            // All DataTables are built once, before the code decides which connection to use. They
            // are disposed one by one as they are written.
            var dataTables = importData.CreateDataTables(tenant, KeyMappings);

            // A local function, so the same copy-then-import sequence runs either on the
            // connection of an existing ambient SQL transaction or on a fresh connection with a
            // null transaction.
            IEnumerable<Tuple<Guid, string>> CopyDataTablesAndImport(SqlConnection con, SqlTransaction sqlTrans)
            {
                using (var command = new SqlCommand("evvitor.BulkImport"))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // A timeout of 0 means no limit in ADO.NET, for both the procedure call and
                    // the bulk copy below.
                    command.CommandTimeout = 0;
                    this.AddClassParameter<string>(command, "@tenant",
                        tenant);
                    this.AddClassParameter<string>(command, "@bulkImportId",
                        importData.Id);

                    try
                    {
                        // Server info messages raised during the bulk copy and the procedure go to
                        // logEventHandler. The finally block detaches it so that a reused
                        // transaction connection does not keep the handler.
                        con.InfoMessage += logEventHandler;
                        using (var sbc = new SqlBulkCopy(connection: con,
                            copyOptions: SqlBulkCopyOptions.Default, externalTransaction: sqlTrans))
                        {
                            sbc.BulkCopyTimeout = 0;
                            foreach (var dt in dataTables)
                                using (dt)
                                {
                                    // The destination is built as [evvitor].[TableName]. Each
                                    // TableName set by CreateDataTables must therefore name an
                                    // existing table in that schema; for a table named X the
                                    // target is [evvitor].[X].
                                    sbc.DestinationTableName = "[evvitor]." + "[" + dt.TableName + "]";
                                    sbc.WriteToServer(dt);
                                }
                        }

                        // The command is bound to the connection and transaction only after the
                        // copy. SqlClient requires a command on a connection with a pending
                        // transaction to carry that transaction, and the procedure must see the
                        // rows just copied.
                        SetCommandConnection(command, con);
                        command.Transaction = sqlTrans;

                        // ToList materialises the result here, so all rows are read while the
                        // connection is open and the handler is still attached.
                        return ExecuteBulkImportCommand(command).ToList();
                    }
                    catch (Exception)
                    {
                        // On any failure the staged rows for this import id are cleared unless
                        // KeepDataOnError is set. The bare throw then rethrows the original
                        // exception with its stack.
                        if (!importData.KeepDataOnError)
                        {
                            ClearBulkImportData(storage, importData.Id, tenant);
                        }

                        throw;
                    }
                    finally
                    {
                        con.InfoMessage -= logEventHandler;
                    }
                }
            }

            var trans = storage.GetTransaction();

            // If the storage's current transaction maps to a SqlTransaction, its connection is
            // reused as is. There is no impersonation and no Open, and the connection is left open
            // for the transaction's owner.
            if (trans is not null && _sqlTransactionsByEvvitorTransaction.TryGetValue(trans.Id, out var sqlTransaction))
                return CopyDataTablesAndImport(sqlTransaction.Connection, sqlTransaction);

            // Otherwise the connection is opened under the configured impersonation account. The
            // returned list is complete before the usings dispose the connection and end
            // impersonation.
            using (new ImpersonationScope(impersonationDomain: storage.Configuration.ImpersonationDomain,
                impersonationUser: storage.Configuration.ImpersonationUser,
                impersonationPassword: storage.Configuration.ImpersonationPassword))
            using (var con = new SqlConnection(connectionString: connStringBuilder.ConnectionString))
            {
                con.Open();
                return CopyDataTablesAndImport(con, null);
            }
        }

        private IEnumerable<Tuple<Guid, string>> SearchEntitiesOfEntityTypeInStorage(DbStorage storage,
          IEnumerable<string> typeStringFilter, SearchArgsFilterMode typeStringFilterMode,
          IEnumerable<ItemKind> itemKindFilter, SearchArgsFilterMode itemKindFilterMode,
          IContextToken token, string entityType)
        {
            // The tenant is taken from the storage configuration and scopes the whole search.
            var tenant = GetTenant(storage.Configuration);
            using (var cmd  = new SqlCommand("evvitor.SearchEntitiesOfEntityType"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                AddClassParameter(cmd, "@tenant", tenant);
                AddClassParameter(cmd, "@entityType", entityType);
                // The type string filter is always sent as a table-valued parameter together with
                // its mode, even when the sequence is empty.
                AddStructuredParameter(cmd, "@typeStringFilter", new Plugin.DatabaseStorage.SqlServer.SqlClient.StringsMapper(typeStringFilter, "Value", 255));
                AddSearchArgsFilterModeParameter(cmd, "@typeStringFilterMode", typeStringFilterMode);
                // When the item kind mode is Ignore, neither @itemKindFilter nor
                // @itemKindFilterMode is added to the command.
                if (itemKindFilterMode != SearchArgsFilterMode.Ignore)
                {
                    AddStructuredParameter(cmd, "@itemKindFilter",
                                          new Plugin.DatabaseStorage.SqlServer.SqlClient.IntsMapper(itemKindFilter.Select(i => (int)i)));
                    AddSearchArgsFilterModeParameter(cmd, "@itemKindFilterMode", itemKindFilterMode);
                }

                // The permission user is added only when the token has a user and
                // IsPermittedEverywhereOrPrivileged returns false. With a null token, or a null
                // User where the ?. yields null and null == false is false, no restriction is
                // sent.
                if (token != null && token.User?.IsPermittedEverywhereOrPrivileged() == false)
                {
                    // The user is loaded by its origin key so that its EntityKey can be passed to
                    // the procedure.
                    var dbUser = storage.LoadByOriginKey<DbUser>(token.User.OriginKey);
                    AddStructParameter(cmd, "@permissionUser", dbUser.EntityKey);
                }

                // Each row yields its EntityKey paired with the entityType argument; the type is
                // not read from the row.
                return ExecuteReader(storage,
                    cmd,
                    reader => new Tuple<Guid, string>(Get<Guid>(reader, "EntityKey"), entityType)
                );
            }
        }

        /// <summary>
        /// Loads entity rows, their attributes and their permission redirects for a batch of keys
        /// in one round trip, as three result sets. An empty key set returns without querying.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Dispose is called in FinalizeDataReaders")]
        private void SelectEntitiesEntity(IEnumerable<Guid> entityKeys, DbStorage dbStorage, int? timeout, Dictionary<Guid, DbEntityCreationInformation> result,
            Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict,
            string tenant, (HashSet<Guid> Entities, HashSet<string> OriginApps) requestedKeys)
        {
            if (entityKeys.IsEmpty())
                return;

            // The temp table's primary key rejects duplicates, so the keys passed in must be
            // distinct. The nolock hints read uncommitted data, and set nocount on suppresses
            // row-count messages between the result sets.
            using (var command = new SqlCommand(@"
                --SelectEntitiesEntity
                set nocount on;

                create table #allEntityKeys ([Value] uniqueidentifier not null, primary key clustered ([Value]));
                insert into #allEntityKeys
                    select Value from @entityKeys;

                --entities
                select
                    e.*
                from
                    #allEntityKeys ek
                    inner join evvitor.Entity e with (nolock) on e.Tenant = @tenant and e.EntityKey = ek.Value

                --attributes
                select
                    a.*
                from
                    #allEntityKeys ek
                    inner join evvitor.Attribute a with (nolock) on a.Tenant = @tenant and a.EntityKey = ek.Value

                --permission redirects
                select
                    r.RequestKey,
                    r.PermissionKey,
                    e.EntityType
                from
                    #allEntityKeys ek
                    inner join evvitor.PermissionRedirect r with (nolock) on r.Tenant = @tenant and r.RequestKey = ek.Value
                    inner join evvitor.Entity e with (nolock) on r.Tenant = @tenant and e.Tenant = @tenant and r.PermissionKey = e.EntityKey

                set nocount off;
            "))
            {
                command.CommandType = CommandType.Text;
                // A null timeout falls back to 600 seconds.
                command.CommandTimeout = timeout ?? 600;
                AddStructuredParameter(command, "@entityKeys",
                    new SqlServer.SqlClient.GuidsMapper(entityKeys));
                AddClassParameter(command, "@tenant", tenant);
                // The callback receives the reader and the index of its result set. The last
                // argument clears result, whereas the diagram and file selects pass a no-op there.
                ExecuteReader(dbStorage, command,
                    (reader, resultSetIndex) =>
                    {
                        // The indexes follow the order of the selects in the batch: 0 for
                        // entities, 1 for attributes and 2 for permission redirects.
                        switch (resultSetIndex)
                        {
                            case 0:
                                var entityKey = Get<Guid>(reader, "EntityKey");

                                var ec = new DbEntityCreationInformation
                                {
                                    EntityKey = entityKey,
                                    OriginApp = Get<string>(reader, "OriginApp"),
                                    OriginKey = Get<string>(reader, "OriginKey"),
                                    Type = Get<string>(reader, "Type"),
                                    EntityType = Get<string>(reader, "EntityType"),
                                    KindValue = Get<int>(reader, "Kind"),
                                    ReleaseVersionEntityEntityKey = Get<Guid?>(reader, "ReleaseVersionKey"),
                                };
                                // The entry is handed to
                                // SelectEntitiesAddOrUpdateEntityCreationInformation with both
                                // dictionaries and the requested entity keys and origin apps.
                                SelectEntitiesAddOrUpdateEntityCreationInformation(ec, result, additionalEntitiesDict, requestedKeys.Entities, requestedKeys.OriginApps);
                                // Shape rows also carry ItemKey and DiagramKey through e.*. Each
                                // is registered in ItemShapes or DiagramShapes with o as single
                                // and e as oneOfMany, marked as read from the database.
                                if (ec.EntityType == "IShape")
                                {
                                    SelectEntitiesReadRelated("ItemKey", reader,
                                        (e, o) => dbStorage.ItemShapes.Add(single: o, oneOfMany: e, isReadFromDb: true), result, additionalEntitiesDict);

                                    SelectEntitiesReadRelated("DiagramKey", reader,
                                        (e, o) => dbStorage.DiagramShapes.Add(single: o, oneOfMany: e, isReadFromDb: true), result, additionalEntitiesDict);
                                }
                                break;
                            case 1:
                                var attrEntityKey = reader.GetGuid(reader.GetOrdinal("EntityKey"));
                                if (
                                    SelectEntitiesTryGetEntityCreationInformation(attrEntityKey, out var ac, result, additionalEntitiesDict) //attribute could be from a deleted file, which we did not select
                                    && !(ac is DbEntityFromCacheCreationInformation)) //attribute could be part of a file which is already loaded from cache
                                {
                                    // Attribute rows only ever extend an entry created earlier.
                                    // This works because all entity rows in set 0 are read before
                                    // the attribute rows in set 1.
                                    var attr = new DbAttributeCreationInformation
                                    {
                                        EntityKey = attrEntityKey,
                                        Lcid = Get<int>(reader, "LCID"),
                                        Type = Get<string>(reader, "Type"),
                                        DataType = Get<string>(reader, "DataType"),
                                        SerializedValue = Get<string>(reader, "Value"),
                                        PlainTextValue = Get<string>(reader, "PlainTextValue")
                                    };
                                    ac.Attributes.Add(attr);
                                }
                                break;
                            case 2:
                                var localRoot = reader.GetGuid(reader.GetOrdinal("RequestKey"));
                                if (
                                    SelectEntitiesTryGetEntityCreationInformation(localRoot, out var entry, result, additionalEntitiesDict) //localRoot does not need to be loaded yet, e.g. when the element it points to it's in a different file, which has not been loaded yet
                                    && !(entry is DbEntityFromCacheCreationInformation)) //localRoot does not need to be loaded yet, e.g. when it was part of a file which has already been loaded from cache
                                {
                                    // The redirect stores the permission key with that entity's
                                    // type, taken from the second join on evvitor.Entity.
                                    var permissionKey = reader.GetGuid(reader.GetOrdinal("PermissionKey"));
                                    var entityType = reader.GetString(reader.GetOrdinal("EntityType"));
                                    entry.PermissionRedirects.Add((permissionKey, entityType));
                                }
                                break;
                            default:
                                break;
                        }
                    },
                    () => result.Clear()
                );
            }
        }

        /// <summary>
        /// For a batch of diagram keys, loads linked items with their types and the shapes placed
        /// on each diagram. It registers these relations and updates the related entities' types.
        /// An empty key set returns without querying.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Dispose is called in FinalizeDataReaders")]
        private void SelectEntitiesForDiagrams(IEnumerable<Guid> diagramEntityKeys, DbStorage dbStorage, int? timeout, Dictionary<Guid, DbEntityCreationInformation> result,
            Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict,
            string tenant)
        {
            if (diagramEntityKeys.IsEmpty())
                return;

            // The shape query returns rows only when the key is an IDiagram and the child is an
            // IShape, so keys of other entity types give link rows at most.
            using (var command = new SqlCommand(@"
                --SelectEntitiesForDiagrams
                set nocount on;

                create table #diagramEntityKeys ([Value] uniqueidentifier not null, primary key clustered ([Value]));
                insert into #diagramEntityKeys
                    select Value from @diagramEntityKeys;

                --linked items
                select
                    ek.Value as EntityKey, e.ItemKey, i.[Type] as ItemType
                from
                    #diagramEntityKeys ek
                    inner join evvitor.Link e with (nolock) on e.Tenant = @tenant and e.DiagramKey = ek.Value
                    inner join evvitor.Entity i with (nolock) on i.Tenant = @tenant and i.EntityKey = e.ItemKey

                --diagram shapes
                select
                    ek.Value as EntityKey,
                    s.EntityKey as ShapeKey,
                    s.[Type] as ShapeType
                from
                    #diagramEntityKeys ek
                    inner join evvitor.Entity d with (nolock) on d.Tenant = @tenant and d.EntityKey = ek.Value
                    inner join evvitor.Entity s with (nolock) on s.Tenant = @tenant and s.DiagramKey = d.EntityKey
                where
                    d.EntityType = 'IDiagram'
                    and s.EntityType = 'IShape'

                set nocount off;
            "))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = timeout ?? 600;
                AddStructuredParameter(command, "@diagramEntityKeys",
                                       new SqlServer.SqlClient.GuidsMapper(diagramEntityKeys));
                AddClassParameter(command, "@tenant", tenant);
                ExecuteReader(dbStorage, command,
                    (reader, resultSetIndex) =>
                    {
                        switch (resultSetIndex)
                        {
                            case 0:
                                // For each link row, the callback adds a link with o as source and
                                // e as target. It then records ItemType, read from the same
                                // current row, as o's type.
                                SelectEntitiesReadRelated("ItemKey", reader,
                                    (e, o) => {
                                        dbStorage.Links.Add(source: o, target: e, isReadFromDb: true);
                                        var type = Get<string>(reader, "ItemType");
                                        // An oldType of null is passed because the type comes
                                        // straight from the database.
                                        dbStorage.UpdateType(entityKey: o, type: type, oldType: null);
                                    }, result, additionalEntitiesDict);
                                break;
                            case 1:
                                SelectEntitiesReadRelated("ShapeKey", reader,
                                    (e, o) => { 
                                        // Here e is passed as single and o as oneOfMany, the
                                        // reverse of the shape registration in
                                        // SelectEntitiesEntity. ShapeType becomes o's type.
                                        dbStorage.DiagramShapes.Add(single: e, oneOfMany: o, isReadFromDb: true);
                                        var type = Get<string>(reader, "ShapeType");
                                        dbStorage.UpdateType(entityKey: o, type: type, oldType: null);
                                    }, result, additionalEntitiesDict);
                                break;
                            default:
                                break;
                        }
                    },
                    () => { }
                );
            }
        }

        /// <summary>
        /// Reads file rows for a batch of keys. For each key that already has a non-cache entry, it
        /// builds a file-specific entry from the old one and stores it in place of it. An empty key
        /// set returns without querying.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Dispose is called in FinalizeDataReaders")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Method is used for selecting and distributing the results")]
        private void SelectEntitiesForFiles(IEnumerable<Guid> fileEntityKeys, DbStorage dbStorage, int? timeout, Dictionary<Guid, DbEntityCreationInformation> result,
            Dictionary<Guid, DbEntityCreationInformation> additionalEntitiesDict,
            string tenant, (HashSet<Guid> Entities, HashSet<string> OriginApps) requestedKeys)
        {
            if (fileEntityKeys.IsEmpty())
                return;

            using (var command = new SqlCommand(@"
                --SelectEntitiesForFiles
                create table #fileEntityKeys ([Value] uniqueidentifier not null, primary key clustered ([Value]));
                insert into #fileEntityKeys
                    select Value from @fileEntityKeys;

                --files
                select
                    e.Tenant,
                    e.EntityKey,
                    e.Name,
                    e.[Type],
                    e.Extension,
                    e.MimeType
                from
                    #fileEntityKeys ek
                    inner join evvitor.[File] e with (nolock) on e.Tenant = @tenant and e.EntityKey = ek.Value
            "))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = timeout ?? 600;
                AddStructuredParameter(command, "@fileEntityKeys",
                    new SqlServer.SqlClient.GuidsMapper(fileEntityKeys));
                AddClassParameter(command, "@tenant", tenant);
                ExecuteReader(dbStorage, command,
                    (reader, resultSetIndex) =>
                    {
                        // Only result set 0 exists. File rows with no existing entry, or with a
                        // cached one, are ignored.
                        if (resultSetIndex == 0 &&
                            SelectEntitiesTryGetEntityCreationInformation(reader.GetGuid(reader.GetOrdinal("EntityKey")), out var entityInfo, result, additionalEntitiesDict)
                            && !(entityInfo is DbEntityFromCacheCreationInformation))
                        {
                            // Base fields are copied from the existing entry. Type, Extension and
                            // MimeType are given string.Empty as a default, while Name has none.
                            var fileInfo = new DbFileCreationInformation
                            {
                                EntityKey = entityInfo.EntityKey,
                                OriginApp = entityInfo.OriginApp,
                                OriginKey = entityInfo.OriginKey,
                                EntityType = entityInfo.EntityType,
                                KindValue = entityInfo.KindValue,
                                ReleaseVersionEntityEntityKey = entityInfo.ReleaseVersionEntityEntityKey,
                                Name = Get<string>(reader, "Name"),
                                Type = Get<string>(reader, "Type", string.Empty),
                                Extension = Get<string>(reader, "Extension", string.Empty),
                                MimeType = Get<string>(reader, "MimeType", string.Empty),
                            };
                            // Attributes and permission redirects are carried over so that nothing
                            // loaded by the entity select is lost when this entry is stored in its
                            // place.
                            foreach (var attribute in entityInfo.Attributes)
                                fileInfo.Attributes.Add(attribute);
                            foreach (var redirect in entityInfo.PermissionRedirects)
                                fileInfo.PermissionRedirects.Add(redirect);
                            SelectEntitiesAddOrUpdateEntityCreationInformation(fileInfo, result, additionalEntitiesDict, requestedKeys.Entities, requestedKeys.OriginApps);
                        }
                    },
                    () => { }
                );
            }

        }
    }
}
