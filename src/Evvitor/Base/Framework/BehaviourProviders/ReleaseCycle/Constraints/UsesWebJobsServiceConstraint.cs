using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Check if WebJobs Service is properly setup. If not, it does not make sense to perform release
  /// </summary>
  public class UsesWebJobsServiceConstraint : TransitionConstraintBase {
    /// <summary>
    /// Indicates whether Web Job Service is properly configured
    /// </summary>
    /// <returns>Returns true if Web Job Service is properly configured otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      var cs = ServiceLocator.Current.GetService<IContextService>();
      // A context that is not an IStorageContext is passed on as null.
      var storageContext = cs.Current as IStorageContext;
      return ExternalSystemUtility.HasValidWebJobsSettings(storageContext);
    }
  }
}
