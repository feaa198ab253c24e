/*
 * Attribute-changing handler that accepts every new value as given, ignoring the entity, attribute
 * type, culture, old value and changed-entities set.
 */
#region Using Directives
using System.Globalization;
using System.Collections.Generic;

using Evvitor.Base.Framework.Method;
#endregion

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class ActivityBasedCostingInputChangingEventHandler : IAttributeChangingEventHandler
    {

        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            return inputValue;
        }
    }
}
