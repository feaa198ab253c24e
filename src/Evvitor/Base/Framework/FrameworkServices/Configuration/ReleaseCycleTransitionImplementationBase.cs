/*
 * Base class for release-cycle transition implementations. It requires a context and a transition,
 * and takes the release behaviour from the context. Execute returns null, and OnExecuting and
 * OnExecuted do nothing unless a subclass overrides them.
 */
using Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
	{
	public class ReleaseCycleTransitionImplementationBase : IReleaseCycleTransition
		{
		public ReleaseCycleTransitionImplementationBase(IContext context, ReleaseCycleTransition transition)
			{
			if (context == null)
				{
				throw new ParameterException(nameof(context), ".ctor");
				}

			if (transition == null)
				{
				throw new ParameterException(nameof(transition), ".ctor");
				}

			Context = context;
			Transition = transition;

			// ReleaseBehaviour is null when the context has no Behaviours, so subclasses must
			// allow for that.
			ReleaseBehaviour = context.Behaviours?.ReleaseBehaviour;
			}

		protected IContext Context { get; }

		protected ReleaseCycleBehaviourBase ReleaseBehaviour { get; }

		protected ReleaseCycleTransition Transition { get; }

		public virtual string Execute(IEntity entity, IEntity parentEntity, IUser user)
			{
			return null;
			}

		public virtual void OnExecuted(IEntity entity, IUser user)
			{

			}

		public virtual void OnExecuting(IEntity entity, IUser user)
			{

			}
		}
	}
