/*
 * Expires older major versions that are left in a given state, by default in review. For one
 * element container, Run finds the last version the current user can see as editor. It groups the
 * container's subjacent versions in the filter state by major number and executes the configured
 * transition on every version whose major differs from the last version's. The storage overload
 * selects element containers of release types that define the transition and passes them to the
 * base class. ExecuteTransition runs the transition only when the version offers it and the
 * current user may execute it.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{/// <summary version="Base-v29.5.0">
/// This converter operation sets prior versions of changed elements to expired 
/// </summary>
    public class SetPriorVersionsToExpired : CustomOperationBase
    {
        private readonly IContext _context;
        private readonly ReleaseCycleBehaviourBase _releaseBehaviour;
        private readonly string _stateFilter;
        private readonly string _transition;

        /// <summary>
        /// Initializes a new instance of the <see cref="SetPriorVersionsToExpired"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="setting">The setting.</param>
        public SetPriorVersionsToExpired(IContext context, OperationSetting setting)
        {
            _context = context;
            // A null context leaves the behaviour null, and both Run overloads then return false.
            _releaseBehaviour = _context?.Behaviours.ReleaseBehaviour;
            // The transition key and the state filter each fall back to a default when their
            // setting is absent.
            _transition = setting.TryGetValue("Transition", out KeyValueSetting transition) ? transition.ValueAsText : "InReviewToExpiredInternal";
            _stateFilter = setting.TryGetValue("StateFilter", out KeyValueSetting stateFilter) ? stateFilter.ValueAsText : "AVTX_IN_REVIEW";
        }

        /// <inheritdoc/>
        public override bool Run(IEntity? entity, ConverterOptions options)
        {
            if (_releaseBehaviour == null)
            {
                return false;
            }

            if (entity == null || !_releaseBehaviour.IsElementContainer(entity))
            {
                return false;
            }

            var lastVersionEntity = _releaseBehaviour.GetLastVersionEntity(entity, Role.Editor, _context.Storage.CurrentUserEntity);

            if (lastVersionEntity == null)
            {
                return false;
            }

            var lastMajor = _releaseBehaviour.GetVersion(lastVersionEntity).Major;

            // Example: last version 3.1, with versions 2.0, 2.1 and 3.0 in the filter state, gives
            // groups 2 and 3. Only 2.0 and 2.1 are transitioned; 3.0 shares the last major and
            // stays.
            var lookup = _releaseBehaviour.GetSubjacentVersionEntities(entity).Where(x => _releaseBehaviour.IsInState(x, _stateFilter)).ToLookup(x => _releaseBehaviour.GetVersion(x).Major);

            foreach (var group in lookup)
            {
                if (group.Key != lastMajor)
                {
                    foreach (var versionEntity in group)
                    {
                        ExecuteTransition(versionEntity);
                    }
                }
            }

            return true;
        }

        /// <inheritdoc/>
        public override bool Run(IStorage storage, ConverterOptions options)
        {
            if (_releaseBehaviour == null)
            {
                return false;
            }

            // Only release types whose transitions include the configured key count, and types
            // without an element container type are dropped.
            var lifeCycleTypes = _releaseBehaviour.Types.Where(x => x.Value.Transitions.ContainsKey(_transition)).Select(t => t.Value.ElementContainerType).ExcludeNullValues();
            var entities = storage.FindEntities([typeof(IItem)], [ItemKind.ElementContainer], typeStringFilter: lifeCycleTypes);

            // No matching containers means nothing to convert, so false is returned without
            // calling the base class.
            if (entities.IsEmpty())
            {
                return false;
            }

            return base.Run(entities, options);
        }

        private void ExecuteTransition(IEntity versionEntity)
        {
            var transitionsEnumerable = _releaseBehaviour.GetTransitions(versionEntity);
            // Null transitions or a missing key end the method without a change.
            var transition = transitionsEnumerable?.FirstOrDefault(t => t.Key == _transition);

            if (transition == null)
            {
                return;
            }

            var user = _context.Storage.CurrentUserEntity!;

            // A check that does not succeed skips this version silently, and the caller is not
            // told.
            var result = transition.CanUserExecute(_releaseBehaviour, versionEntity, user);

            if (result.Type != OperationResultType.Success)
            {
                return;
            }

            transition.Execute(_releaseBehaviour, versionEntity, user);
        }
    }
}
