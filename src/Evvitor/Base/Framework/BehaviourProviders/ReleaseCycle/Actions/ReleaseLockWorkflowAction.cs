/*
 * Clears the checked-out-by relation of an entity whose element type requires exclusive checkout,
 * releasing the lock during a transition. Entities without an element type, or without that
 * requirement, are left untouched but still count as success.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class ReleaseLockWorkflowAction : WorkflowActionBase
    {
        #region IWorkflowAction implementation

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user,
            ReleaseCycleTransition transition)
        {
            // Missing arguments make this action return false instead of throwing
            // ParameterException.
            if (context == null) return false;
            if (entity == null) return false;
            if (user == null) return false;

            var proxy = ProxyBase.Get(context, entity);
            if (proxy == null) return false;
            if (proxy.ElementType == null)
            {
                return true;
            }
            if (!proxy.ElementType.IsExclusiveCheckoutRequired)
            {
                return true;
            }

            // Replaces the ATX_CHECKED_OUT_BY origin keys with an empty list, so no checkout
            // holder remains, whoever held it.
            RelatedEntitiesContext.SetOriginKeys(entity, "ATX_CHECKED_OUT_BY", Array.Empty<string>());

            return true;
        }

        #endregion
        
    }
}
