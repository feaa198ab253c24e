/*
 * Reacts to a change of a time scale attribute by clearing a second attribute and lets the input
 * value through unchanged. The name of the second attribute comes from the
 * SecondaryTimeScaleAttribute setting.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices
{
    internal class TimeScaleChangingEventHandler : IAttributeChangingEventHandler
    {
        private readonly string _secondaryTimeScaleAttribute;

        public TimeScaleChangingEventHandler(SettingsBase settings)
        {
            _secondaryTimeScaleAttribute = settings.TryGetValue("SecondaryTimeScaleAttribute", out KeyValueSetting val) ? val.Value : null;
        }

        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            // The secondary attribute is set to null in the same culture as the changed attribute.
            StorageUtility.SetAttributeValue(entity, _secondaryTimeScaleAttribute, culture, null);
            return inputValue;
        }
    }
}
