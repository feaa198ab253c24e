using System;
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices {
    public class SetHttpsOnlyUrlEventHandler : IAttributeChangingEventHandler {
        public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue,
            HashSet<IEntity> changedEntities = null) {
            var input = inputValue?.ToString().Trim();
            object correctedInput;

            var httpsOnly = "https://";
            if (string.IsNullOrEmpty(input) || input.StartsWith(httpsOnly, StringComparison.OrdinalIgnoreCase)) {
                correctedInput = input;
            }
            else {
                // Any other input is rejected by keeping the old value.
                correctedInput = oldValue;
            }

            return correctedInput;
        }
    }
}
