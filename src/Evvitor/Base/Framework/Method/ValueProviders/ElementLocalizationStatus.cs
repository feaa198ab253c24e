/*
 * Reports, as a one-letter code, whether an element is a master, localized or delocalized within a
 * variant release cycle. GetValue and IsEmpty run the same guard chain: null inputs, variants not
 * activated, no proxy, no resolvable diagram, and a release cycle type without variant support.
 * IsEmpty returns true exactly where GetValue would return INVALID at those guards. Past the
 * guards, GetValue asks the release behaviour whether the diagram is a master, then whether the
 * element is localized. Last, it compares a shape's base shape key with its origin key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class ElementLocalizationStatus : IAttributeValueProvider
    {
        private const string DELOCALIZED = "D";
        private const string INVALID = "";
        private const string LOCALIZED = "L";
        private const string MASTER = "M";
        private const string NEW = "L";

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
                            if (entity == null || context == null)
                return INVALID;

            if (!VariantMetaData.IsActivated(context.Storage))
            {
                return INVALID;
            }

            ProxyBase proxy = ProxyBase.Get(context, entity);
            if (proxy == null)
                return INVALID;

            // A diagram entity is its own diagram. For any other entity, the diagram comes from
            // its defining shape, or from its hierarchical shape when there is no defining shape.
            IDiagram diagram = proxy.PrimaryEntity is IDiagram
                ? (IDiagram) proxy.PrimaryEntity
                : (proxy.DefiningShape ?? proxy.HierarchicalShape)?.Diagram;
            if (diagram == null)
                return INVALID;

            var releaseBehavior = context.Behaviours.ReleaseBehaviour;
            var releaseCycleElementType = releaseBehavior.GetReleaseCycleElementType(diagram);
            // An unknown release cycle type (null) does not stop here, because null == false
            // evaluates to false. Only a type that explicitly reports no variant support returns
            // INVALID.
            if (releaseCycleElementType?.SupportsVariants == false)
                return INVALID;

            // for masters, return that they are - well - masters
            if (releaseBehavior.IsMaster(diagram))
                return MASTER;

            if (releaseBehavior.IsElementLocalized(proxy.PrimaryEntity))
                return LOCALIZED;
            // ist lokalisiert

            var shape = proxy.DefiningShape ?? proxy.HierarchicalShape;
            // When the proxy has no shape but the entity is an item, the first non-interface shape
            // on the diagram whose item has the same primary key is used instead.
            if (shape == null && entity is IItem item)
            {
                shape = diagram.GetShapes().FirstOrDefault(s =>
                    s.Item.PrimaryKey.Equals(entity.PrimaryKey)
                    && !ShapeUtility.IsInterfaceShape(s));
            }

            // The element counts as localized when its shape's origin key equals the base shape
            // key from the release behaviour. A different key, or no shape found at all, yields
            // DELOCALIZED.
            return shape != null
                   && releaseBehavior.GetBaseShapeKey(shape) == shape.OriginKey
                ? LOCALIZED
                : DELOCALIZED;
        }

        /// <summary>
        /// Mirrors GetValue's guards step for step. Keep both in sync so that an attribute reported
        /// as not empty never yields INVALID.
        /// </summary>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
                                            if (entity == null || context == null)
                return true;

            if (!VariantMetaData.IsActivated(context.Storage))
            {
                return true;
            }

            ProxyBase proxy = ProxyBase.Get(context, entity);
            if (proxy == null)
                return true;

            IDiagram diagram = proxy.PrimaryEntity is IDiagram
                ? (IDiagram) proxy.PrimaryEntity
                : (proxy.DefiningShape ?? proxy.HierarchicalShape)?.Diagram;
            if (diagram == null)
                return true;

            var releaseBehavior = context.Behaviours.ReleaseBehaviour;
            var releaseCycleElementType = releaseBehavior.GetReleaseCycleElementType(diagram);
            if (releaseCycleElementType?.SupportsVariants == false)
                return true;

            return false;

        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
                            throw new NotSupportedException();
        }

        #endregion
    }
}
