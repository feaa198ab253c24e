/*
 * Lets a state attribute change only through a release-cycle transition and returns the value that
 * should be stored. With no release behaviour, either on the entity's storage context or on the
 * current context service, the old value is kept.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;


namespace Evvitor.Base.Framework.FrameworkServices
{
    public class StateChangingEventHandler : IAttributeChangingEventHandler
    {
        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "OnValueChange");
            }

            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ParameterException("type", "OnValueChange");
            }

            var storage = (entity as EntityProxy).Storage;

            var releaseCycle = storage.Context.Behaviours.ReleaseBehaviour ?? ServiceLocator.Current.GetService<IContextService>()?.Current?.Behaviours?.ReleaseBehaviour;

            if (releaseCycle == null)
            {
                return oldValue;
            }

            // Without an old value the attribute is just getting set
            if (oldValue == null || releaseCycle.IsUpdating(entity))
            {
                // Only this path records the entity in changedEntities.
                changedEntities?.Add(entity);
                return inputValue;
            }

            var user = releaseCycle.GetCurrentUser();

            var result = releaseCycle.GetUserTransitions(entity, user, ReleaseCycleTransitionExecutionMode.Auto).FirstOrDefault(t => t.TargetState == inputValue as string);
            if (result == null)
            {
                return oldValue;
            }

            var executed = releaseCycle.ExecuteUserTransition(result, entity, user);

            if (executed)
            {
                releaseCycle.ExecuteAutoTransitions(entity);
            }

            if (!executed)
            {
                return oldValue;
            }

            return inputValue;
        }
    }
}
