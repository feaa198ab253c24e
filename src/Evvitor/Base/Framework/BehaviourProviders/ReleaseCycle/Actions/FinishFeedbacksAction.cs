namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
	using System.Linq;
	using Configuration;
	using Exceptions;
	using FrameworkServices;
	using FrameworkServices.Configuration;
	using Services;

	/// <summary>
	/// Sets all referencing feedbacks in the approved state to 'Done'
	/// </summary>
	public class FinishFeedbacksAction : WorkflowActionBase
	{
		/// <summary>
		/// Executes the behaviour.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="parentEntity"></param>
		/// <param name="user">The user.</param>
		/// <param name="transition"></param>
		/// <exception cref="ParameterException">
		/// context or entity or user is null
		/// </exception>
		public override bool Execute(Services.ContextService.IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
		{
			if (context == null) { throw new ParameterException(nameof(context), nameof(Execute)); }
			if (entity == null) { throw new ParameterException(nameof(entity), nameof(Execute)); }
			if (user == null) { throw new ParameterException(nameof(user), nameof(Execute)); }

			// A missing release or feedback behaviour makes the action report false without
			// changing anything.
			var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
			if (releaseBehaviour == null) { return false; }
			var feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
			if (feedbackBehaviour == null) { return false; }

			var feedbacks = feedbackBehaviour.GetFeedbacksFromRelatedEntity(entity);
			// Only feedbacks in the approved state are set to done; all others keep their state.
			foreach (var feedback in feedbacks.Where(f => releaseBehaviour.GetCurrentState(f) == "AVTX_FEEDBACK_APPROVED"))
			{
				feedbackBehaviour.SetStateDone(feedback);
			}

			return true;
		}
	}
}
