/*
 * Returns the entity's raw value for the one attribute named in the AttributeType setting,
 * whatever type the caller requests. IsEmpty looks up that same configured attribute type to judge
 * the value and falls back to a null check when the type is unknown. Writing throws
 * NotSupportedException.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class GetRawValue : IAttributeValueProvider
    {
        private readonly string _attributeType;

        public GetRawValue(ProviderSetting<IAttributeValueProvider> settings)
        {
            if (settings != null)
            {
                // A missing or blank setting yields string.Empty. When settings itself is null,
                // the field stays null.
                _attributeType = settings.TryGetValue("AttributeType", out var att) && !string.IsNullOrWhiteSpace(att.Value)
                    ? att.Value
                    : string.Empty;
            }
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The requested type parameter is ignored here; only the configured attribute is read.
            return entity.GetAttributeValue(_attributeType, culture);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The lookup uses _attributeType rather than the requested type, so the emptiness
            // check matches the attribute that GetValue actually reads.
            if (!context.Method.TryGetAttributeType(_attributeType, out IAttributeType attributeType))
            {
                return this.GetValue(context, entity, culture, type) == null;
            }

            return attributeType.IsEmpty(this.GetValue(context, entity, culture, type));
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
