/*
 * Exposes a read-only attribute whose value comes from a links attribute named in the provider
 * settings. Reading it turns that attribute's links into absolute links for the current context.
 * Emptiness follows whether the source holds any link, and writing is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class AbsoluteLinksValueProvider : IAttributeValueProvider
    {
        private readonly string _originalAttribute;

        public AbsoluteLinksValueProvider(AttributeValueProviderDefinition settings)
        {
            // Without an "OriginalAttribute" setting the field stays null, so every read yields
            // null and IsEmpty yields true.
            _originalAttribute = settings.TryGetValue("OriginalAttribute", out var originalAttributeValue) ? originalAttributeValue.Value : null;
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type) => false;

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (string.IsNullOrEmpty(_originalAttribute))
            {
                return null;
            }

            var linksValue = entity.GetAttributeValue<LinksValue>(_originalAttribute, culture);

            // A missing links value gives null instead of an empty result, and the context is
            // handed on so the absolute form can be built from it.
            return linksValue?.GetAbsoluteLinks(context);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (string.IsNullOrEmpty(_originalAttribute))
            {
                return true;
            }

            var linksValue = entity.GetAttributeValue<LinksValue>(_originalAttribute, culture);

            if (linksValue == null)
            {
                return true;
            }

            // Checks the stored links rather than the converted result, so emptiness does not
            // depend on the context.
            return linksValue.Links.IsEmpty();
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value) => throw new NotSupportedException();
    }
}
