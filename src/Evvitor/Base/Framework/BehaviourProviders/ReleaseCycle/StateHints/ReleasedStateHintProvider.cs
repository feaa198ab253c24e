/*
 * Produces a state hint for a released version when no other version of its container is in
 * effect. The proxy overload checks its arguments and passes on the primary entity. The entity
 * overload applies the same guard chain as the in-effect provider, ending with the released-state
 * check and the container lookup, and returns null at the first failed guard.
 */
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Linq;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.StateHints
{
	public class ReleasedStateHintProvider : IStateHintProvider
	{
		#region ReleasedStateHintProvider members

		#region Public constructors

		public ReleasedStateHintProvider()
		{
			Name = "ReleasedStateHintProvider";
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
			if (!releaseBehaviour.IsInStateReleased(entity))
			{
				return null;
			}
			var container = releaseBehaviour.GetElementContainer(entity);
			if (container == null)
			{
				return null;
			}
			// The entity itself is excluded, so only other versions count. A released version that
			// is its container's only version, or whose siblings are all in other states, gets the
			// hint.
			var siblings = releaseBehaviour.GetVersionEntities(container, token.Role, token.User, null, false).Except(StorageUtility.YieldThis(entity));
			if (!siblings.Any(s => releaseBehaviour.IsInStateInEffect(s)))
			{
				return "StateHint.ReleasedStateHintProvider.NoInEffectSiblingFoundAndInEffectChangePending";
			}
			return null;
		}

		#endregion Public methods

		#endregion ReleasedStateHintProvider members
	}
}
