/*
 * Supplies a read-only bool that is true only when the entity is a shape and that shape references
 * an interface shape in the given context. Any other entity yields false. The value is never
 * reported as empty, and writing throws NotSupportedException.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class IsReferencingInterfaceShape : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The pattern match stops the evaluation for non-shapes, so
            // IsReferencingInterfaceShape is called only on IShape instances.
            return entity is IShape shape
                && shape.IsReferencingInterfaceShape(context);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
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
