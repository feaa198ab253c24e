using System.Collections.Generic;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Constraint to validate the Context from Task is valid or not
  /// </summary>
  public class ValidateContextsConstraint: TransitionConstraintBase {
    private readonly IContext _context;
    private readonly KindType _contextKindType;
    private readonly Base.Framework.FrameworkServices.Configuration.ConstraintSetting _settings;

    #region Constructor

    /// <summary>
    /// Represents a Constructor
    /// </summary>
    /// <param name="context">Specified Context</param>
    /// <param name="settings">Configuration Data</param>
    public ValidateContextsConstraint(IContext context, Base.Framework.FrameworkServices.Configuration.ConstraintSetting settings) {
      if (context == null) { throw new ParameterException(nameof(context), ".ctor"); }
      if (settings == null) { throw new ParameterException(nameof(settings), ".ctor"); }
      _context = context;
      _settings = settings;
      Base.Framework.Configuration.KeyValueSetting setting;
      // A missing or unparsable kind falls back to Entity.
      _contextKindType = (settings.TryGetValue("ContextKindType", out setting) && KindType.TryParse(setting.Value, out KindType result)) ? result : KindType.Mandatory;
    }
    #endregion

    #region ValidateContextsConstraint

    /// <summary>
    /// To validate the Context
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">User Who has triggered the event</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns true if the Context is Valid otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      IEnumerable<RelatedContextBase> notMatchingContexts = null;
      // The _context != null test is redundant because the constructor already requires it. When
      // validation fails, notMatchingContexts is expected to be set.
      var validationResult = _context != null &&
        MethodHelper.ValidateContextsOfKindType(_context.Method, entity, _contextKindType, _context, out notMatchingContexts);
      if (!validationResult) {
        var localizedNotMatchingContexts = new HashSet<string>();
        // Names go into a set, so a context listed twice is named only once.
        var dataCulture = ExternalServices.GetDataCulture();
        foreach (var relatedContext in notMatchingContexts) {
          localizedNotMatchingContexts.Add(relatedContext.GetLocalizedDisplayName(entity.Storage, dataCulture));
        }
        message = string.Format(Resources.ValidateContextsConstraint_Message, string.Join(", ", localizedNotMatchingContexts));
      }
      return validationResult;
    }
    #endregion
  }
}
