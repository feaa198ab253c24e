/*
 * Supplies the title of an item's permalink as a read-only attribute value; anything that is not
 * an IItem, or an item without a permalink, yields null. Writing is rejected with
 * NotSupportedException.
 */
namespace Evvitor.Base.Framework.Method.ValueProviders
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;

    /// <summary>
    /// Represents how to determine the permalink name.
    /// </summary>
    public class PermaLinkNameProvider : IAttributeValueProvider
    {
        /// <inheritdoc />
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
            => false;

        /// <inheritdoc />
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (!(entity is IItem item))
            {
                return null;
            }
            // The title is resolved for the requested culture through the context, so the same
            // item can yield different text per culture.
            var proxy = PermaLinkUtility.GetPermaLink(item);
            return proxy?.GetTitle(context, culture);
        }

        /// <inheritdoc />
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Without a matching attribute type on context.Method only a null title counts as
            // empty; otherwise AttributeUtility applies that type's emptiness rule.
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                return this.GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, this.GetValue(context, entity, culture, type));
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }
    }
}
