/*
 * Builds and runs the SQL Server commands behind this storage provider: stored-procedure calls
 * that withdraw special permissions or clear bulk-import data, and text commands for find and view
 * searches. Every command carries the tenant taken from the storage configuration, plus typed
 * parameters added through the nullable, struct, class and structured helpers. ExecuteNonQuery and
 * ExecuteReader run a command on the SqlTransaction that _sqlTransactionsByEvvitorTransaction maps
 * to the storage's current transaction when there is one. Otherwise they open a fresh connection
 * inside an impersonation scope. Search methods turn rows into (key, type) tuples and gather
 * paging, total count and version entities as the rows are read.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Permissions.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.DatabaseStorage;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlQueryGenerators;
using Evvitor.Plugin.DatabaseStorage.SupportingTypes;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Serialization;

namespace Evvitor.Plugin.DatabaseStorage
{
  public sealed partial class SqlServerStorageProvider : DbStorageProvider
  {
    /// <summary>
    /// Sends the keys of all given entities to the stored procedure as one table-valued parameter
    /// built by GuidsMapper, together with the tenant. ExecuteNonQuery decides whether the call
    /// joins the storage's open transaction or uses its own connection.
    /// </summary>
    protected override void WithdrawAllSpecialPermissionsForEntitiesInStorage(
      DbStorage dbStorage,
      IEnumerable<DbEntity> entities)
    {
      // Empty input returns before any command is built, so the database is never called with an
      // empty key table.
      if (entities.IsEmpty<DbEntity>())
        return;
      IEnumerable<Guid> guids = entities.Select<DbEntity, Guid>(e => e.EntityKey);
      string tenant = SqlServerStorageProvider.GetTenant(dbStorage.Configuration);
      using (SqlCommand command = new SqlCommand("evvitor.WithdrawAllSpecialPermissionsForEntities"))
      {
        command.CommandTimeout = SqlServerStorageProvider._permissionTimeout.Value;
        command.CommandType = CommandType.StoredProcedure;
        this.AddStructuredParameter<GuidsMapper>(command, "@entityKeys", new GuidsMapper(guids));
        this.AddClassParameter<string>(command, "@tenant", tenant);
        this.ExecuteNonQuery(dbStorage, command);
      }
    }

    /// <summary>
    /// Same flow as the entity variant, but the procedure returns rows. Each row becomes an
    /// (EntityKey, EntityType) pair, read by column name.
    /// </summary>
    protected override IEnumerable<(Guid, string)> WithdrawAllSpecialPermissionsForUsersInStorage(
      DbStorage dbStorage,
      IEnumerable<DbUser> users)
    {
      // Returns an empty sequence rather than null, so callers can enumerate the result without a
      // check.
      if (users.IsEmpty<DbUser>())
        return Enumerable.Empty<(Guid, string)>();
      IEnumerable<Guid> guids = users.Select<DbUser, Guid>(e => e.EntityKey);
      string tenant = SqlServerStorageProvider.GetTenant(dbStorage.Configuration);
      using (SqlCommand command = new SqlCommand("evvitor.WithdrawAllSpecialPermissionsForUsers"))
      {
        command.CommandTimeout = SqlServerStorageProvider._permissionTimeout.Value;
        command.CommandType = CommandType.StoredProcedure;
        this.AddStructuredParameter<GuidsMapper>(command, "@userKeys", new GuidsMapper(guids));
        this.AddClassParameter<string>(command, "@tenant", tenant);
        return this.ExecuteReader<(Guid EntityKey, string EntityType)>(dbStorage, command, r =>
        {
          Guid key = SqlServerStorageProvider.Get<Guid>(r, "EntityKey");
          string type = SqlServerStorageProvider.Get<string>(r, "EntityType");
          return (key, type);
        });
      }
    }

    /// <summary>
    /// Adds a parameter for a nullable value type so that a missing value still reaches the server
    /// as a typed NULL where the type is known.
    /// </summary>
    private void AddNullableParameter<T>(
      SqlCommand command,
      string parameterName,
      T? value)
      where T : struct
    {
      if (value.HasValue)
      {
        // A boxed Nullable that has a value boxes as the plain T, so AddWithValue infers the SQL
        // type from T itself.
        command.Parameters.AddWithValue(parameterName, value);
      }
      else
      {
        // For null, the SQL type is chosen from T. For example, an int? that is null becomes an
        // Int parameter holding DBNull. Types not listed, such as Guid or DateTime, fall to the
        // last branch, which leaves the type to be inferred from DBNull.
        if (typeof (int).Equals(typeof (T)))
          command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.Int)
          {
            Value = DBNull.Value
          });
        else if (typeof (long).Equals(typeof (T)))
          command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.BigInt)
          {
            Value = DBNull.Value
          });
        else if (typeof (bool).Equals(typeof (T)))
          command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.Bit)
          {
            Value = DBNull.Value
          });
        else if (typeof (double).Equals(typeof (T)))
          command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.Float)
          {
            Value = DBNull.Value
          });
        else if (typeof (float).Equals(typeof (T)))
          command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.Real)
          {
            Value = DBNull.Value
          });
        else if (typeof (short).Equals(typeof (T)))
          command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.SmallInt)
          {
            Value = DBNull.Value
          });
        else if (typeof (byte).Equals(typeof (T)))
          command.Parameters.Add(new SqlParameter(parameterName, SqlDbType.TinyInt)
          {
            Value = DBNull.Value
          });
        else
          command.Parameters.AddWithValue(parameterName, DBNull.Value);
      }
    }

    /// <summary>
    /// Adds the entity's key, origin, attributes and tenant. The tenant comes from the entity's own
    /// DbStorage configuration. The parameter names must match those the target procedure declares.
    /// </summary>
    private void AddParameters(SqlCommand command, DbEntity entity)
    {
      string tenant = SqlServerStorageProvider.GetTenant(entity.DbStorage.Configuration);
      this.AddStructParameter<Guid>(command, "@entityKey", entity.EntityKey);
      this.AddClassParameter<string>(command, "@originApp", entity.OriginApp);
      this.AddClassParameter<string>(command, "@originKey", entity.OriginKey);
      this.AddStructuredParameter<EntityAttributesMapper>(command, "@attributes", new EntityAttributesMapper(entity.Attributes));
      this.AddClassParameter<string>(command, "@tenant", tenant);
    }

    private void AddSearchArgsFilterModeParameter(
      SqlCommand command,
      string parameterName,
      SearchArgsFilterMode mode)
    {
      bool? filterValue;
      // Maps the mode to a nullable bit: Include sends 1, Exclude sends 0, and Ignore or any other
      // value sends NULL through AddNullableParameter.
      switch (mode)
      {
        case SearchArgsFilterMode.Include:
          filterValue = new bool?(true);
          break;
        case SearchArgsFilterMode.Exclude:
          filterValue = new bool?(false);
          break;
        case SearchArgsFilterMode.Ignore:
          filterValue = new bool?();
          break;
        default:
          filterValue = new bool?();
          break;
      }
      this.AddNullableParameter<bool>(command, parameterName, filterValue);
    }

    private void ClearBulkImportData(DbStorage storage, string importId, string tenant)
    {
      // A CommandTimeout of 0 lets SqlCommand wait without limit, since clearing a large import
      // can run long.
      using (SqlCommand command = new SqlCommand("evvitor.ClearBulkImportData")
      {
        CommandType = CommandType.StoredProcedure,
        CommandTimeout = 0
      })
      {
        this.AddClassParameter<string>(command, "@tenant", tenant);
        this.AddClassParameter<string>(command, "@bulkImportId", importId);
        this.ExecuteNonQuery(storage, command);
      }
    }

    /// <summary>
    /// Turns creation information into a storage entity. A null argument yields null. Known
    /// EntityType names are built through dbStorage.GetEntity with the matching constructor.
    /// </summary>
    private DbEntity CreateEntity(
      DbStorage dbStorage,
      DbEntityCreationInformation dbEntityCreationInformation)
    {
      if (dbEntityCreationInformation == null)
        return null;
      switch (dbEntityCreationInformation.EntityType)
      {
        case "IItem":
          return dbStorage.GetEntity<DbItem, DbEntityCreationInformation>(dbEntityCreationInformation, (ss, cc) => new DbItem(ss, cc));
        case "IShape":
          return dbStorage.GetEntity<DbShape, DbEntityCreationInformation>(dbEntityCreationInformation, (ss, cc) => new DbShape(ss, cc));
        case "IUser":
          return dbStorage.GetEntity<DbUser, DbEntityCreationInformation>(dbEntityCreationInformation, (ss, cc) => new DbUser(ss, cc));
        case "IUserGroup":
          return dbStorage.GetEntity<DbUserGroup, DbEntityCreationInformation>(dbEntityCreationInformation, (ss, cc) => new DbUserGroup(ss, cc));
        case "IDiagram":
          return dbStorage.GetEntity<DbDiagram, DbEntityCreationInformation>(dbEntityCreationInformation, (ss, cc) => new DbDiagram(ss, cc));
        // An unknown EntityType name is resolved by the runtime type of the information object
        // instead.
        default:
          DbEntity entity;
          switch (dbEntityCreationInformation)
          {
            case DbFileCreationInformation creationInformation:
              entity = dbStorage.GetEntity<DbFile, DbFileCreationInformation>(creationInformation, (ss, cc) => new DbFile(ss, cc));
              break;
            case DbEntityFromCacheCreationInformation cacheCreationInformation:
              // Cached information already holds its entity, so it is returned without going
              // through GetEntity.
              entity = cacheCreationInformation.Entity;
              break;
            default:
              throw new InvalidOperationException("Invalid type of DbEntityCreationInformation");
          }
          return entity;
      }
    }

    /// <summary>
    /// Creates a marker table and inserts one row, waiting while the table already exists. It opens
    /// and closes the given connection on every attempt. At most 180 retries of 10 seconds each
    /// allow about 30 minutes of waiting. After that, the next matching error is no longer caught
    /// and propagates.
    /// </summary>
    private void CreateLockTable(SqlConnection connection)
    {
      bool lockPending = true;
      int retries = 0;
      do
      {
        try
        {
          // The connection is reopened on each pass because the finally block closes it after
          // every attempt.
          connection.Open();
          using (SqlCommand command = new SqlCommand("create table [dbo].[LockTableForUpgrade] ([Created] [datetime] NOT NULL); insert into [dbo].[LockTableForUpgrade] values (getutcdate());", connection))
          {
            try
            {
              command.ExecuteNonQuery();
              lockPending = false;
            }
            catch (SqlException ex) when (ex.Number == 2714 && retries < 180)
            {
              // 2714 is the SQL Server error for an object name that already exists. The table
              // still exists, so the loop sleeps and tries again.
              Thread.Sleep(10000);
              ++retries;
            }
          }
        }
        catch (SqlException ex) when (ex.Number == -2 && retries < 180)
        {
          // -2 is the SqlClient timeout number. It is caught here whether it came from Open or
          // from the command, and the loop retries on the same schedule.
          Thread.Sleep(10000);
          ++retries;
        }
        finally
        {
          // Closing in finally leaves the connection closed after success, after a retry and after
          // an uncaught exception alike.
          connection.Close();
        }
      }
      while (lockPending && retries <= 180);
    }

    /// <summary>
    /// Builds the in-memory table for a bulk permission import: key columns, plus one bit column
    /// per permission type. Each granted entry is then added through AddPermissionEntryToDataTable.
    /// </summary>
    private DataTable CreatePermissionDataTable(
      string tenant,
      Guid bulkImportId,
      EntityUserPermissions<Guid> grantedPermissions)
    {
      DataTable dataTable = new DataTable("BulkPermission");
      // Setting default values means every new row gets this import id and tenant without the row
      // helper setting them.
      dataTable.Columns.Add("BulkImportId", typeof (Guid)).DefaultValue = bulkImportId;
      dataTable.Columns.Add("Tenant", typeof (string)).DefaultValue = tenant;
      DataColumn entityKeyColumn = dataTable.Columns.Add("EntityKey", typeof (Guid));
      DataColumn userKeyColumn = dataTable.Columns.Add("UserKey", typeof (Guid));
      Dictionary<PermissionType, DataColumn> permissionColumns = new Dictionary<PermissionType, DataColumn>();
      foreach (PermissionType permissionType in SqlServerStorageProvider.GetAllPermissionTypes())
      {
        // None gets no column. Every other type gets a bool column that defaults to false, so
        // permissions not set on a row stay false.
        if (permissionType != PermissionType.None)
        {
          permissionColumns.Add(permissionType, dataTable.Columns.Add(SqlServerStorageProvider.GetPermissionTypeColumnName(permissionType), typeof (bool)));
          permissionColumns[permissionType].DefaultValue = false;
        }
      }
      foreach (KeyValuePair<Guid, UserPermissions<Guid>> grantedPermission in grantedPermissions)
        SqlServerStorageProvider.AddPermissionEntryToDataTable(dataTable, entityKeyColumn, userKeyColumn, permissionColumns, grantedPermission);
      return dataTable;
    }

    private IEnumerable<Tuple<Guid, string>> ExecuteBulkImportCommand(SqlCommand cmd)
    {
      // Runs the command through CommonUtility with the common retry policy and maps each row to a
      // key and type tuple. Unlike ExecuteReader, this method attaches no connection or
      // transaction and does not call OnExecuteSqlCommand.
      return CommonUtility.ExecuteReader<Tuple<Guid, string>>(cmd, reader =>
      {
        Guid key = SqlServerStorageProvider.Get<Guid>(reader, "EntityKey");
        string entityType = SqlServerStorageProvider.Get<string>(reader, "EntityType");
        return Tuple.Create<Guid, string>(key, entityType);
      }, WaitAndRetry.Common);
    }

    /// <summary>
    /// Runs the find command that the FindArgsCommandBuilder builds for the request; the rows come
    /// back in the order of the request.
    /// </summary>
    protected override IEnumerable<Tuple<Guid, string>> SearchInStorage(
      DbStorage storage,
      IFindArgs findArgs,
      out IDictionary<Guid, string> additionalEntities,
      out int totalCount)
    {
      string tenant = SqlServerStorageProvider.GetTenant(storage.Configuration);
      // The builder returns the command text and flags that say whether container or non-container
      // entities are searched. The searchContainer flag later decides whether version columns are
      // read.
      FindArgsCommandBuilder.GetFindArgsSearchCommand(storage, tenant, findArgs, storage.SearchableAttributes, out DbEntity _, out bool searchNonContainer, out bool searchContainer, out string commandText);
      // ToList runs inside the using block, so all rows are read before the command is disposed.
      using (SqlCommand command = this.CreateSearchCommand(commandText, tenant, findArgs.Hierarchy))
        return this.ExecuteIFindArgsCommand(storage, findArgs, command, searchNonContainer, searchContainer, out long _, out additionalEntities, out totalCount, out bool _).ToList();
    }

    /// <summary>
    /// Runs the view command that the ViewArgsCommandBuilder builds for the request.
    /// </summary>
    protected override IEnumerable<Tuple<Guid, string>> SearchInStorage(
      DbStorage storage,
      IViewArgs viewArgs,
      out IDictionary<Guid, string> additionalEntities,
      out int totalCount)
    {
      string tenant = SqlServerStorageProvider.GetTenant(storage.Configuration);
      ViewArgsCommandBuilder.GetViewArgsSearchCommand(storage, tenant, viewArgs, storage.SearchableAttributes, out DbEntity _, out bool searchNonContainer, out bool searchContainer, out string commandText);
      // Same flow as the find search, using the view builder and the view executor.
      using (SqlCommand command = this.CreateSearchCommand(commandText, tenant, viewArgs.Hierarchy))
        return this.ExecuteIViewArgsCommand(storage, viewArgs, command, searchNonContainer, searchContainer, out long _, out additionalEntities, out totalCount, out bool _).ToList();
    }

    /// <summary>
    /// The command of a find or view text. The text embeds the tenant itself; its hierarchy join
    /// reads the tenant, the hierarchy's name and its depth from parameters.
    /// </summary>
    public SqlCommand CreateSearchCommand(string commandText, string tenant, Hierarchy hierarchy)
    {
      // The caller owns the returned command and must dispose it. The hierarchy parameters are
      // added only when a hierarchy is given.
      SqlCommand command = new SqlCommand(commandText) { CommandType = CommandType.Text };
      this.AddClassParameter<string>(command, "@tenant", tenant);
      if (hierarchy != null)
      {
        this.AddClassParameter<string>(command, "@hierarchyName", hierarchy.Name);
        this.AddStructParameter<int>(command, "@depth", hierarchy.Depth);
      }
      return command;
    }

    /// <summary>
    /// Maps each row of a find search to a key and type tuple. The row callback also updates
    /// captured locals for page, total count and version entities.
    /// </summary>
    private IEnumerable<Tuple<Guid, string>> ExecuteIFindArgsCommand(
      DbStorage storage,
      IFindArgs findArgs,
      SqlCommand command,
      bool searchNonContainer,
      bool searchContainer,
      out long page,
      out IDictionary<Guid, string> additionalEntities,
      out int totalCount,
      out bool hasSelectedEntity)
    {
      // -1 marks that no page value has been read.
      long innerPage = -1;
      Dictionary<Guid, string> localAdditionalEntities = new Dictionary<Guid, string>();
      int innerTotalCount = 0;
      IEnumerable<Tuple<Guid, string>> source = this.ExecuteReader<Tuple<Guid, string>>(storage, command, r =>
      {
        Guid key = SqlServerStorageProvider.Get<Guid>(r, "EntityKey");
        string entityType = SqlServerStorageProvider.Get<string>(r, "EntityType");
        // With paging, the page is read on every row, so the last row read sets the value.
        if (findArgs.Paging != null)
          innerPage = SqlServerStorageProvider.Get<long>(r, "Page");
        // totalCount is read until a non-zero value arrives. For example, if the first row reports
        // 42, later rows are not read for it.
        if (innerTotalCount == 0)
          innerTotalCount = SqlServerStorageProvider.Get<int>(r, "totalCount");
        if (searchContainer)
        {
          Guid guid = SqlServerStorageProvider.Get<Guid>(r, "VersionEntityKey");
          string name = SqlServerStorageProvider.Get<string>(r, "VersionEntityType");
          Guid empty = Guid.Empty;
          // Rows with an empty version key are skipped. For a repeated key, the first name seen is
          // kept.
          if (!empty.Equals(guid) && !localAdditionalEntities.ContainsKey(guid))
            localAdditionalEntities.Add(guid, name);
        }
        return Tuple.Create<Guid, string>(key, entityType);
      });
      // page and totalCount copy the locals' values at this moment. additionalEntities is the same
      // dictionary the callback fills, so its entries appear as rows are read.
      page = innerPage;
      additionalEntities = localAdditionalEntities;
      totalCount = innerTotalCount;
      hasSelectedEntity = findArgs.Paging?.SelectedEntity != null;
      return source;
    }

    private IEnumerable<Tuple<Guid, string>> ExecuteIViewArgsCommand(
      DbStorage storage,
      IViewArgs viewArgs,
      SqlCommand command,
      bool searchNonContainer,
      bool searchContainer,
      out long page,
      out IDictionary<Guid, string> additionalEntities,
      out int totalCount,
      out bool hasSelectedEntity)
    {
      long innerPage = -1;
      Dictionary<Guid, string> localAdditionalEntities = new Dictionary<Guid, string>();
      int innerTotalCount = 0;
      // Computed before reading so that the row callback can decide whether to look for the Page
      // column.
      bool innerHasSelectedEntity = viewArgs.Paging?.SelectedEntity != null;
      IEnumerable<Tuple<Guid, string>> source = this.ExecuteReader<Tuple<Guid, string>>(storage, command, r =>
      {
        Guid key = SqlServerStorageProvider.Get<Guid>(r, "EntityKey");
        string entityType = SqlServerStorageProvider.Get<string>(r, "EntityType");
        // Unlike the find variant, the page is read only once: from the first row read, and only
        // when a selected entity was requested.
        if (innerPage == -1L & innerHasSelectedEntity)
          innerPage = SqlServerStorageProvider.Get<long>(r, "Page");
        if (innerTotalCount == 0)
          innerTotalCount = SqlServerStorageProvider.Get<int>(r, "totalCount");
        if (searchContainer)
        {
          Guid guid = SqlServerStorageProvider.Get<Guid>(r, "VersionEntityKey");
          string name = SqlServerStorageProvider.Get<string>(r, "VersionEntityType");
          Guid empty = Guid.Empty;
          if (!empty.Equals(guid) && !localAdditionalEntities.ContainsKey(guid))
            localAdditionalEntities.Add(guid, name);
        }
        return Tuple.Create<Guid, string>(key, entityType);
      });
      page = innerPage;
      additionalEntities = localAdditionalEntities;
      totalCount = innerTotalCount;
      hasSelectedEntity = innerHasSelectedEntity;
      return source;
    }

    /// <summary>
    /// Runs a command that returns an affected-row count. OnExecuteSqlCommand, when set, first
    /// receives the text and a name-to-value map of the parameters. warningThreshold is passed to
    /// CommonUtility as given.
    /// </summary>
    private int ExecuteNonQuery(DbStorage storage, SqlCommand command, int? warningThreshold = null)
    {
      Action<string, Dictionary<string, object>> onExecuteSqlCommand = storage.OnExecuteSqlCommand;
      if (onExecuteSqlCommand != null)
        onExecuteSqlCommand(command.CommandText, CommonUtility.AsEnumerable(command.Parameters).ToDictionary<SqlParameter, string, object>(p => p.ParameterName, p => p.Value));
      DbTransaction transaction = storage.GetTransaction();
      SqlTransaction sqlTransaction;
      // When the storage has a transaction that is mapped to a SqlTransaction, the command must
      // use that transaction's connection to take part in it.
      if (transaction != null && this._sqlTransactionsByEvvitorTransaction.TryGetValue(transaction.Id, out sqlTransaction))
      {
        // The text is kept before execution so the error message can name the command.
        string commandText = command.CommandText;
        SqlServerStorageProvider.SetCommandConnection(command, sqlTransaction.Connection);
        command.Transaction = sqlTransaction;
        int affectedRows = CommonUtility.ExecuteNonQuery(command, WaitAndRetry.Common, warningThreshold);
        // SqlTransaction.Connection becomes null once the transaction is no longer usable, so a
        // null here means the command left the transaction dead.
        if (sqlTransaction.Connection == null)
          throw new TransactionZombiedException("Transaction is zombie after: " + commandText);
        return affectedRows;
      }
      // Without a mapped transaction, each call opens its own connection under the configured
      // impersonation identity and releases it when done.
      using (new ImpersonationScope(storage.Configuration.ImpersonationDomain, storage.Configuration.ImpersonationUser, storage.Configuration.ImpersonationPassword))
      {
        using (SqlConnection connection = new SqlConnection(storage.Configuration.SystemSpecificConnectionString))
        {
          connection.Open();
          SqlServerStorageProvider.SetCommandConnection(command, connection);
          int affectedRows = CommonUtility.ExecuteNonQuery(command, WaitAndRetry.Common, warningThreshold);
          connection.Close();
          return affectedRows;
        }
      }
    }

    /// <summary>
    /// Same routing as ExecuteNonQuery, minus the zombie check. readMethod and
    /// onRestartReaderMethod are passed on to CommonUtility together with the common retry policy.
    /// </summary>
    private void ExecuteReader(
      DbStorage storage,
      SqlCommand command,
      Action<SqlDataReader, int> readMethod,
      Action onRestartReaderMethod)
    {
      Action<string, Dictionary<string, object>> onExecuteSqlCommand = storage.OnExecuteSqlCommand;
      if (onExecuteSqlCommand != null)
        onExecuteSqlCommand(command.CommandText, CommonUtility.AsEnumerable(command.Parameters).ToDictionary<SqlParameter, string, object>(p => p.ParameterName, p => p.Value));
      DbTransaction transaction = storage.GetTransaction();
      SqlTransaction sqlTransaction;
      if (transaction != null && this._sqlTransactionsByEvvitorTransaction.TryGetValue(transaction.Id, out sqlTransaction))
      {
        SqlServerStorageProvider.SetCommandConnection(command, sqlTransaction.Connection);
        command.Transaction = sqlTransaction;
        CommonUtility.ExecuteReader(command, readMethod, onRestartReaderMethod, WaitAndRetry.Common);
      }
      else
      {
        // The impersonation scope wraps opening the connection and the whole read, and ends after
        // the connection is disposed.
        using (new ImpersonationScope(storage.Configuration.ImpersonationDomain, storage.Configuration.ImpersonationUser, storage.Configuration.ImpersonationPassword))
        {
          using (SqlConnection connection = new SqlConnection(storage.Configuration.SystemSpecificConnectionString))
          {
            connection.Open();
            SqlServerStorageProvider.SetCommandConnection(command, connection);
            CommonUtility.ExecuteReader(command, readMethod, onRestartReaderMethod, WaitAndRetry.Common);
          }
        }
      }
    }

    private SqlServerStorageLocationConnectionStringBuilder PrivateCreateLocationConnectionStringBuilder(
      string connectionString)
    {
      // Each call wraps the given connection string in a new builder instance.
      return new SqlServerStorageLocationConnectionStringBuilder(connectionString);
    }
  }
}
