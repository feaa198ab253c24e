/*
 * Produces a state hint for an in-effect version whose container holds a released sibling version
 * that only becomes valid later. Both GetHint overloads lead into the entity overload. It runs a
 * chain of guards (token, web-jobs settings, entity, release-cycle type, version entity, in-effect
 * state, container) and returns null at the first failure. Only then are the other versions of the
 * same container inspected.
 */
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.StateHints
{
	public class InEffectStateHintProvider : IStateHintProvider
	{
		#region InEffectStateHintProvider members

		#region Public constructors

		public InEffectStateHintProvider()
		{
			Name = "InEffectStateHintProvider";
		}

		#endregion Public constructors

		#region Public properties

		public string Name
		{
			get;
		}

		#endregion Public properties

		#region Public methods

		public string GetHint(ContextToken token, ProxyBase proxy)
		{
			if (token == null)
			{
				return null;
			}
			if (proxy == null)
			{
				return null;
			}
			return GetHint(token, proxy.PrimaryEntity);
		}

		public string GetHint(ContextToken token, IEntity entity)
		{
			if (token == null)
			{
				return null;
			}
			if (!ExternalSystemUtility.HasValidWebJobsSettings(token.Context))
			{
				return null;
			}
			if (entity == null)
			{
				return null;
			}
			var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
			var entityType = releaseBehaviour.GetReleaseCycleElementType(entity);
			if (entityType == null)
			{
				return null;
			}
			if (!entityType.IsVersionEntity(entity))
			{
				return null;
			}
			if (!releaseBehaviour.IsInStateInEffect(entity))
			{
				return null;
			}
			var container = releaseBehaviour.GetElementContainer(entity);
			if (container == null)
			{
				return null;
			}
			// Except removes this entity from its own version list. The result, like the two
			// filters below, is a deferred query, so each Any or foreach re-runs the state checks.
			var siblings = releaseBehaviour.GetVersionEntities(container, token.Role, token.User, null, false).Except(StorageUtility.YieldThis(entity));
			var releasedSiblings = siblings.Where(s => releaseBehaviour.IsInStateReleased(s));
			var efectiveSiblings = siblings.Where(s => releaseBehaviour.IsInStateInEffect(s));
			var now = DateTime.Now;
			// This side effect is separate from the returned hint. When there is no released
			// sibling but at least one other in-effect sibling, the entity's state-hint attribute
			// is written with an empty value.
			if (!releasedSiblings.Any() && efectiveSiblings.Any())
			{
				StorageUtility.SetAttributeValue(entity, "application/x-attribute.state-hint", "");
			}
			foreach (var releasedSibling in releasedSiblings)
			{
				var currentValidFrom = StorageUtility.GetAttributeValue<DateTime?>(releasedSibling, releaseBehaviour.AttributeValidFrom, CultureInfo.InvariantCulture);
				// Only a future start counts. With now at 10:00, a released sibling valid from
				// 12:00 returns the hint, while one valid from 09:00 or with no date is passed
				// over.
				if (currentValidFrom.HasValue && currentValidFrom > now)
				{
					return "StateHint.InEffectStateHintProvider.ReleasedSiblingWithPendingInEffectChangeFound";
				}
			}
			return null;
		}

		#endregion Public methods

		#endregion InEffectStateHintProvider members
	}
}
