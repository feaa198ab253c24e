/*
 * Implements the SQL Server side of the storage provider: opening, naming, maintaining, counting,
 * bulk importing into and deleting a tenant's storage, and building its entity hierarchy. Most
 * operations build a SqlCommand, add the tenant and other values through the Add*Parameter
 * helpers, and run it through ExecuteReader or ExecuteScalar. Those helpers first report the
 * command text and parameters to the storage's OnExecuteSqlCommand hook. If the storage has an
 * open transaction registered in _sqlTransactionsByEvvitorTransaction, they run on that
 * transaction's connection; otherwise they open a fresh connection under the configured
 * impersonation. RollbackSystemSpecificTransaction removes entries from that shared map.
 */
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using Microsoft.Win32;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.LinqUtility;
using Evvitor.Plugin.DatabaseStorage.SqlServer;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Evvitor.Plugin.DatabaseStorage
{
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        /// <summary>
        /// Builds the tenant's hierarchy from rows that each link a child entity to its direct
        /// parent. The condition ChildLevel - ParentLevel = 1 keeps only direct pairs, and the left
        /// outer join on the parent keeps rows whose parent key matches no entity.
        /// </summary>
        public override IStorageHierarchy CreateHierarchy(DbStorage storage)
        {
            using (var command = new SqlCommand(@"
                select ParentEntityKey, ChildEntityKey, Name, p.EntityType [ParentType], c.EntityType [ChildType]
                from evvitor.Hierarchy h
                left outer join evvitor.Entity p on h.Tenant = p.Tenant and h.ParentEntityKey = p.EntityKey
                join evvitor.Entity c on h.Tenant = c.Tenant and h.ChildEntityKey = c.EntityKey
                where h.Tenant = @tenant and ChildLevel - ParentLevel = 1"))
            {
                command.CommandType = CommandType.Text;
                var tenant = GetTenant(storage.Configuration);
                var hierarchy = new PrimaryKeyHierarchy(storage);
                AddClassParameter(command, "@tenant", tenant);
                // A failure while reading is logged and passed on, so no partly built hierarchy is
                // returned as if it were complete.
                try
                {
                    ExecuteReader(
                        storage,
                        command,
                        (r) =>
                        {
                            // Stays null for a root row: a ParentEntityKey of Guid.Empty, or a
                            // null one that Get turns into default(Guid), means the child has no
                            // parent.
                            DbEntity.Key parentKey = null;
                            var parentId = Get<Guid>(r, "ParentEntityKey");
                            if (parentId != Guid.Empty)
                            {
                                parentKey = new DbEntity.Key(storage, Get<string>(r, "ParentType"), parentId);
                            }

                            var childKey = new DbEntity.Key(storage, Get<string>(r, "ChildType"), Get<Guid>(r, "ChildEntityKey"));
                            var name = Get<string>(r, "Name");
                            // Each row gets a new dictionary, which is passed to
                            // hierarchy.UpdateHierarchy. The hierarchy object itself, not the
                            // values the reader returns, is what the method hands back.
                            var result = new Dictionary<IPrimaryKey, IHierarchyNode>();
                            hierarchy.UpdateHierarchy(parentKey, childKey, name, result);
                            return result;
                        });
                }
                catch (Exception ex)
                {
                    ex.LogException();
                    throw;
                }

                return hierarchy;
            }

        }

        public override StorageConnectionStringBuilder CreateLocationConnectionStringBuilder(string connectionString)
        {
            return PrivateCreateLocationConnectionStringBuilder(connectionString);
        }

        /// <summary>
        /// Returns false only when OpenStorage gives back no DbStorage, which includes the case
        /// where the schema check failed. Once the storage is open, the method returns true
        /// whatever ClearStorage reports and whether or not the database drop succeeds.
        /// </summary>
        public override bool DeleteStorage(string connectionString)
        {
            var storage = OpenStorage(connectionString) as DbStorage;
            if (storage == null)
            {
                return false;
            }
            var configuration = storage.Configuration;
            var tenant = GetTenant(storage.Configuration);
            var result = false;
            // The clear runs on its own impersonated connection and transaction rather than on the
            // storage's ambient transaction, so it commits independently of any open work.
            using (new ImpersonationScope(configuration.ImpersonationDomain, configuration.ImpersonationUser, configuration.ImpersonationPassword))
            {
                using (var connection = new SqlConnection(configuration.SystemSpecificConnectionString))
                {
                    connection.Open();
                    using (var systemTransaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        using (var command = new SqlCommand("evvitor.ClearStorage", connection, systemTransaction))
                        {
                            command.CommandType = CommandType.StoredProcedure;
                            // The timeout is in seconds, so clearing a large tenant may run for up
                            // to 50 minutes before SqlClient gives up.
                            command.CommandTimeout = 3000;
                            AddClassParameter(command, "@tenant", tenant);
                            // The stored procedure signals a completed clear by returning 1. Any
                            // other value leaves result false, and then the database is kept.
                            result = (int)command.ExecuteScalar(WaitAndRetry.Common) == 1;
                            systemTransaction.Commit();
                        }
                    }
                    connection.Close();
                }
            }

            // The database is dropped only after a successful clear, and only when the common
            // property sql.keep-empty-db is false or not set.
            if (result && !configuration.GetCommonProperty<bool>("sql.keep-empty-db"))
            {
                try
                {
                    var serverConnectionString = new SqlConnectionStringBuilder(configuration.SystemSpecificConnectionString);
                    var initialCatalog = serverConnectionString.InitialCatalog;
                    // The connection must not target the catalog it is about to drop, so
                    // InitialCatalog is blanked and the server's default database is used instead.
                    serverConnectionString.InitialCatalog = string.Empty;
                    serverConnectionString.MultipleActiveResultSets = true;
                    // Doubling any closing bracket keeps the name valid inside [ ]. For example, a
                    // catalog named a]b becomes [a]]b].
                    var quotedCatalog = initialCatalog.Replace("]", "]]");

                    using (new ImpersonationScope(configuration.ImpersonationDomain, configuration.ImpersonationUser, configuration.ImpersonationPassword))
                    {
                        using (var connection = new SqlConnection(serverConnectionString.ConnectionString))
                        {
                            connection.Open();
                            // Setting the database to single_user with rollback immediate ends
                            // other sessions and rolls back their work. Without that step, drop
                            // database fails while any connection is still open.
                            using (var command = new SqlCommand($"alter database [{quotedCatalog}] set single_user with rollback immediate; drop database [{quotedCatalog}];", connection))
                            {
                                command.ExecuteNonQuery(WaitAndRetry.Common);
                            }
                            connection.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed drop is only logged. The tenant's data has already been cleared and
                    // committed at this point.
                    ex.LogException();
                }
            }

            return true;
        }

        /// <summary>
        /// Counts the tenant's entities that pass the type filters and the attribute filter for one
        /// culture. Attribute rows are pivoted into one row per entity with a column for each
        /// filtered attribute type, and the outer conditions are then applied to those columns.
        /// </summary>
        public override int GetCount(DbStorage storage, ViewFilter attributeFilter, CultureInfo culture, IEnumerable<Type> entityTypeFilter, IEnumerable<string> typeStringFilter)
        {
            var tenant = GetTenant(storage.Configuration);
            if (storage == null)
            {
                return 0;
            }

            using (var command = new SqlCommand("evvitor.Search"))
            {
                command.CommandType = CommandType.Text;
                // Each filter key is stripped of its outer brackets and then quoted twice: once as
                // a column identifier and once as a string literal. For example, key [Name] gives
                // [Name] and 'Name', and key O'Hara gives [O'Hara] and 'O''Hara'.
                var attributeFilters = (attributeFilter?.AllKeys).CheckNull().Select(t => new
                {
                    AttributeType = "[" + t.Trim('[', ']').Replace("]", "]]") + "]",
                    AttributeTypeBraced = "'" + t.Trim('[', ']').Replace("'", "''") + "'",
                });

                var innerAttributeTypes = string.Join(", ", attributeFilters.Select(t => t.AttributeType).Distinct());
                var innerAttributeTypesQuoted = string.Join(", ", attributeFilters.Select(t => t.AttributeTypeBraced).Distinct());
                // True only when there is at least one key and every key, without brackets, is in
                // storage.SearchableAttributes. In that case the query reads evvitor.SearchData
                // instead of evvitor.Attribute.
                var isSearchable = attributeFilter?.AllKeys.IsNotEmpty() == true && attributeFilter.AllKeys.CheckNull().Select(k => k.Trim('[', ']')).All(storage.SearchableAttributes.Contains);

                var innerAttributeConditions = CreateAttributeFilterConditionsForInnerSearch(attributeFilter, null, isSearchable);
                var conditions = CreateConditions(attributeFilter);
                // Only a real condition gets the "and " prefix, because it is appended after
                // "where 0 = 0". Blank text and the EMPTY_BRACES value are left unchanged here.
                if (!string.IsNullOrWhiteSpace(conditions) && conditions != EMPTY_BRACES)
                {
                    conditions = "and " + conditions;
                }
                string innerConditions = null;
                if (innerAttributeConditions.IsNotEmpty())
                {
                    // The inner conditions are or-joined so that an attribute row is kept when it
                    // satisfies any one of them. The pivot then gathers the kept rows by entity.
                    innerConditions = "and (" + string.Join(" or ", innerAttributeConditions) + ")";
                }
                if ((attributeFilter?.AllKeys).IsEmpty())
                {
                    // Pivot needs at least one column in its "for ... in" list. With no filter keys,
                    // the placeholder X keeps the statement valid; it matches no attribute and
                    // yields a null column.
                    innerAttributeTypesQuoted = "'X'";
                    innerAttributeTypes = "[X]";
                }

                // An EMPTY_BRACES result means there is nothing to filter on, so it is replaced
                // with an empty string rather than being placed into the SQL.
                if (EMPTY_BRACES.Equals(conditions))
                {
                    conditions = string.Empty;
                }
                // Entity types are matched by their CLR Name, written as N'...' Unicode literals
                // with any single quotes doubled.
                var entityTypes = string.Join(", ", entityTypeFilter.Select(t => "N'" + t.Name.Replace("'", "''") + "'"));
                var typeStrings = string.Join(", ", typeStringFilter.Select(t => "N'" + t?.Replace("'", "''") + "'"));

                // With no filter keys, the join is a left outer join so that entities without
                // matching attribute rows still appear once and are counted. The LCID list accepts
                // the requested culture or 127, the invariant culture.
                command.CommandText = $@"
                    select count(*)
                    from
                    (
                        select EntityKey, EntityType, {innerAttributeTypes}
                        from
                        (
                            select i.EntityKey, i.EntityType, s.Type, s.Value
                            from
                            (
                                select
                                    m1.EntityKey,
                                    m1.EntityType
                                from
                                    evvitor.Entity m1 with (NOLOCK)
                                where
                                    m1.Tenant = @tenant
                                    {(entityTypeFilter.IsEmpty() ? "" : $"and m1.EntityType in ({entityTypes})")}
                                    {(typeStringFilter.IsEmpty() ? "" : $"and m1.Type in ({typeStrings})")}
                            ) i
                            {((attributeFilter?.AllKeys).IsEmpty() ? "left outer " : "")}join evvitor.{(isSearchable ? "SearchData" : "Attribute")} s with (nolock)
                                on s.Tenant = @tenant
                                    and s.EntityKey = i.EntityKey
                                    and s.Type in ({innerAttributeTypesQuoted})
                                    and s.LCID in (@culture,127)
                                    {innerConditions}
                        ) d
                        pivot
                        (
                            max(Value)
                            for Type in ({innerAttributeTypes})
                        ) piv
                    ) m
                    where 0 = 0
                        {conditions}";

                AddClassParameter(command, "@tenant", tenant);
                // A null culture falls back to the data culture supplied by ExternalServices.
                AddStructParameter(command, "@culture", culture?.LCID ?? ExternalServices.GetDataCulture().LCID);
                return ExecuteScalar<int>(storage, command);
            }
        }

        /// <summary>
        /// Produces the tenant followed by the connection detail for InitialCatalog in parentheses.
        /// </summary>
        public override string GetStorageName(DbStorage storage)
        {
            return
                GetTenant(storage.Configuration) + " (" + storage.Configuration.ConnectionDetail(InitialCatalog) + ")";
        }

        /// <summary>
        /// Runs the evvitor.Maintain procedure on a thread-pool task with a ten-minute command
        /// timeout. A SqlException is logged and turns the task result into false; any other
        /// exception faults the task instead.
        /// </summary>
        public override Task<bool> MaintainAsync(DbStorage storage)
        {
            return Task.Run(
                () =>
                {
                    LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "Starting Maintain Stored Procedure");
                    var connectionString = new SqlConnectionStringBuilder(storage.Configuration.SystemSpecificConnectionString);
                    using (new ImpersonationScope(storage.Configuration.ImpersonationDomain, storage.Configuration.ImpersonationUser, storage.Configuration.ImpersonationPassword))
                    {
                        using (var connection = new SqlConnection(connectionString.ConnectionString))
                        {
                            try
                            {
                                connection.Open();
                                // Forwards server messages raised on this connection to the system
                                // event log.
                                connection.InfoMessage += (s, e) => 
                                {
                                    LoggingUtility.LogInformation(ExternalServices.SystemEventLog, 0, "SQL Server Storage Output: {0}", e.Message);
                                };
                                using (var command = new SqlCommand("evvitor.Maintain"))
                                {
                                    command.CommandType = CommandType.StoredProcedure;
                                    command.CommandTimeout = 600;
                                    ExecuteNonQuery(storage, command, null);
                                }
                                connection.Close();
                            }
                            catch (SqlException ex)
                            {
                                LoggingUtility.LogException(ExternalServices.SystemEventLog, ex);
                                return false;
                            }
                        }
                    }
                    LoggingUtility.LogVerbose(ExternalServices.SystemEventLog, 0, "Finished Maintain Stored Procedure");
                    return true;
                });
        }

        /// <summary>
        /// Opens the storage through the base class, then checks the schema in InfoOnly mode. A
        /// SqlException during that check closes the storage and returns null, and callers such as
        /// DeleteStorage treat the null as failure.
        /// </summary>
        public override IStorage OpenStorage(string connectionString)
        {
            var result = base.OpenStorage(connectionString);

            if (result is DbStorage storage)
            {
                try
                {
                    var dbConfig = storage.Configuration;
                    UpdateSchemaIfNeeded(dbConfig, DbConfiguration.Mode.InfoOnly);
                }
                catch (SqlException ex)
                {
                    ex.LogException();
                    result.Close(false);
                    return null;
                }
            }
            return result;
        }

        public override void RollbackSystemSpecificTransaction(DbTransaction transaction)
        {
            // TryRemove makes the rollback run at most once for each transaction id; a second
            // call, or a call for an id that was never registered, does nothing.
            if (_sqlTransactionsByEvvitorTransaction.TryRemove(transaction.Id, out var systemTransaction))
            {
                // The connection is captured first because SqlTransaction.Connection returns null
                // once the transaction has been rolled back, and it is needed afterwards for
                // disposal.
                var connection = systemTransaction.Connection;
                systemTransaction.Rollback();
                systemTransaction.Dispose();
                connection?.Dispose();
            }
        }

        public override IEnumerable<Tuple<Guid, string>> RunBulkImportToStorage(DbStorage storage, BulkData importData, IEventLog log)
        {
            IEnumerable<Tuple<Guid, string>> result = default;

            var tenant = GetTenant(storage.Configuration);
            // Uses a dedicated connection with pooling and MARS disabled. The application name
            // carries the import id, so the import's sessions can be told apart on the server.
            var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(storage.Configuration.SystemSpecificConnectionString)
            {
                MultipleActiveResultSets = false,
                ApplicationName = $"Evvitor_BulkImport_{importData.Id}",
                Pooling = false
            };
            // Server info messages go to the caller's log. They are dropped when no log was given.
            SqlInfoMessageEventHandler bulkImporterSqlInfoMessageHandler = (s, e) =>
            {
                if (log != null)
                {
                    LoggingUtility.LogInformation(log, 0, "SQL Server Storage Output: {0}", e.Message);
                }
            };

            try
            {
                using (new MonitoringScope($"Running bulk import with id: {importData.Id}"))
                {
                    result = RunBulkImportToStorage(storage, importData, tenant, sqlConnectionStringBuilder, bulkImporterSqlInfoMessageHandler);
                }
            }
            catch(Exception ex)
            {
                // The failure is logged to the given log, or to the system event log when none was
                // given, and then rethrown unchanged.
                LoggingUtility.LogException(log ?? ExternalServices.SystemEventLog, ex);
                throw;
            }

            // A null result from the inner overload is turned into an empty sequence, so callers
            // never receive null.
            return result ?? Enumerable.Empty<Tuple<Guid, string>>();
        }

        /// <summary>
        /// SqlClient treats a parameter whose Value is null as not supplied, so a null reference is
        /// sent as DBNull.Value to arrive as SQL NULL.
        /// </summary>
        internal void AddClassParameter<T>(SqlCommand command, string parameterName, T value) where T : class
        {
            if (value == null)
            {
                command.Parameters.AddWithValue(parameterName, DBNull.Value);
            }
            else
            {
                command.Parameters.AddWithValue(parameterName, value);
            }
        }

        internal void AddStructParameter<T>(SqlCommand command, string parameterName, T value) where T : struct
        {
            command.Parameters.AddWithValue(parameterName, value);
        }

        /// <summary>
        /// Adds a table-valued parameter typed by records.TypeName. SqlClient rejects an empty
        /// SqlDataRecord enumeration, so an empty set is sent as null, which the server receives as
        /// an empty table. Counting enumerates the records once, and sending them enumerates them
        /// again.
        /// </summary>
        internal void AddStructuredParameter<TRecords>(SqlCommand command, string parameterName, TRecords records) where TRecords : IEnumerable<SqlDataRecord>, ISqlTypeName
        {
            var parameter = new SqlParameter
            {
                ParameterName = parameterName,
                SqlDbType = SqlDbType.Structured,
                TypeName = records.TypeName
            };
            if(Enumerable.Count<SqlDataRecord>(records) == 0)
            {
                parameter.Value = null;
            }
            else
            {
                parameter.Value = records;
            }

            command.Parameters.Add(parameter);
        }

        internal IEnumerable<TValue> ExecuteReader<TValue>(DbStorage storage, SqlCommand command, Func<SqlDataReader, TValue> readMethod)
        {
            // Reports the command to the storage's hook before it runs. Building the dictionary
            // throws if two parameters share a name.
            storage.OnExecuteSqlCommand?.Invoke(command.CommandText, command.Parameters.AsEnumerable().ToDictionary(p => p.ParameterName, p => p.Value));

            IEnumerable<TValue> result;
            var sqlTransaction = storage.GetTransaction();
            // When the storage has an active transaction registered in the shared map, the command
            // joins that transaction on its connection, which stays open afterwards. Otherwise a
            // new impersonated connection is used and then disposed.
            if (sqlTransaction != null && _sqlTransactionsByEvvitorTransaction.TryGetValue(sqlTransaction.Id, out var systemTransaction))
            {
                SetCommandConnection(command, systemTransaction.Connection);
                command.Transaction = systemTransaction;
                result = command.ExecuteReader(readMethod, WaitAndRetry.Common);
            }
            else
            {
                using (new ImpersonationScope(storage.Configuration.ImpersonationDomain, storage.Configuration.ImpersonationUser, storage.Configuration.ImpersonationPassword))
                {
                    using (var connection = new SqlConnection(storage.Configuration.SystemSpecificConnectionString))
                    {
                        connection.Open();
                        SetCommandConnection(command, connection);
                        result = command.ExecuteReader(readMethod, WaitAndRetry.Common);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Follows the same transaction-or-new-connection choice as ExecuteReader. A scalar that is
        /// not of type T, including DBNull, yields defaultValue. For example, count(*) returns int,
        /// so asking for long gives defaultValue and not the count.
        /// </summary>
        internal T ExecuteScalar<T>(DbStorage dbStorage, SqlCommand command, T defaultValue = default(T))
        {
            dbStorage.OnExecuteSqlCommand?.Invoke(command.CommandText, command.Parameters.AsEnumerable().ToDictionary(p => p.ParameterName, p => p.Value));

            var sqlTransaction = dbStorage.GetTransaction();
            if(sqlTransaction != null && _sqlTransactionsByEvvitorTransaction.TryGetValue(sqlTransaction.Id, out var systemTransaction))
            {
                SetCommandConnection(command, systemTransaction.Connection);
                command.Transaction = systemTransaction;
                return command.ExecuteScalar(WaitAndRetry.Common) is T result ? result : defaultValue;
            }
            using (new ImpersonationScope(dbStorage.Configuration.ImpersonationDomain, dbStorage.Configuration.ImpersonationUser, dbStorage.Configuration.ImpersonationPassword))
            {
                using (var connection = new SqlConnection(dbStorage.Configuration.SystemSpecificConnectionString))
                {
                    connection.Open();
                    SetCommandConnection(command, connection);
                    return command.ExecuteScalar(WaitAndRetry.Common) is T result ? result : defaultValue;
                }
            }
        }

        internal T ExecuteScalar<T>(DbStorage dbStorage, string storedProcedureName, Action<SqlCommand> prepareParametersAction, T defaultValue = default(T))
        {
            var tenant = GetTenant(dbStorage.Configuration);
            using (new ImpersonationScope(dbStorage.Configuration.ImpersonationDomain, dbStorage.Configuration.ImpersonationUser, dbStorage.Configuration.ImpersonationPassword))
            {
                using (var connection = new SqlConnection(dbStorage.Configuration.SystemSpecificConnectionString))
                {
                    connection.Open();
                    using (var command = new SqlCommand("evvitor." + storedProcedureName, connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        prepareParametersAction?.Invoke(command);

                        AddClassParameter(command, "@tenant", tenant);
                        dbStorage.OnExecuteSqlCommand?.Invoke(command.CommandText, command.Parameters.AsEnumerable().ToDictionary(p => p.ParameterName, p => p.Value));
                        return command.ExecuteScalar(WaitAndRetry.Common) is T result ? result : defaultValue;
                    }
                }
            }
        }

        /// <summary>
        /// Returns defaultValue for SQL NULL. A value of a different type is converted with
        /// Convert.ChangeType, and a failed conversion becomes an InvalidCastException that names
        /// the column. For example, an int column holding 5 read as long gives 5L.
        /// </summary>
        internal static T Get<T>(SqlDataReader reader, string columnName, T defaultValue)
        {
            if (reader[columnName] == DBNull.Value)
            {
                return defaultValue;
            }
            if (!(reader[columnName] is T))
            {
                try
                {
                    return (T)Convert.ChangeType(reader[columnName], typeof(T));
                }
                catch (Exception ex)
                {
                    throw new InvalidCastException($"The content of column {columnName} is not of type {typeof(T).FullName}.", ex);
                }
            }
            return (T)reader[columnName];
        }

        /// <summary>
        /// Stricter than the overload above: SQL NULL gives default(T), and any type mismatch
        /// throws without trying a conversion. For example, an int column read as long throws
        /// InvalidCastException.
        /// </summary>
        internal static T Get<T>(SqlDataReader reader, string columnName)
        {
            if (reader[columnName] == DBNull.Value)
            {
                return default(T);
            }
            if (!(reader[columnName] is T))
            {
                throw new InvalidCastException($"The content of column {columnName} is not of type {typeof(T).FullName}.");
            }
            return (T)reader[columnName];
        }
    }
}
