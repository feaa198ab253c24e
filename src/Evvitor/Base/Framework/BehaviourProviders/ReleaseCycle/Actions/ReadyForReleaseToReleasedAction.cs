/*
 * Records the release of an entity as a workflow step. It stores who released it and when, sets a
 * default valid-from date when none exists and is not suppressed, and increments the major
 * version.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
	public class ReadyForReleaseToReleasedAction : WorkflowActionBase
	{
		public override bool Execute(Services.ContextService.IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
		{
			if (context == null) { throw new ParameterException(nameof(context), nameof(Execute)); }
			if (entity == null) { throw new ParameterException(nameof(entity), nameof(Execute)); }
			if (user == null) { throw new ParameterException(nameof(user), nameof(Execute)); }

			// Release the current Object
			var rcb = context.Behaviours.ReleaseBehaviour;
			// One local timestamp is used both for released-on and as the base of the default
			// valid-from date.
			var now = DateTime.Now;

			// daySpan is 14 unless the element type sets ValidFromDaySpan. Valid-from is the local
			// midnight that many days ahead: released on day D at 16:30 with the default gives
			// D+14 at 00:00.
			var daySpan = rcb.TryGetReleaseCycleElementType(entity.Type, out var releaseCycleElementType) && releaseCycleElementType.TryGetValue("ValidFromDaySpan", out var itemValue) ? itemValue.GetValue<int>() : 14;
			var validFrom = now.AddDays(daySpan).Date;
			// When this is true, an empty valid-from is left empty.
			var dontSetDefaultValidFrom = releaseCycleElementType != null && releaseCycleElementType.TryGetValue("DontSetDefaultValidFrom", out var setDV) && setDV.GetValue<bool>();

			entity.SetOriginKeys(rcb.AttributeReleasedBy, user?.OriginKey);
			entity.SetAttributeValue(rcb.AttributeReleasedOn, now);
			var existingValidFrom = entity.GetAttributeValue(rcb.AttributeValidFrom, CultureInfo.InvariantCulture);
			// An existing valid-from is never overwritten, whatever the settings say.
			if (existingValidFrom == null && ! dontSetDefaultValidFrom)
			{
				entity.SetAttributeValue(rcb.AttributeValidFrom, validFrom.Date);
			}

			rcb.IncrementMajorVersion(entity);

			return true;
		}
	}
}
