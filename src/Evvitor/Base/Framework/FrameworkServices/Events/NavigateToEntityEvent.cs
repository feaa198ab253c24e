/*
 * Event object that carries the entity to navigate to; the constructor rejects a null entity with
 * a ParameterException.
 */
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.FrameworkServices.Events
{
    public class NavigateToEntityEvent
    {
        public NavigateToEntityEvent(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException(nameof(entity), ".ctor");
            }

            Entity = entity;
        }

        public IEntity Entity { get; set; }
    }
}
