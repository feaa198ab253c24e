/*
 * Produces a localized note saying by how many days the valid-from date is set by default for a
 * release cycle element. The note appears only while the element has no valid-from value yet. The
 * day span comes from the element type's "ValidFromDaySpan" setting, defaulting to 14. The note is
 * read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class ValidFromSpanNoteValueProvider : DialogProxyValueProvider
    {
        public override bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public override object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Entities the base class's proxy check rejects yield null.
            if (!CheckProxy(entity, out var itemProxy, out var originEntity))
            {
                return null;
            }

            // Check whether the attribute is already filled
            var validFrom = originEntity.GetAttribute(context.Behaviours.ReleaseBehaviour.AttributeValidFrom, CultureInfo.InvariantCulture);
            // Once a valid-from value is stored, no note is produced.
            if (validFrom != null)
            {
                // Nothing to do
                return null;
            }

            // Check whether we can determine the type
            if (!context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(originEntity.Type, out var releaseCycleElementType))
            {
                // Nothing to do
                return null;
            }

            // Get default day span value
            var defaultDaySpan = releaseCycleElementType.TryGetValue("ValidFromDaySpan", out var daySpanSetting)
                ? daySpanSetting.GetValue<int>()
                : 14;

            // Get the DontSetDefaultValidFrom setting
            var dontSetDefaultValidFrom = releaseCycleElementType.TryGetValue("DontSetDefaultValidFrom", out var dontSetDefaultValidFromSetting) && dontSetDefaultValidFromSetting.GetValue<bool>();

            // Calculate and set validFrom
            if (!dontSetDefaultValidFrom)
            {
                // "{0:+0;-#}" prefixes zero and positive spans with a plus sign, so 14 becomes
                // "+14" and -3 becomes "-3", and that text fills the localized note.
                return string.Format(CultureInfo.InvariantCulture, "ValidFromDaySpanNote".AsLocalizable().GetLocalizedDescription(context.Storage, culture), string.Format("{0:+0;-#}", defaultDaySpan));
            }

            // A type that opts out of the default date gets an empty string instead of null.
            return string.Empty;
        }

        public override IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => throw new NotSupportedException();
    }
}
