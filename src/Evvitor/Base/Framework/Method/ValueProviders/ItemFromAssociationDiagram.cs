/*
 * Finds one item in the entity's association diagram and returns it formatted as text. If
 * connection types or connection shape types are configured, the search starts at the diagram's
 * center shape. It takes the shapes directly connected to the center, keeps those whose item type
 * passes the connection-type filter, and then looks at their own neighbours. Otherwise the first
 * shape in the diagram that passes the shape-type and item-type filters is taken. The item found
 * is replaced by its last version, chosen by the configured strategy for the current role and
 * user, and is then formatted with the format string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class ItemFromAssociationDiagram : IAttributeValueProvider
    {
        /// <summary>
        /// Read from the "ConnectionShapeType" setting. It filters both the center's neighbours
        /// and, in the else branch, nothing, because that branch uses _shapeTypes instead.
        /// </summary>
        private readonly string[] _connectionShapeTypes;
        private readonly IEnumerable<string> _connectionTypes;
        private readonly string _format;
        private readonly IEnumerable<string> _itemTypes;
        private readonly LastVersionStrategy _lastVersionStrategy;
        private readonly string[] _shapeTypes;

        public ItemFromAssociationDiagram(ProviderSetting<IAttributeValueProvider> settings)
        {
            _itemTypes = settings.TryGetValue("ItemTypes", out var iT) ? iT.SplitValueToHashSet() : Enumerable.Empty<string>();
            _connectionTypes = settings.TryGetValue("ConnectionTypes", out var connT) ? connT.SplitValueToHashSet() : Enumerable.Empty<string>();
            _shapeTypes = settings.TryGetValue("ShapeTypes", out var sT) ? sT.SplitValueToHashSet().ToArray() : Array.Empty<string>();
            _connectionShapeTypes = settings.TryGetValue("ConnectionShapeType", out var connT2) ? connT2.SplitValueToHashSet().ToArray() : Array.Empty<string>();
            // "[AT_NAME]" is the format used when no FormatString setting is given.
            _format = settings.TryGetValue("FormatString", out var f) ? f.Value : "[AT_NAME]";
            // Released is the strategy used when no LastVersionStrategy setting is given.
            _lastVersionStrategy = settings.TryGetValue("LastVersionStrategy", out var lvs) ? lvs.ValueToEnum<LastVersionStrategy>() : LastVersionStrategy.Released;
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (entity == null)
            {
                return null;
            }

            // Entities without an association diagram produce no value.
            if (!entity.TryGetAssociationDiagram(out IDiagram diagram))
            {
                return null;
            }

            IEntity item = null;

            // An empty filter means "no restriction". Configuring either connection filter
            // switches to the two-hop search from the center shape.
            if (_connectionTypes.IsNotEmpty() || _connectionShapeTypes.IsNotEmpty())
            {
                var center = diagram.GetCenterShape();
                // Target shapes come before source shapes, so when several shapes match, a
                // target-side match is found first.
                var directlyConnectedShapes = center.GetTargetShapes(_connectionShapeTypes).Concat(center.GetSourceShapes(_connectionShapeTypes));

                // A shape without an item has a null type, which fails any non-empty type filter.
                // The first shape two hops out that passes the item-type filter is the one taken.
                item = directlyConnectedShapes
                    .Where(c => _connectionTypes.IsEmpty() || _connectionTypes.Contains(c.Item?.Type))
                    .SelectMany(c => c.GetTargetShapes(_shapeTypes).Concat(c.GetSourceShapes(_shapeTypes)))
                    .FirstOrDefault(s => _itemTypes.IsEmpty() || _itemTypes.Contains(s.Item?.Type))?.Item;
            }
            else
            {
                item = diagram.GetShapes().Where(s => _shapeTypes.IsEmpty() || _shapeTypes.Contains(s.Type))
                    .FirstOrDefault(s => _itemTypes.IsEmpty() || _itemTypes.Contains(s.Item?.Type))?.Item;
            }

            if (item is not null)
            {
                var current = ServiceLocator.Current.GetService<IContextService>();
                var userService = ServiceLocator.Current.GetService<IUserService>();

                // The item is kept as found when the context, its behaviours or the release
                // behaviour are missing, or when no last version is returned.
                item = context?.Behaviours?.ReleaseBehaviour?.GetLastVersionEntity(item, current.CurrentRole, userService.CurrentUserEntity, _lastVersionStrategy) ?? item;
            }

            // The result is null when no item matched.
            return item?.Format(_format, context, culture);
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Unlike GetRawValue, the lookup here uses the caller's requested type.
            if (!context.Method.TryGetAttributeType(type, out IAttributeType attributeType))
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
