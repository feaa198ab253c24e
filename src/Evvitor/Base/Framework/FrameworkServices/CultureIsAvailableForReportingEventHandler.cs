/*
 * Guards the attribute that marks a culture as available for reporting when its value changes.
 * Non-boolean input keeps the old value. A culture flagged as default is forced to true, so it
 * cannot be switched off, and any other boolean input is accepted as given.
 */
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CultureIsAvailableForReportingEventHandler : IAttributeChangingEventHandler
    {
        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            if (!(inputValue is bool))
            {
                return oldValue;
            }

            // The default culture has to be always available for reporting
            var isDefault = StorageUtility.GetAttributeValue<bool>(entity, "ATX_CULTURE_IS_DEFAULT", CultureInfo.InvariantCulture);
            if(isDefault)
            {
                return true;
            }

            return inputValue;
        }
    }
}
