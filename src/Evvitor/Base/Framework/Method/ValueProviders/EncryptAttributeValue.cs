/*
 * Exposes the encrypted form of one string attribute, named by the AttributeType setting, as a
 * read-only value. GetValue and IsEmpty apply the same guards: a null entity, an unset attribute
 * type, or a null or whitespace value means no value. Only in the remaining case does GetValue
 * call ToEncrypted. Writing throws NotSupportedException.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class EncryptAttributeValue : IAttributeValueProvider
    {
        /// <summary>
        /// This is null when the AttributeType setting is absent. In that case GetValue returns
        /// null and IsEmpty returns true for every entity.
        /// </summary>
        private readonly string? _attributeType;

        public EncryptAttributeValue(ProviderSetting<IAttributeValueProvider> settings)
        {
            if (settings.TryGetValue("AttributeType", out var attributeTypeSetting))
            {
                _attributeType = attributeTypeSetting.Value;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (entity is null || _attributeType is null)
            {
                return null;
            }

            var attributeValue = entity.GetAttributeValue<string>(_attributeType, culture);
            // Whitespace-only values such as "  " count as missing, so they are never encrypted.
            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                return null;
            }

            return attributeValue.ToEncrypted();
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (entity is null || _attributeType is null)
            {
                return true;
            }

            // Repeats GetValue's checks without encrypting, so IsEmpty returns true in exactly the
            // cases where GetValue returns null before it reaches ToEncrypted.
            var attributeValue = entity.GetAttributeValue<string>(_attributeType, culture);
            if (string.IsNullOrWhiteSpace(attributeValue))
            {
                return true;
            }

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
