/*
 * Blocks a state change when a newer version of the same element already has a ValidFrom date on
 * or before this entity's. It takes the version container, falling back to the element container,
 * lists the versions in it as the system user with the Editor role, and compares version numbers
 * and dates sibling by sibling. A null entity or no container fails.
 */
using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class SameValidFromDateInPredecessorConstraint : TransitionConstraintBase
  {
    private const string VALID_FROM_ATTRIBUTE = "OTX_VALIDATION_RULE_SAME_VALID_FROM_DATE";

    private readonly IContext _context;

    public SameValidFromDateInPredecessorConstraint(IContext context, ConstraintSetting settings)
    {
      _context = context;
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

      var helper = _context.Behaviours.ReleaseBehaviour;

      var entityVersion = helper.GetVersion(entity);
      var entityValidFromDate = entity.GetAttributeValue<DateTime?>(VALID_FROM_ATTRIBUTE);

      //Get Version Container
      var versionContainer = helper.GetVersionContainer(entity);
      if(versionContainer == null)
        versionContainer = helper.GetElementContainer(entity);

      if( versionContainer == null)
        return false;

      var siblingVersions = helper.GetVersionEntities(versionContainer,
        Role.Editor, _context.Storage.GetSystemUser());

      foreach(var sibling in siblingVersions)
      {
        var siblingVersion = helper.GetVersion(sibling);
        var siblingValidFromDate = sibling.GetAttributeValue<DateTime?>(VALID_FROM_ATTRIBUTE);

        // Lifted comparisons with a null date are false, so a version missing a date on either
        // side never blocks, and the strict > skips siblings with the same version number.
        // Example: entity version 2 and sibling version 3 with the same date fails with the
        // message.
        if(siblingVersion > entityVersion && siblingValidFromDate <= entityValidFromDate)
        {
          message = "The state cannot be changed, a sibling version with a higher version numbers exists, " +
                      "which has an overlapping ValidFrom date (equal or earlier).";
          return false;
        }
      }

      return true;
    }
  }
}
