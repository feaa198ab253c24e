/*
 * Copies the process-owner attribute from the parent entity onto the entity when the entity has no
 * owner yet, as one step of a release-cycle transition. The attribute name comes from the
 * context's release behaviour, and the action reports success whether or not anything was copied.
 */
using System.Globalization;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class AdoptOwnerAttributeFromParentAction : WorkflowActionBase
    {
        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException(nameof(context), nameof(Execute));
            if (entity == null) throw new ParameterException(nameof(entity), nameof(Execute));
            if (user == null) throw new ParameterException(nameof(user), nameof(Execute));

            var behavior = context.Behaviours.ReleaseBehaviour;

            // Without a parent there is nothing to inherit. An owner already on the entity is
            // never overwritten; only a null owner is replaced with the parent's value.
            if (parentEntity != null)
            {
                var owner = entity.GetAttributeValue(behavior.AttributeProcessOwner, CultureInfo.InvariantCulture);
                if (owner == null)
                {
                    entity.SetAttributeValue(behavior.AttributeProcessOwner, parentEntity.GetAttributeValue(behavior.AttributeProcessOwner, CultureInfo.InvariantCulture));
                }
            }
            return true;
        }
    }
}
