/*
 * Deletes the feedbacks related to an entity whose state is in a configured set, together with
 * their diagrams' shapes, as a release-cycle workflow step. The state set comes from the optional
 * 'FeedbackStates' setting; without it the set is empty and nothing is deleted. A missing release
 * or feedback behaviour, or a feedback item type without a release-cycle element type, makes
 * Execute return false before anything is deleted.
 */
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
	using Configuration;
	using Exceptions;
	using FrameworkServices;
	using FrameworkServices.Configuration;
	using Services;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	///     Removes all implemented feedbacks from targetobject
	/// </summary>
	public class RemoveImplementedFeedbacksAction : WorkflowActionBase
	{
		private readonly HashSet<string> _feedbackStates;

		public RemoveImplementedFeedbacksAction(WorkflowActionSettings settings)
			: base(settings)
		{
			if (settings == null)
			{
				throw new ParameterException(nameof(settings), ".ctor");
			}

			// The states are parsed once at construction and reused on every Execute.
			_feedbackStates = settings.TryGetValue("FeedbackStates", out var sValue)
				? sValue.SplitValueToHashSet()
				: new HashSet<string>();
		}

		/// <summary>
		///     Deletes the feedbacks in the configured states together with their shapes.
		/// </summary>
		public override bool Execute(Services.ContextService.IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
		{
			if (context == null)
			{
				throw new ParameterException(nameof(context), nameof(Execute));
			}

			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(Execute));
			}

			if (user == null)
			{
				throw new ParameterException(nameof(user), nameof(Execute));
			}

			var releaseBehaviour = context.Behaviours.ReleaseBehaviour;
			if (releaseBehaviour == null)
			{
				return false;
			}

			var feedbackBehaviour = context.Behaviours.FeedbackBehaviour;
			if (feedbackBehaviour == null)
			{
				return false;
			}

			var feedbackElementType = releaseBehaviour.GetReleaseCycleElementType(feedbackBehaviour.FeedbackItemType);
			if (feedbackElementType == null)
			{
				return false;
			}

			// In each tuple, Item3 carries the feedback state, and Item2 is the object whose
			// shapes, together with Item2 itself, get deleted.
			var feedbacksWithConnectionEntities = feedbackBehaviour.GetFeedbacksAndConnectionEntitiesFromRelatedEntity(entity);
			var entities = new List<IEntity>();
			foreach (var feedbackWithConnection in feedbacksWithConnectionEntities)
			{
				// The state is read through the release-cycle state attribute with the invariant
				// culture and matched against the configured set.
				if (feedbackWithConnection.Item3.GetAttributeValue<string>(feedbackElementType.StateAttribute, System.Globalization.CultureInfo.InvariantCulture).In(_feedbackStates))
				{
					entities.AddRange(feedbackWithConnection.Item2
						.GetShapes()
						.Cast<IEntity>()
						.Union(feedbackWithConnection.Item2.YieldThis()));
				}
			}

			// Several feedbacks can share shapes, so de-duplicating by PrimaryKey hands each
			// entity to Delete once.
			entities = entities.DistinctBy(e => e.PrimaryKey).ToList();
			// All matches are deleted in one call; with no matches an empty list is passed and the
			// step still returns true.
			context.Storage.Delete(entities);

			return true;
		}
	}
}
