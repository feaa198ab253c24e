using System;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Constraint which checks that the tenant database name does not match the configured pattern
  /// </summary>
  public class TenantMustNotMatchConstraint : TransitionConstraintBase {
    private readonly IContext _context;

    /// <summary>
    /// The pattern is read once per instance on first use. A blank setting disables the rule.
    /// </summary>
    private Lazy<Regex> RestrictReleaseWorkflowDatabaseNameRegex { get; } = new Lazy<Regex>(() => {
      var pattern = WebConfigurationManager.AppSettings["Evvitor.RestrictReleaseWorkflowDatabaseNameRegex"];
      if (string.IsNullOrWhiteSpace(pattern)) { return null; }
      // The pattern has no timeout, so an expensive pattern slows down every check.
      return new Regex(pattern);
    });

    /// <summary>Initializes a new instance of the TenantMustNotMatchConstraint class</summary>
    /// <param name="context"></param>
    /// <param name="settings">Settings</param>
    /// <exception cref="ParameterException">Context is null</exception>
    /// <exception cref="ParameterException">Settings is null</exception>
    public TenantMustNotMatchConstraint(IContext context, ConstraintSetting settings) {
      _context = context ?? throw new ParameterException(nameof(context), ".ctor");
      if (settings == null) { throw new ParameterException(nameof(settings), ".ctor"); }
    }

    /// <summary>
    /// Checks whether the name of the given context does not match the configured pattern
    /// </summary>
    public bool IsMatched(IContext context) => !(RestrictReleaseWorkflowDatabaseNameRegex.Value?.IsMatch(context.Name) ?? false);

    /// <summary>
    /// Checks whether the transition is matched
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">Indicates the user who can perform the transition as parameter</param>
    /// <param name="message">Specified Message</param>
    /// <returns>Returns true if the context name does not match the configured pattern otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      return IsMatched(_context);    
    }
  }
}
