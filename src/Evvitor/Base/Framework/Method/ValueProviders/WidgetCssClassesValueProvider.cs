/*
 * Turns two table widget flags into a space-separated CSS class string used for rendering. The
 * value is read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    using Evvitor.Base.Framework.Utilities;

    public class WidgetCssClassesValueProvider : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            var enableWordWrap = entity.GetAttributeValue<bool>("ATX_WIDGET_TABLE_ENABLE_WORDWRAP", CultureInfo.InvariantCulture);
            var enableAlternatingRows = entity.GetAttributeValue<bool>("ATX_WIDGET_TABLE_ENABLE_ALTERNATING_ROW_STYLE", CultureInfo.InvariantCulture);

            var cssClasses = new List<string>();

            if (enableWordWrap)
            {
                cssClasses.Add("pz-enable-wordwrap");
            }

            // This class marks the disabled state, so it is added when the alternating-row flag is
            // false.
            if (!enableAlternatingRows)
            {
                cssClasses.Add("pz-disable-alternating-row-style");
            }

            // Word wrap on with alternating rows off gives "pz-enable-wordwrap
            // pz-disable-alternating-row-style"; word wrap off with alternating rows on gives an
            // empty string.
            return string.Join(" ", cssClasses);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => throw new NotSupportedException();
    }
}
