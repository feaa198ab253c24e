/*
 * Supplies a read-only, localized note for entities whose reporting customization flag and
 * customization enabled flag are both set; for any other entity the value is null and IsEmpty
 * returns true, and writing is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services; 
using Evvitor.Base.Framework.Services.ContextService;
using static Evvitor.FrameworkServicesLocalizationUtility;

namespace Evvitor.Base.Framework.Method.ValueProviders {
    public class IsReportRelatedMessageValueProvider : IAttributeValueProvider {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type) {

            if (!IsReportRelated(entity, culture))
                return null;

            // Resolves the localization key against the context storage for the requested culture,
            // using the standard variant.
            return "AttributeType.ATX_CUSTOMIZATION_ADD_ATTRIBUTE_TO_REPORTING_NOTE.Description".AsLocalizable().GetLocalizedDisplayName(context.Storage, culture, CultureVariant.Standard);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) {
            return !IsReportRelated(entity, culture);
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Both attributes must exist and hold true; their values are unboxed as bool, so a present
        /// attribute with a null or non-boolean value throws instead of returning false.
        /// </summary>
        private bool IsReportRelated(IEntity entity, CultureInfo culture) {
            IAttribute customizationReportingAttr = entity.GetAttribute("ATX_CUSTOMIZATION_ADD_ATTRIBUTE_TO_REPORTING", culture);
            IAttribute customizationEnabledAttr = entity.GetAttribute("ATX_CUSTOMIZATION_ENABLED", culture);
            if (customizationReportingAttr == null || customizationEnabledAttr == null || !(bool)customizationReportingAttr.Value || !(bool)customizationEnabledAttr.Value)
                return false;

            return true;
        }
    }
}
