/*
 * Produces an attribute value by applying a configured format string to the entity through
 * FormatUtility, in the given context and culture. The provider is read-only.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class FormatString : IAttributeValueProvider
    {
        private readonly string _formatString;

        /// <summary>
        /// A missing or whitespace-only FormatString setting is stored as string.Empty, which
        /// IsEmpty then reports as empty. Null settings leave the field null.
        /// </summary>
        public FormatString(ProviderSetting<IAttributeValueProvider> settings)
        {
                            if (settings != null)
            {
                _formatString = settings.TryGetValue("FormatString", out var keyValueSetting)
                                && !string.IsNullOrWhiteSpace(keyValueSetting.Value)
                    ? keyValueSetting.Value
                    : string.Empty;
            }
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // The format string is passed as stored, including when it is
                            // unconfigured. IsEmpty is the check that tells callers whether a
                            // template exists at all.
                            return FormatUtility.Format(entity, _formatString, context, culture);
        }

        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // Emptiness depends only on the configuration, not on the entity or
                            // the formatted result. A configured template is reported non-empty
                            // even if it formats to nothing.
                            return string.IsNullOrEmpty(_formatString);
        }

        public IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            System.Globalization.CultureInfo culture,
            string type,
            object value)
        {
                            throw new NotSupportedException();
        }

        #endregion
    }
}
