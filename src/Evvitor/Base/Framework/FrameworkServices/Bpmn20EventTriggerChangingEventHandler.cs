/*
 * Clears an entity's ATX_EV_TYPE attribute whenever its event-trigger value changes, so an earlier
 * event type does not survive a new trigger. The new value itself is returned unchanged.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices
{
    class Bpmn20EventTriggerChangingEventHandler : IAttributeChangingEventHandler
    {
        /// <summary>
        /// Class for event handling in case of event trigger type property value changes.
        /// </summary>
        public object OnValueChange(
            IEntity    entity,
            string     type,
            CultureInfo? culture,
            object?    oldValue,
            object?    inputValue,
            HashSet<IEntity> changedEntities = null)
        {
            const string EV_TYPE = "ATX_EV_TYPE";

            // Both checks run before the clear, so a null entity or blank type throws without
            // touching any attribute; culture and oldValue are not consulted.
            if (entity == null)
                throw new ParameterException("entity", @"OnValueChange");
            if (string.IsNullOrWhiteSpace(type))
                throw new ParameterException("type", @"OnValueChange");

            // clear event type
            entity.SetAttributeValue(EV_TYPE, _ => null);

            return inputValue;
        }
    }
}
