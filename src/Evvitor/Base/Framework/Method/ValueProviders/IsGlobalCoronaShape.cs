/*
 * Returns true only for a corona shape that sits on an association diagram. Any other entity, or a
 * shape without a diagram, yields false.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class IsGlobalCoronaShape : IAttributeValueProvider
    {
        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        /// <summary>
        /// The diagram null check must come before IsAssociationDiagram, which is invoked on
        /// shape.Diagram.
        /// </summary>
        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // item corona shape
            if (!(entity is IShape shape))
                return false;

            if (shape.Diagram == null)
                return false;

            // we are only interested in association diagrams
            if (!shape.Diagram.IsAssociationDiagram())
                return false;

            // we are only interested in corona shapes
            if (!shape.IsCoronaShape())
                return false;

            return true;
        }

        /// <summary>
        /// Never empty: GetValue always yields true or false for any entity.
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
