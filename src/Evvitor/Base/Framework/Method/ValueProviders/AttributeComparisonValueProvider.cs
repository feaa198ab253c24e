using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Claims;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders {
    /// <summary>
    /// Attribute value provider for the attribute comparison.
    /// </summary>
    public class AttributeComparisonValueProvider : IAttributeValueProvider{
        /// <summary>
        /// Returns a value indicating if the value for the specified attribute can be written.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to validate.</param>
        /// <param name="culture">The culture to validate.</param>
        /// <param name="type">The attribute type to validate.</param>
        /// <returns>Always <c>false</c>, the value is read-only.</returns>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) {
            return false;
        }

        /// <summary>
        /// Returns the value for the specified attribute of the current entity, based on the specified context.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to get the attribute value for.</param>
        /// <param name="culture">The culture to get the attribute value for.</param>
        /// <param name="type">The attribute type to get the value for.</param>
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Any non-null entity gets the same fixed HTML fragment, whatever the context, culture
            // or type.
            if (entity == null)
            {
                return null;
            }

            return "<p><bold>TEST</bold></p>";
        }

        /// <summary>
        /// Returns a value indicating if the value for the specified attribute is empty or not.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="entity">The entity.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="type">The attribute type.</param>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) {
            // This matches GetValue, which is null only for a null entity.
            return (entity == null);
        }

        /// <summary>
        /// Setting the value is not supported, the value is read-only.
        /// </summary>
        /// <param name="context">The current context.</param>
        /// <param name="entity">The entity to set the attribute value for.</param>
        /// <param name="culture">The culture to set the attribute value for.</param>
        /// <param name="type">The attribute type to set the value for.</param>
        /// <param name="value">The attribute value to set.</param>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) {
            throw new NotSupportedException();
        }
    }
}
