/*
 * Checks configured properties on the entity for emptiness: normally each must have a value, and
 * with IsInverse each must be empty. An empty property list passes because the loop never runs,
 * while a null entity or no resolvable context fails.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class HasPropertyValueConstraint : TransitionConstraintBase
  {
    private readonly HashSet<string> _properties;
    private readonly bool _isInverse;

    public HasPropertyValueConstraint(ConstraintSetting settings)
    {
      if(settings == null)
        return;

      _properties = settings.TryGetValue("PropertyNames", out var ks)
        ? ks.SplitValueToHashSet()
        : new HashSet<string>();

      // IsInverse is true only for a value that parses as true; absent or unparsable values keep
      // the normal mode.
      _isInverse =
        settings.TryGetValue("IsInverse", out ks) &&
        bool.TryParse(ks.Value, out var parsedBoolValue) && parsedBoolValue;
    }

    protected override bool IsMatched(
      ReleaseCycleTransition transition,
      IEntity entity,
      IUser user,
      out string message)
    {
      message = null;

      if(entity == null)
        return false;
      var context = (entity.Storage as ApplicationLayerStorage)?.Context;

      context ??= ServiceLocator.Current.GetService<IContextService>()?.Current;

      if(context == null)
        return false;

      foreach(var property in _properties)
      {
        // In inverse mode the first property that has a value fails the transition; e.g. with two
        // properties where only the second is filled, it returns false at the second.
        if(_isInverse)
        {
          if(BehaviourHelpers.IsEmptyByProperty(entity, user, property))
            continue;

          return false;
        }

        if(BehaviourHelpers.IsEmptyByProperty(entity, user, property))
          return false;
      }

      return true;
    }
  }
}
