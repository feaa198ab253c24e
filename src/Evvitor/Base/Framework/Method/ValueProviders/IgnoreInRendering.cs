/*
 * Flags a corona shape for omission from rendering when it has connected shapes of any configured
 * type. Other entities, shapes without a diagram, and non-corona shapes all get false.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class IgnoreInRendering : IAttributeValueProvider
    {
        private readonly HashSet<string> _connectedShapeTypes;

        /// <summary>
        /// A missing ConnectedShapeTypes setting yields an empty set, which makes GetValue return
        /// false for every entity. With null settings, the field stays null.
        /// </summary>
        public IgnoreInRendering(ProviderSetting<IAttributeValueProvider> settings)
        {
                            if (settings != null)
            {
                _connectedShapeTypes = settings.TryGetValue("ConnectedShapeTypes", out var connectedTypes)
                    ? connectedTypes.SplitValueToHashSet()
                    : new HashSet<string>();
            }
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            return false;
        }

        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                                            // An empty type list means no entity is ignored.
                                            if (_connectedShapeTypes.IsEmpty())
                return false;

            // Only shapes qualify; items, diagrams and other entities are never flagged by this
            // provider.
            if (!(entity is IShape shape))
                return false;

            if (shape.Diagram == null)
                return false;

            // The diagram check runs first, so IsCoronaShape is only asked about shapes placed on
            // a diagram.
            if (!shape.IsCoronaShape())
                return false;

            // The configured set is passed as the type filter. Any connected shape found makes the
            // result true.
            return shape.GetConnectedShapes(_connectedShapeTypes, null, 0).IsNotEmpty();
        }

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
