/*
 * Provisions a per-entity SQL database on a background thread, optionally moves it into an Azure
 * elastic pool, creates a dedicated login that owns it, and stores a connection string for that
 * login on the entity. Execute returns as soon as the work is scheduled, so the outcome is
 * reported only through the pool-created or pool-creation-failed attributes. On the background
 * path, auto transitions run after either outcome so the release cycle can react to those
 * attributes. The SQL helpers open their own connections and quote every name and literal they
 * embed.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Web.Configuration;
using System.Web.Security;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using static Evvitor.Base.Framework.Utilities.ThreadManager;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
  /// <summary>
  /// Creates an Azure Database
  /// </summary>
  /// <seealso cref="Evvitor.Base.Framework.Services.WorkflowActionBase" />
  public class CreateAzureDatabasePoolAction : WorkflowActionBase
  {
    private const string PROVIDER_KEY = "SqlServerStorageProvider";

    /// <summary>
    /// Executes the function given by the workflow action by doing the following steps:
    /// - Analyzes the Connection String for values
    /// - Uses them to create a new database
    /// - Inits it and writes this information to the given entity
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="entity">The given entity.</param>
    /// <param name="parentEntity">The parent entity.</param>
    /// <param name="user">The given user.</param>
    /// <param name="transition">The transition.</param>
    /// <returns>
    /// Returns true if the action has been executed successfully, false otherwise.
    /// </returns>
    public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
    {

      // Without the feature the failure flag is set synchronously and false is returned; nothing
      // is scheduled and no auto transitions run on this path.
      if (!context.ActivatedFeatures.Contains("AzurePoolsFeature"))
      {
        StorageUtility.SetAttributeValue(entity, "application/x-attribute.pool-creation-failed", true);
        return false;
      }

      // The services are registered at the start of the background work so that storage calls made
      // there resolve the given context with the Editor role and the given user.
      RunInNewThread(() =>
      {
        ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Editor), null);
        ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user), null);

        try
        {
          // Create a new storage from the release version to pool
          string srvConnectionString = WebConfigurationManager.AppSettings["EVVITOR_STORAGE_SETTINGS"];
          IDictionary<string, string> settings = CommonUtility.ParseConnectionString(srvConnectionString);

          // The database name is the entity name with spaces turned into underscores plus a dash
          // and the origin key, e.g. "Sales Report" with origin key 42 gives "Sales_Report-42". A
          // missing name makes Replace throw, which ends in the catch below and sets the failure
          // flag.
          var db_name = StorageUtility.GetAttributeValue<string>(entity, "AT_NAME", CultureInfo.CurrentCulture).Replace(' ', '_') + "-" + entity.OriginKey;
          var elasticPool = StorageUtility.GetAttributeValue<string>(entity, "ATX_ELASTIC_POOL", CultureInfo.CurrentCulture);
          // The "common." keys are read by the storage provider only; they are stripped again
          // before the string is handed to SqlConnection.
          settings["common.sql.keep-empty-db"] = bool.TrueString;
          settings["common.sql.azure-support"] = bool.TrueString;

          // Whichever database keyword the server string already uses is overwritten; if it uses
          // neither, "Initial Catalog" is added.
          if (settings.ContainsKey("Database"))
          {
            settings["Database"] = db_name;
          }
          else
          {
            settings["Initial Catalog"] = db_name;
          }

          string version_connection_string = CommonUtility.BuildConnectionString(settings);

          IStorageProvider provider = PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
          IStorage version_storage = PluginExtensions.LoadStorage(provider, version_connection_string);

          // Both steps must succeed: a null storage or a false result from DeleteStorage throws,
          // and the catch turns that into the failure flag.
          if (version_storage == null || !provider.DeleteStorage(version_connection_string))
          {
            throw new InvalidOperationException("The database could not be created.");
          }

          //Delete settings specific for other providers like Elastic File System
          version_connection_string = CommonUtility.BuildConnectionString(settings.Where(x => !x.Key.StartsWith("common.")).ToDictionary(x => x.Key, x => x.Value));

          // A missing or empty pool name leaves the database outside any elastic pool.
          if (!string.IsNullOrEmpty(elasticPool))
          {
            AddDatabaseToPool(version_connection_string, elasticPool);
          }

          //Create User
          CreateDatabaseUser(version_connection_string, entity.OriginKey, out string newUser, out string password);

          //Write new connection string to entity 
          settings = CommonUtility.ParseConnectionString(version_connection_string);
          // Integrated Security is dropped so the stored string authenticates with the new SQL
          // login rather than the process identity.
          if (settings.ContainsKey("Integrated Security"))
          {
            settings.Remove("Integrated Security");
          }

          settings["User ID"] = newUser;
          settings["Password"] = password;

          StorageUtility.SetAttributeValue(entity, "ATX_CONNECTION_STRING", CommonUtility.BuildConnectionString(settings));
          StorageUtility.SetAttributeValue(entity, "application/x-attribute.pool-created", true);
        }
        catch (Exception ex)
        {
          // Any exception from the steps above lands here; steps that already completed, such as a
          // created database or login, stay in place.
          StorageUtility.SetAttributeValue(entity, "application/x-attribute.pool-creation-failed", true);
          FrameworkServices.ExternalServices.SystemEventLog.LogException(ex);
        }

        context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(entity, user);
      }, false);
      // True only means the work was scheduled, not that the database exists.
      return true;
    }

    /// <summary>
    /// Connects to the new database itself; connection.Database is taken from the connection
    /// string, so it is known before Open.
    /// </summary>
    private void AddDatabaseToPool(string connectionString, string elasticPool)
    {
      using (var connection = new SqlConnection(connectionString))
      {
        var command = new SqlCommand($@"ALTER DATABASE {QuoteIdentifier(connection.Database)} MODIFY ( SERVICE_OBJECTIVE = ELASTIC_POOL ( name = {QuoteIdentifier(elasticPool)} ) ) ;", connection);

        connection.Open();
        command.ExecuteNonQuery();
      }
    }

    private void CreateDatabaseUser(string connectionString, string originKey, out string newUser, out string password)
    {
      // E.g. origin key 42 yields the login "User-42"; the password is 24 characters long with at
      // least 10 non-alphanumeric ones.
      newUser = "User-" + originKey;
      password = Membership.GeneratePassword(24, 10);

      //Create Login on Master
      var sb = new SqlConnectionStringBuilder(connectionString);
      // CREATE LOGIN has to run against master, so a copy of the string is pointed there while the
      // caller's string keeps the new database.
      sb.InitialCatalog = "master";

      using (var connection = new SqlConnection(sb.ConnectionString))
      {
        SqlCommand comm = new SqlCommand($@"CREATE LOGIN {QuoteIdentifier(newUser)} WITH PASSWORD = {QuoteLiteral(password)}; ", connection);
        connection.Open();
        comm.ExecuteNonQuery();
      }

      //Set Authorization of Database to new User
      using (var connection = new SqlConnection(connectionString))
      {
        // Making the login the database owner gives it full rights on that database without
        // creating a separate database user.
        SqlCommand comm = new SqlCommand($@"ALTER AUTHORIZATION ON DATABASE::{QuoteIdentifier(connection.Database)} to {QuoteIdentifier(newUser)};", connection);
        connection.Open();
        comm.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Embedded double quotes are doubled and the result is wrapped, e.g. a"b becomes "a""b"; null
    /// becomes "".
    /// </summary>
    private static string QuoteIdentifier(string name)
    {
      return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
    }

    private static string QuoteLiteral(string value)
    {
      // Embedded single quotes are doubled and the result is wrapped in single quotes, so the
      // generated password can contain any character.
      return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
    }
  }
}
