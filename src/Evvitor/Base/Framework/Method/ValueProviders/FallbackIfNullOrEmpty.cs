/*
 * Returns the value of another configured attribute of the entity. A configured fallback value is
 * substituted when that attribute is missing or has a null or empty value.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class FallbackIfNullOrEmpty : IAttributeValueProvider
    {
        private readonly string _baseAttrType;

        private readonly string _fallback;

        /// <summary>
        /// Both settings are normalized: a missing or whitespace-only FallbackValue or BaseAttrType
        /// becomes string.Empty. With null settings, both fields stay null.
        /// </summary>
        public FallbackIfNullOrEmpty(ProviderSetting<IAttributeValueProvider> settings)
        {
                            if (settings != null)
            {
                _fallback = settings.TryGetValue("FallbackValue", out var keyValueSetting)
                            && !string.IsNullOrWhiteSpace(keyValueSetting.Value)
                    ? keyValueSetting.Value
                    : string.Empty;
                _baseAttrType = settings.TryGetValue("BaseAttrType", out keyValueSetting)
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
                                            // Reads the attribute named by BaseAttrType for the
                                            // requested culture. The entity must not be null.
                                            var attribute = entity.GetAttribute(_baseAttrType, culture);

            // Example: a base value of "Draft" is returned as is. A null attribute, a null value
            // or a value equal to string.Empty yields _fallback. A whitespace-only string or a
            // non-string value does not equal string.Empty and is returned unchanged.
            if (attribute?.Value != null && string.Empty.Equals(attribute.Value) == false)
                return attribute.Value;

            return _fallback;
        }

        /// <summary>
        /// Reports non-empty for every entity, even when the fallback itself is string.Empty.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
            return false;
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
