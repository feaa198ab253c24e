/*
 * Exposes, as a read-only attribute, the link type feedback value that PermaLinkCreateLinkAction
 * computes for the entity's proxy.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class PermaLinkTypeFeedbackValueProvider : IAttributeValueProvider
    {
        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // ProxyBase.Get resolves the proxy for the entity in this context. The
                            // result is passed on without a null check, so
                            // GetLinkTypeFeedbackValue decides how a missing proxy is handled.
                            return PermaLinkCreateLinkAction.GetLinkTypeFeedbackValue(ProxyBase.Get(context, entity));
        }

        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // Emptiness uses the attribute type named by the incoming type
                            // argument, not a setting. If the method knows that type, its own
                            // IsEmpty judges the value; otherwise only null counts as empty.
                            // Either way, GetValue runs once.
                            return context.Method.TryGetAttributeType(type, out var attributeType)
                ? attributeType.IsEmpty(GetValue(context, entity, culture, type))
                : GetValue(context, entity, culture, type) == null;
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
