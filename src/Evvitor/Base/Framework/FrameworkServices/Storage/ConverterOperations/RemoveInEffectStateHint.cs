/*
 * Clears the state hint on version entities that are in the in-effect state when no other version
 * in the same container is released. It queries items and diagrams of every version type of the
 * release behaviour whose AT_STATE_1 equals StateInEffect. For each one, it confirms that the
 * entity is a version entity and has a container, and then checks the container's other versions.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

public class RemoveInEffectStateHint : CustomStorageOperationBase
{
    private readonly IContext _context;

    public RemoveInEffectStateHint(IContext context)
    {
        _context = context;
    }

    public override bool Run(IStorage storage, ConverterOptions options)
    {
        var releaseBehaviour = _context.Behaviours.ReleaseBehaviour;

        if (releaseBehaviour == null)
        {
            return false;
        }
        // The query uses the invariant culture and matches only the version types listed in the
        // release behaviour.
        var inEffectEntities = _context.Storage.UseFindArgs()
            .AppendEntityTypes(new[] { typeof(IItem), typeof(IDiagram) })
            .WithTypeStrings(releaseBehaviour.Types.Select(x => x.Value).Select(x => x.VersionType))
            .WithCulture(CultureInfo.InvariantCulture)
            .Filter(new ViewAttributeFilter(
                "AT_STATE_1",
                releaseBehaviour.StateInEffect,
                ViewAttributeFilter.ViewAttributeFilterOperator.Equals))
            .Execute();

        foreach (var e in inEffectEntities)
        {
            // Make sure the entity is actually the version-entity
            var versionEntityType = releaseBehaviour.GetReleaseCycleElementType(e);
            if (versionEntityType?.IsVersionEntity(e) != true)
            {
                continue;
            }

            var container = releaseBehaviour.GetElementContainer(e);
            if (container == null)
            {
                continue;
            }

            // Versions are read with the Administrator role; Except removes the entity itself, so
            // only other released versions keep the hint.
            var otherVersionsExists = releaseBehaviour.GetVersionEntities(container, Role.Administrator, releaseBehaviour.GetCurrentUser(), null, false)
                .Except(e.YieldThis()).Where(s => releaseBehaviour.IsInStateReleased(s)).Any();
            if (otherVersionsExists || e == null)
            {
                continue;
            }

            // The hint is cleared by setting it to an empty string.
            e.SetAttributeValue("application/x-attribute.state-hint", "");
        }

        // Returns true however many hints were cleared; false comes only from a missing release
        // behaviour.
        return true;
    }
}
