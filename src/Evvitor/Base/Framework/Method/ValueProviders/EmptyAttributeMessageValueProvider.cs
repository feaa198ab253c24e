/*
 * Supplies a read-only text value that depends on whether another attribute of the entity has a
 * value. The constructor reads the attribute key and two optional text keys from the settings.
 * GetValue picks the "set" text key when the attribute has a non-empty value and the "empty" text
 * key otherwise. It then tries to localize the chosen key and falls back to the raw key when
 * localization yields nothing. Writing is not supported, and the value is never reported as empty.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class EmptyAttributeMessageValueProvider : IAttributeValueProvider
    {
        private readonly string _attributeEmptyTextKey;
        private readonly string _attributeKey;
        private readonly string _attributeSetTextKey;

        /// <summary>
        /// When settings is null, all three keys stay null. When settings is given, AttributeKey is
        /// required and its absence throws. The two text keys are optional and default to null.
        /// </summary>
        public EmptyAttributeMessageValueProvider(AttributeValueProviderDefinition settings)
        {
            if (settings != null)
            {
                if (!settings.TryGetValue("AttributeKey", out var keyValueSetting))
                {
                    throw new InvalidOperationException("The attribute key setting is missing. " +
                                                        nameof(EmptyAttributeMessageValueProvider));
                }

                _attributeKey = keyValueSetting.Value;
                _attributeEmptyTextKey = settings.TryGetValue("AttributeEmptyTextKey", out keyValueSetting)
                    ? keyValueSetting.Value
                    : default;
                _attributeSetTextKey = settings.TryGetValue("AttributeSetTextKey", out keyValueSetting)
                    ? keyValueSetting.Value
                    : default;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            var attribute = entity.GetAttribute(_attributeKey, culture);

            string? message;
            // The attribute counts as set only when it exists and its string form is non-empty.
            // For example, an attribute whose ToString() gives "" takes the empty-text branch.
            if (attribute != null && !string.IsNullOrEmpty(attribute.ToString()))
            {
                message = _attributeSetTextKey
                    ?.AsLocalizable()
                    ?.GetLocalizedDisplayName(context.Storage, culture);

                // A null result means either that the key is null or that localization found no
                // display name; in both cases the raw key is returned.
                if (message == null)
                {
                    return _attributeSetTextKey;
                }
            }
            else
            {
                message = _attributeEmptyTextKey
                    ?.AsLocalizable()
                    ?.GetLocalizedDisplayName(context.Storage, culture);

                if (message == null)
                {
                    message = _attributeEmptyTextKey;
                }
            }

            return message;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // This returns false unconditionally, so callers treat the value as present even when
            // GetValue returns null because the chosen text key is unset.
            return false;
        }

        public System.Collections.Generic.IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            CultureInfo culture,
            string type,
            object value)
        {
            throw new NotSupportedException();
        }
    }
}
