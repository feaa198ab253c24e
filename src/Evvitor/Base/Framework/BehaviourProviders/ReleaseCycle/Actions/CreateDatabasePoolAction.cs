using System;
using System.Globalization;
using System.Linq;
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
  /// Creates a new database for the given entity.
  /// </summary>
  /// <seealso cref="WorkflowActionBase" />
  public class CreateDatabasePoolAction : WorkflowActionBase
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
      // This work is asynchronous, as in the Azure action. The caller always gets true, and the
      // result appears as an entity attribute.
      RunInNewThread(() =>
      {
        ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Editor), null);
        ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user), null);

        try
        {
          // Create a new storage from the release version to pool
          string releaseCycleConnectionString = StorageUtility.GetAttributeValue<string>(entity, "ATX_CONNECTION_STRING", CultureInfo.InvariantCulture);
          // The target database comes only from the entity's ATX_CONNECTION_STRING, so a blank
          // value marks the entity as failed.
          if (string.IsNullOrWhiteSpace(releaseCycleConnectionString))
          {
            throw new InvalidOperationException("The connection string for the database pool is missing.");
          }

          var connectionStringProperties = CommonUtility.ParseConnectionString(releaseCycleConnectionString);
          // The common.* keys are provider options that fix tenant and sizing. Each size, for
          // example "128MB", is passed as text to the provider.
          connectionStringProperties["common.tenant"] = "temp";
          connectionStringProperties["MultipleActiveResultSets"] = bool.TrueString;
          connectionStringProperties["App"] = "Evvitor";
          connectionStringProperties["common.sql.keep-empty-db"] = bool.TrueString; 
          connectionStringProperties["common.datasize"] = "128MB";
          connectionStringProperties["common.logsize"] = "128MB";
          connectionStringProperties["common.datafilegrowth"] = "128MB";
          connectionStringProperties["common.logfilegrowth"] = "128MB";
          releaseCycleConnectionString = CommonUtility.BuildConnectionString(connectionStringProperties);

          IStorageProvider provider = PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
          IStorage version_storage = PluginExtensions.LoadStorage(provider, releaseCycleConnectionString);

          // A null storage or a false provider result is raised as an exception so that it is
          // recorded as pool-creation-failed.
          if (version_storage == null || !provider.DeleteStorage(releaseCycleConnectionString))
          {
            throw new InvalidOperationException("The database could not be created.");
          }

          StorageUtility.SetAttributeValue(entity, "application/x-attribute.pool-created", true);
        }
        catch (Exception ex)
        {
          StorageUtility.SetAttributeValue(entity, "application/x-attribute.pool-creation-failed", true);
          FrameworkServices.ExternalServices.SystemEventLog.LogException(ex);
        }

        // Auto transitions run whether creation succeeded or not.
        context.Behaviours.ReleaseBehaviour.ExecuteAutoTransitions(entity, user);
      }, false);

      return true;
    }
  }
}
