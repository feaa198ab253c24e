/*
 * Supplies a computed, read-only attribute value by applying a configured format string to the
 * entity's primary mapped entity. The string is read once in the constructor and shared by all
 * calls. Without it, GetValue returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class ShapeDisplayFormatValueProvider : IAttributeValueProvider
    {
        /// <summary>
        /// Null when the FormatString setting is absent, because the code checks the out value
        /// rather than TryGetValue's result.
        /// </summary>
        private readonly string _formatString;

        public ShapeDisplayFormatValueProvider(AttributeValueProviderDefinition settings)
        {
            settings.TryGetValue("FormatString", out var formatSetting);
            _formatString = formatSetting?.Value;
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (string.IsNullOrEmpty(_formatString))
            {
                return null;
            }

            // Formats the primary mapped entity, not the entity that was passed in.
            return entity.GetPrimaryMappedEntity().Format(_formatString, context, culture); 
        }

        /// <summary>
        /// Reports non-empty even when GetValue returns null for a missing format string.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => throw new NotSupportedException();
    }
}
