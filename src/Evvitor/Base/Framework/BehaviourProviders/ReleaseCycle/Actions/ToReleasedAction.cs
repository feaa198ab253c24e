/*
 * Release-cycle action for the released transition. It records who released the entity and when.
 * If both the entity and its parent are diagrams, it copies a missing process owner from the
 * parent. It fills in a default valid-from date unless the element type's settings switch that
 * off, and finally raises the major version.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Globalization;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    /// <summary>
    /// <see cref="WorkflowActionBase"/> for transition to released state.
    /// </summary>
    public class ToReleasedAction : WorkflowActionBase
    {
        /// <inheritdoc />
        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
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

            var releaseCycleBehaviour = context.Behaviours.ReleaseBehaviour;

            // nowTime becomes the released-on value. nowDate becomes the valid-from default: now
            // plus ValidFromDaySpan days from the element type settings, or 14 days when the type
            // or setting is missing, cut to midnight. For example, a release at 10:30 with no
            // setting gives midnight fourteen days later.
            var nowTime = DateTime.Now;
            var nowDate = nowTime
                .AddDays(releaseCycleBehaviour.TryGetReleaseCycleElementType(entity.Type, out var elementType) && elementType.TryGetValue("ValidFromDaySpan", out var keyValueSetting) ? keyValueSetting.GetValue<int>() : 14)
                .Date;
            // elementType is only read when it is not null. The default valid-from is skipped only
            // when DontSetDefaultValidFrom exists and is true.
            var dontSetDefaultValidFrom = elementType != null && elementType.TryGetValue("DontSetDefaultValidFrom", out var dontSetDefaultValidFromSetting) && dontSetDefaultValidFromSetting.GetValue<bool>();

            // The released-by attribute holds the releasing user's origin key as its single
            // related entity.
            RelatedEntitiesContext.SetOriginKeys(entity, releaseCycleBehaviour.AttributeReleasedBy, new[] { user?.OriginKey });
            StorageUtility.SetAttributeValue(entity, releaseCycleBehaviour.AttributeReleasedOn, nowTime);
            if (entity is IDiagram diagram
                && parentEntity is IDiagram parentDiagram)
            {
                // Copy ProcessOwner value from parent process to child process if it does not have a value yet.
                var processOwner = RelatedEntitiesContext.GetOriginKey(diagram, releaseCycleBehaviour.AttributeProcessOwner);
                // The owner is copied only when the child has none, so a child's own owner is
                // kept. The parent's attribute value is copied as read, even if it is null.
                if (processOwner == null)
                {
                    StorageUtility.SetAttributeValue(
                        diagram,
                        releaseCycleBehaviour.AttributeProcessOwner,
                        StorageUtility.GetAttributeValue(parentDiagram, releaseCycleBehaviour.AttributeProcessOwner, CultureInfo.InvariantCulture));
                }
            }

            var validFromValue = StorageUtility.GetAttributeValue(entity, releaseCycleBehaviour.AttributeValidFrom, CultureInfo.InvariantCulture);
            // An existing valid-from value is never overwritten.
            if (validFromValue == null
                && !dontSetDefaultValidFrom)
            {
                StorageUtility.SetAttributeValue(entity, releaseCycleBehaviour.AttributeValidFrom, nowDate.Date);
            }

            releaseCycleBehaviour.IncrementMajorVersion(entity);
            return true;
        }
    }
}
