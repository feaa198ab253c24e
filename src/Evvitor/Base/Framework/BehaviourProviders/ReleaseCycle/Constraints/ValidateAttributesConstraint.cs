/*
 * Fails a transition when the entity's attributes of a configured kind do not pass the method's
 * validation, and reports which ones. The constructor reads the kind from the AttributeKindType
 * setting. IsMatched hands the entity, that kind and the context's mandatory cultures to
 * MethodHelper.ValidateAttributesOfKindType. The failing attribute types come back paired with
 * cultures, and are turned into display names in the current data culture and joined into the
 * resource message.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  /// <summary>
  /// Constraint to validate the attributes of task is valid or not
  /// </summary>
  public class ValidateAttributesConstraint: TransitionConstraintBase {
    private readonly KindType _attributeKindType;
    private readonly IContext _context;
    private readonly Base.Framework.FrameworkServices.Configuration.ConstraintSetting _settings;

    #region Constructor

    /// <summary>
    /// To constructor the Validate Attributes Constraint
    /// </summary>
    /// <param name="context">Specified Context</param>
    /// <param name="settings">Specified Settings</param>
    public ValidateAttributesConstraint(IContext context, Base.Framework.FrameworkServices.Configuration.ConstraintSetting settings) {
      // Both arguments are required, so a constraint built here always holds a context.
      if (context == null) { throw new ParameterException(nameof(context), ".ctor"); }
      if (settings == null) { throw new ParameterException(nameof(settings), ".ctor"); }
      _context = context;
      _settings = settings;
      Base.Framework.Configuration.KeyValueSetting setting;
      // A missing setting, or a value that KindType.TryParse rejects, falls back to Mandatory
      // instead of failing construction.
      _attributeKindType = (settings.TryGetValue("AttributeKindType", out setting) && KindType.TryParse(setting.Value, out KindType result)) ? result : KindType.Mandatory;
    }
    #endregion

    #region ValidateAttributesConstraint

    /// <summary>
    /// To validate the attribute
    /// </summary>
    /// <param name="transition">Transition Data</param>
    /// <param name="entity">Entity to verify</param>
    /// <param name="user">User Who has triggered the event</param>
    /// <param name="message">specified Message</param>
    /// <returns>Returns true if the attribute is Valid otherwise returns false</returns>
    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      IEnumerable<System.Tuple<IAttributeType, IEnumerable<CultureInfo>>> notMatchingAttributes = null;
      // The mandatory cultures are the culture set given to the validator, and each failing entry
      // pairs an attribute type with a list of cultures used below.
      var validationResult = _context != null &&
        MethodHelper.ValidateAttributesOfKindType(_context.Method, entity, _attributeKindType, out notMatchingAttributes, (IEnumerable<CultureInfo>) _context.MandatoryCultures);
      if (!validationResult) {
        // The HashSet drops duplicates, so two attribute types with the same localized display
        // name are listed once.
        var localizedNotMatchingAttributes = new HashSet<string>();
        var dataCulture = ExternalServices.GetDataCulture();
        foreach (var tuple in notMatchingAttributes) {
          // Invariant-culture attributes are listed by name only, and others append the cultures'
          // display names, e.g. "Title (German (Germany), French (France))".
          if (tuple.Item1.IsInvariantCulture) {
            localizedNotMatchingAttributes.Add(tuple.Item1.GetLocalizedDisplayName(entity.Storage, dataCulture));
          } else {
            localizedNotMatchingAttributes.Add(tuple.Item1.GetLocalizedDisplayName(entity.Storage, dataCulture) + " (" + string.Join(", ", tuple.Item2.Select(c => c.DisplayName)) + ")");
          }
        }
        // The resource string receives the comma-joined names as its first format argument.
        message = string.Format(Resources.ValidateAttributesConstraint_Message, string.Join(", ", localizedNotMatchingAttributes));
      }
      return validationResult;
    }
    #endregion
  }
}
