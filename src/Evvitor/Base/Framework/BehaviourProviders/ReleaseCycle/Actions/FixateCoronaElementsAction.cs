/*
 * Freezes or thaws the entity's corona objects as a release-cycle workflow step. The direction is
 * chosen once from the required 'Mode' setting and handed to the release behaviour on each
 * Execute.
 */
using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
	using Exceptions;
	using FrameworkServices;
	using FrameworkServices.Utilities;
	using Services;

	public class FixateCoronaElementsAction : WorkflowActionBase
	{
		private readonly ReleaseCycleBehaviourBase.FixateMode _mode;
		public FixateCoronaElementsAction(WorkflowActionSettings settings)
		{
			if (settings == null) { throw new ParameterException(nameof(settings), ".ctor"); }

			if (!settings.TryGetValue("Mode", out var sValue))
			{
				throw new WorkflowActionException($"The setting 'Mode' of workflow action '{GetType().Name} is missing.");
			}

			// Matching ignores case, so 'Freeze' or 'THAW' are accepted. Any other value, like a
			// missing setting, fails at construction rather than at run time.
			switch (sValue.Value.ToLowerInvariant())
			{
				case("freeze"):
					_mode = ReleaseCycleBehaviourBase.FixateMode.Freeze;
					break;
				case ("thaw"):
					_mode = ReleaseCycleBehaviourBase.FixateMode.Thaw;
					break;
				default:
					throw new WorkflowActionException($"Invalid value for setting 'Mode' of workflow action '{GetType().Name}.");
			}

		}

		public override bool Execute(Services.ContextService.IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
		{
			if (context == null) { throw new ParameterException(nameof(context), nameof(Execute)); }
			if (entity == null) { throw new ParameterException(nameof(entity), nameof(Execute)); }
			if (user == null) { throw new ParameterException(nameof(user), nameof(Execute)); }

			var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
			releaseBehaviour.FixateCoronaObjects(entity, user, _mode);

			// Reports success whenever FixateCoronaObjects returns without throwing.
			return true;
		}

		public override bool ExecuteActionAfterCopyOfParts()
		{
			return true;
		}
	}
}
