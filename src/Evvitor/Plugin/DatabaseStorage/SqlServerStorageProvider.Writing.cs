/*
 * Writes entities, files, stored objects, permissions, attribute settings and hierarchy changes to
 * SQL Server through stored procedures in the evvitor schema. Most methods get the tenant from the
 * storage configuration, build a stored-procedure SqlCommand, add parameters and run it through
 * ExecuteNonQuery or ExecuteScalar. SetEntitiesToStorage sorts a batch of changed entities by
 * change flag and passes each group to a helper in a fixed order. The relation changes those
 * helpers return go into a final reference update. The bulk permission and hierarchy writes first
 * stage rows with SqlBulkCopy under one bulk import id, then call a procedure that reads those
 * rows. Both reuse the SqlTransaction kept in _sqlTransactionsByEvvitorTransaction for the current
 * Evvitor transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators;
using Task = System.Threading.Tasks.Task;
using static Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <summary>
        /// Each helper gets only the entities whose ChangeTypes flags contain its flag, so an
        /// entity carrying several flags is handled by several helpers.
        /// </summary>
        protected override bool SetEntitiesToStorage(DbStorage storage,
            IEnumerable<DbEntityAndChangeTypes> entities)
        {
            // The list is walked once for each filter below.
            var items = entities.ToList();
            var tenant = GetTenant(storage.Configuration);

            // first create or update entities
            SetEntitiesEntities(items.Where(x => x.ChangeTypes.HasFlag(ChangeTypes.AddOrUpdate)).Select(x => x.Entity), storage, tenant);

            // handle attributes
            var relationChanges = SetEntitiesAttributes(items.Where(x => x.ChangeTypes.HasFlag(ChangeTypes.Attribute)).Select(x => x.Entity), storage, tenant);

            // Every DbFile in the batch goes to SetEntitiesFiles, whatever its change flags.
            SetEntitiesFiles(items.Select(x => x.Entity).OfType<DbFile>(), storage, tenant);

            // get relationships changes
            IEnumerable<RelationChange> itemRelationChanges = SetEntitiesItemRelations(items.Where(x => x.ChangeTypes.HasFlag(ChangeTypes.ItemRelationUpdate)).Select(x => x.Entity).OfType<DbItem>(), storage, entities, tenant);
            // Shape relation changes are collected like item relation changes but only for DbShape
            // entities, and are kept for the reference step.
            IEnumerable<RelationChange> shapeRelationChanges = SetEntitiesShapeRelations(items.Where(x => x.ChangeTypes.HasFlag(ChangeTypes.ShapeRelationUpdate)).Select(x => x.Entity).OfType<DbShape>(), storage, entities, tenant);
            // Link changes are not restricted to one entity subtype.
            var linkRelationChanges = SetEntitiesLinks(items.Where(x => x.ChangeTypes.HasFlag(ChangeTypes.LinkRelationUpdate)).Select(x => x.Entity), storage, tenant);
            // Membership changes are also collected here and fed into the reference step.
            var memberRelationChanges = SetEntitiesMemberships(items.Where(x => x.ChangeTypes.HasFlag(ChangeTypes.MembershipUpdate)).Select(x => x.Entity), storage, tenant);

            // Runs last because it needs every relation change set gathered above, plus all
            // entities and the attribute-changed ones.
            SetEntitiesReferences(items.Select(x => x.Entity), items.Where(x => x.ChangeTypes.HasFlag(ChangeTypes.Attribute)).Select(x => x.Entity), itemRelationChanges, shapeRelationChanges, linkRelationChanges, memberRelationChanges, relationChanges, storage, tenant);

            // Returns true whenever the helper calls return without throwing.
            return true;
        }

        /// <summary>
        /// Only the file's entity key is sent; the procedure works out which data to store from
        /// that key.
        /// </summary>
        protected override bool SetFileDataToStorage(DbFile file)
        {
            return this.ExecuteScalar(file.DbStorage, "SetFileData", cmd =>
            {
                AddStructParameter(cmd, "@entityKey", file.EntityKey);
            }, false);
        }

        protected override bool SetFileToStorage(DbFile file, bool setDataToo)
        {
            // A null file fails at once with a ParameterException, before any command is built.
            if (file == null)
            {
                throw new ParameterException("file", "SetFileToStorage");
            }

            using (var cmd = new SqlCommand("evvitor.SetFile"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Allows 300 seconds, which leaves time for large file payloads.
                cmd.CommandTimeout = 300;
                AddParameters(cmd, file);
                // A null or empty type is sent as DBNull, so both cases are stored the same way.
                AddClassParameter(cmd, "@type", !string.IsNullOrEmpty(file.Type) ? (object)file.Type : DBNull.Value);
                AddClassParameter(cmd, "@name", file.Name);
                AddClassParameter(cmd, "@extension", file.Extension);
                AddClassParameter(cmd, "@mimeType", file.MimeType);
                // When there is no release version key the parameter is left out, and the
                // procedure's own default applies.
                if (file.ReleaseVersionEntityEntityKey.HasValue)
                {
                    AddStructParameter(cmd, "@releaseVersionKey", file.ReleaseVersionEntityEntityKey.Value);
                }
                // Without setDataToo the @data parameter is not added, so only the file's metadata
                // is written.
                if (setDataToo)
                {
                    AddClassParameter(cmd, "@data", file.GetData());
                }

                ExecuteNonQuery(file.DbStorage, cmd);
            }

            return true;
        }

        protected override void SetLinksValueAttributesInStorage(DbStorage storage, ISetLinksValueAttributesCommand command)
        {
            var tenant = GetTenant(storage.Configuration);
            using (var cmd = new SqlCommand("evvitor.StoreLinksValueAttributesAndUpdateReference"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                AddClassParameter(cmd, "@tenant", tenant);
                AddStructuredParameter(cmd, "@linksValueAttributes", new StringsMapper(command.LinksValueAttributeTypes, "Value"));
                // One hour, i.e. 3600 seconds, because the procedure also updates references.
                cmd.CommandTimeout = (int)TimeSpan.FromHours(1).TotalSeconds;
                ExecuteNonQuery(storage, cmd);
            }
        }

        protected override void SetObjectToStorage(DbStorage storage, Type objectType, string key, object o)
        {
            var tenant = GetTenant(storage.Configuration);

            using (var cmd = new SqlCommand("evvitor.SetObject"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // The type key is built from the object's type and the given key.
                var reservedTypeKey = storage.TypeKey(objectType, key);
                // A null or whitespace type key means nothing is written, and no error is raised.
                if (!string.IsNullOrWhiteSpace(reservedTypeKey))
                {
                    AddClassParameter(cmd, "@key", reservedTypeKey);
                    AddClassParameter(cmd, "@dataType", objectType.AssemblyQualifiedName);
                    // A null object is sent as a null value instead of being serialized.
                    AddClassParameter(cmd, "@value", o == null ? null : Serializer.Serialize(o));
                    AddClassParameter(cmd, "@tenant", tenant);
                    ExecuteNonQuery(storage, cmd);
                }
            }
        }

        /// <summary>
        /// Copies the granted permissions into a staging table, then has evvitor.SetPermissions
        /// apply them for the given users.
        /// </summary>
        protected override bool SetPermissionsToStorage(DbStorage storage, EntityUserPermissions<Guid> grantedPermissions, IEnumerable<Guid> users)
        {
            var tenant = GetTenant(storage.Configuration);
            // A new id tags this call's staging rows so the procedure reads only them.
            var bulkImportId = Guid.NewGuid();

            // Copies the datatable for permissions to the database and sets the permissions
            bool CopyDataTablesAndSetPermissions(SqlConnection con, SqlTransaction sqlTrans)
            {
                using (var cmd = new SqlCommand("evvitor.SetPermissions"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandTimeout = _permissionTimeout.Value;
                    AddClassParameter(cmd, "@tenant", tenant);
                    AddStructParameter(cmd, "@bulkImportId", bulkImportId);
                    AddStructuredParameter(cmd, "@users", new GuidsMapper(users));

                    // BulkCopyTimeout 0 removes the time limit for the copy.
                    using (var bulkCopy = new SqlBulkCopy(con, SqlBulkCopyOptions.Default, sqlTrans) { BulkCopyTimeout = 0 })
                    using (var dataTable = CreatePermissionDataTable(tenant, bulkImportId, grantedPermissions))
                    {
                        bulkCopy.DestinationTableName = "[evvitor].[BulkPermission]";
                        // The rows must be in BulkPermission before the procedure runs, because it
                        // reads them by @bulkImportId.
                        bulkCopy.WriteToServer(dataTable);
                    }

                    SetCommandConnection(cmd, con);
                    // Using the same transaction as the bulk copy lets the procedure see the rows
                    // even before they are committed.
                    cmd.Transaction = sqlTrans;
                    // Runs through CommonUtility with the default wait-and-retry policy, not the
                    // provider's ExecuteNonQuery.
                    CommonUtility.ExecuteNonQuery(cmd, WaitAndRetry.Default);
                    return true;
                }
            }

            var evvitorTransaction = storage.GetTransaction();

            // if we're within a EvvitorTransaction we can find it in our ThreadSafeDictionary
            // if we're not, we can take the slower way and create a new SqlConnection
            if (evvitorTransaction != null && _sqlTransactionsByEvvitorTransaction.TryGetValue(evvitorTransaction.Id, out var existingSqlTransaction))
            {
                // Reuses the connection and transaction that belong to the Evvitor transaction, so
                // the permission changes commit or roll back with it.
                return CopyDataTablesAndSetPermissions(existingSqlTransaction.Connection, existingSqlTransaction);
            }

            // The configured impersonation wraps both opening the connection and the work done on
            // it.
            using (new ImpersonationScope(storage.Configuration.ImpersonationDomain, storage.Configuration.ImpersonationUser, storage.Configuration.ImpersonationPassword))
            using (var con = new SqlConnection(storage.Configuration.SystemSpecificConnectionString))
            {
                con.Open();
                // A null transaction means the bulk copy and the procedure run without an explicit
                // SqlTransaction.
                return CopyDataTablesAndSetPermissions(con, null);
            }

        }

        protected override void SetRelationAttributesInStorage(DbStorage storage, ISetRelationAttributeTypesCommand command)
        {
            var tenant = GetTenant(storage.Configuration);
            using (var cmd = new SqlCommand("evvitor.StoreRelationAttributesAndUpdateReference"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                AddClassParameter(cmd, "@tenant", tenant);
                // Each attribute pair is turned into a string/object pair so the JSON mapper can
                // serialize the values.
                AddStructuredParameter(cmd, "@relationAttributes", new KeyValueJsonMapper(command.RelationAttributeTypes.Select(kvp => new KeyValuePair<string, object>(kvp.Key, kvp.Value))));
                cmd.CommandTimeout = (int)TimeSpan.FromHours(1).TotalSeconds;
                ExecuteNonQuery(storage, cmd);
            }
        }

        protected override void SetSearchableAttributesInStorage(DbStorage storage, ISetSearchableAttributesCommand command)
        {
            var tenant = GetTenant(storage.Configuration);
            using (var cmd = new SqlCommand("evvitor.StoreSearchableAttributesAndRebuildSearchData"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                AddClassParameter(cmd, "@tenant", tenant);
                AddStructuredParameter(cmd, "@searchableAttributes", new StringsMapper(command.SearchableAttributeTypes, "Value"));
                AddStructuredParameter(cmd, "@keywordAttributes", new StringsMapper(command.KeywordAttributeTypes, "Value"));
                cmd.CommandTimeout = (int)TimeSpan.FromHours(1).TotalSeconds;
                ExecuteNonQuery(storage, cmd);
            }
        }

        /// <summary>
        /// Returns false when the hierarchy yields no rows, otherwise the result of the bulk import
        /// command. It throws when no matching SQL transaction exists.
        /// </summary>
        protected override bool UpdateHierarchyFromTransactionInStorage(DbStorage dbStorage, DbTransactionHierarchy hierarchy)
        {
            var tenant = GetTenant(dbStorage.Configuration);
            var bulkImportId = Guid.NewGuid();

            using (var dataTable = HierarchyUtility.CreateBulkHierarchyDataTable(hierarchy, tenant, bulkImportId))
            {
                // nothing to update, so we can skip the stored procedure call
                if (dataTable.Rows.Count == 0)
                {
                    // No rows means no staging data, so no procedure is called.
                    return false;
                }

                using (var cmd = new SqlCommand("evvitor.HierarchyBulkImport"))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // A timeout of 0 means no time limit.
                    cmd.CommandTimeout = 0;

                    AddClassParameter(cmd, "@tenant", tenant);
                    // The bulk import id is passed as a string here, matching the string given to
                    // ClearBulkImportData.
                    AddClassParameter(cmd, "@bulkImportId", bulkImportId.ToString());

                    var transactionItem = dbStorage.GetTransaction();

                    // This only works inside an Evvitor transaction that has a registered
                    // SqlTransaction. Otherwise it falls through to the NotSupportedException
                    // below.
                    if (transactionItem != null && _sqlTransactionsByEvvitorTransaction.TryGetValue(transactionItem.Id, out var existingEvvitorTransaction))
                    {
                        try
                        {
                            using (var bulkCopy = new SqlBulkCopy(existingEvvitorTransaction.Connection, SqlBulkCopyOptions.Default, existingEvvitorTransaction) { BulkCopyTimeout = 0 })
                            {
                                // The staging table name comes from the data table built by
                                // HierarchyUtility, so the table's name must match a table in the
                                // evvitor schema.
                                bulkCopy.DestinationTableName = "[evvitor].[" + dataTable.TableName+ "]";
                                bulkCopy.WriteToServer(dataTable);
                            }
                            SetCommandConnection(cmd, existingEvvitorTransaction.Connection);
                            cmd.Transaction = existingEvvitorTransaction;

                            // True only when ExecuteBulkImportCommand returns no items.
                            return !ExecuteBulkImportCommand(cmd).Any();
                        }
                        catch (Exception e)
                        {
                            // clean up the bulk import data;
                            // if clearing the data fails, the original exception is logged before the clearing exception is passed on
                            try
                            {
                                // Removes the staged rows tagged with this call's bulk import id.
                                ClearBulkImportData(dbStorage, bulkImportId.ToString(), tenant);
                            }
                            catch (Exception)
                            {
                                // Logs the first exception so it is not lost when the clearing
                                // error replaces it.
                                LoggingUtility.LogException(e);
                                // Rethrows the clearing exception, not the first one.
                                throw;
                            }
                            // When cleanup succeeds, the first exception is rethrown unchanged.
                            throw;
                        }
                    }

                    // Reached only when there is no transaction or none is registered for its id.
                    throw new NotSupportedException("Missing transaction in UpdateHierarchyFromTransactionInStorage");
                }
            }
        }

        protected override bool UpdateHierarchyInStorage(DbStorage storage, DbEntity parent, DbEntity child, string hierarchyName)
        {
            if (child == null)
            {
                // A null child or hierarchy name throws before any database work, while a null
                // parent is allowed.
                throw new ArgumentNullException("child");
            }
            if (hierarchyName == null)
            {
                throw new ArgumentNullException("hierarchyName");
            }

            using (var cmd = new SqlCommand("evvitor.UpdateHierarchy"))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                var tenant = GetTenant(storage.Configuration);
                AddClassParameter(cmd, "@tenant", tenant);
                AddClassParameter(cmd, "@name", hierarchyName);
                AddStructParameter(cmd, "@childEntityKey", child.EntityKey);
                // A null parent is sent as DBNull, which gives the child no parent in that
                // hierarchy.
                cmd.Parameters.AddWithValue("@newParentEntityKey", parent != null ? (object)parent.EntityKey : DBNull.Value);
                var result = ExecuteScalar(storage, cmd, 0);
                // A scalar result of 0 counts as success; any other value returns false.
                return result == 0;
            }
        }
    }
}
