/*
 * Blocks a release-cycle transition on the master variant of an element while any other variant
 * still has a version that is not expired. Starting from the entity, it finds the element
 * container and lists its version containers as the system user. For each non-master container it
 * checks the versions visible at editor role. The display names of variants with unexpired
 * versions go into the failure message.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints {
  public class AllVariantsExpiredConstraint: TransitionConstraintBase {
    private readonly IContext _context;

    public AllVariantsExpiredConstraint(IContext context, Base.Framework.FrameworkServices.Configuration.ConstraintSetting settings) {
      _context = context;
    }

    protected override bool IsMatched(ReleaseCycleTransition transition, IEntity entity, IUser user, out string message) {
      message = null;
      var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;
      var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(entity);
      // Element types without variant support pass unchecked, and so does an entity with no
      // resolved type, because the null-conditional yields null, not true.
      if (releaseCycleElementType?.SupportsVariants != true) { return true; }
      if (!releaseBehaviour.IsOfMasterVariant(entity)) {
        // we only check this on the master element
        return true;
      }
      var item = releaseBehaviour.GetElementContainer(entity);
      var vcEntities =
        releaseBehaviour.GetVersionContainersFromElementContainer(
          item,
          _context.Storage.GetSystemUser());
      var invalidVariants = new List<string>();

      foreach (var vc in vcEntities.Where(vc => !releaseBehaviour.IsOfMasterVariant(vc))) {
        // Versions are read with the system user rather than the acting user, so the result does
        // not depend on that user's access.
        var versions = releaseBehaviour.GetVersionEntities(vc, Role.Editor, _context.Storage.GetSystemUser())
          .Where(v => !releaseBehaviour.IsInStateExpired(v));
        if (versions.Any()) {
          invalidVariants.Add(releaseBehaviour.GetVariant(vc).GetDisplayName(null));
        }
      }

      if (LinqUtility.IsEmpty(invalidVariants)) { return true; }

      // Example: if variants A and B still have open versions, the message ends with: the
      // following variants are not yet expired: 'A', 'B'.
      message = $"The state cannot be changed, the following variants are not yet expired: '{string.Join("', '", invalidVariants)}'";
      return false;
    }
  }
}
