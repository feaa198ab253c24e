/*
 * Keeps a single default culture. When a non-optional culture item is set as default, every other
 * culture proxy's origin item has its default flag cleared, and the new default is added to
 * reporting.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class CultureIsDefaultChangingEventHandler : IAttributeChangingEventHandler
    {
        private const string CULTURE_ITEM_TYPE = "OTX_CONFIG_CULTURE";
        private const string DEFAULT_CULTURE_ATTRIBUTE_TYPE = "ATX_CULTURE_IS_DEFAULT";
        private const string OPTIONAL_CULTURE_ATTRIBUTE_TYPE = "ATX_IS_OPTIONAL";
        private const string REPORTING_CULTURE_ATTRIBUTE_TYPE = "ATX_ADD_LANGUAGE_TO_REPORTING";

        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
        {
            // Non-bool input, an optional culture, or a value of false all return the old value,
            // so this handler can set the default but never clears it.
            if (!(inputValue is bool))
                return oldValue;

            var optionalCulture = entity.GetAttributeValue<bool>(OPTIONAL_CULTURE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture);
            if (optionalCulture == true)
                return oldValue;

            var defaultCulture = (bool)inputValue;
            if (!defaultCulture)
                return oldValue;

            if (!(entity is IItem entityItem))
                return oldValue;

            entity.SetAttributeValue(REPORTING_CULTURE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, true);

            // Culture items are found without permission filtering, and the current one is
            // excluded. Only ItemProxy results are updated, through their origin items, with
            // changedEntities passed along.
            var otherCultureProxies = entityItem.Storage.FindEntities<IItem>(null, new[] { CULTURE_ITEM_TYPE }, null, null, null, null, PermissionType.None);
            var otherCultureProxiesExceptCurrentOne = otherCultureProxies.Except(entityItem.YieldThis());

            foreach (var otherCultureProxy in otherCultureProxiesExceptCurrentOne.OfType<ItemProxy>())
            {
                otherCultureProxy.OriginItem.SetAttributeValue(DEFAULT_CULTURE_ATTRIBUTE_TYPE, CultureInfo.InvariantCulture, false, changedEntities);
            }

            // For example, with A as the default and B set to true, A's flag becomes false and B
            // stores true.
            return defaultCulture;
        }
    }
}
