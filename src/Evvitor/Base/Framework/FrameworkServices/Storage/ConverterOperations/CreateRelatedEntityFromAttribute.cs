/*
 * Creates a new shape and item next to a source shape, names the new item from an attribute of the
 * source shape's item, and links the two shapes with a new connection. The constructor parses the
 * settings into types, an offset, a direction and edge bend points. Run uses the method
 * configuration to create the shape where it can and otherwise falls back to transient storage
 * objects, and it places the offset and the points relative to the source shape's position.
 */
using System.Drawing;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// This converter will try to put connected entities to a new shape based on the given <see cref="IAttribute"/> value and the given position and connect this new shape with a new edge.
    /// </summary>
    public class CreateRelatedEntityFromAttribute : CustomEntityOperationBase
    {
        private string _attributeType;
        /// <summary>
        /// Bend points of the new edge, each relative to the source shape.
        /// </summary>
        private System.Collections.Generic.List<PointF> _connectionPoints;
        private string _connectionType;
        /// <summary>
        /// Zero or positive connects from the source shape to the new shape; negative reverses the
        /// edge.
        /// </summary>
        private int _direction;
        private string _edgeType;
        private string _itemType;
        /// <summary>
        /// Offset of the new shape from the source shape; the default (0,0) keeps whatever position
        /// the shape got at creation.
        /// </summary>
        private PointF _position;
        private OperationSetting _settings;
        private string _shapeType;

        /// <inheritdoc/>
        public CreateRelatedEntityFromAttribute(OperationSetting settings)
        {
            _settings = settings;
            if (_settings == null)
            {
                return;
            }

            _attributeType = _settings.TryGetValue("AttributeType", out var setting) ? setting.Value : null;
            _itemType = _settings.TryGetValue("ItemType", out setting) ? setting.Value : null;
            _connectionType = _settings.TryGetValue("ConnectionType", out setting) ? setting.Value : null;
            _shapeType = _settings.TryGetValue("ShapeType", out setting) ? setting.Value : null;
            _edgeType = _settings.TryGetValue("EdgeType", out setting) ? setting.Value : string.Empty;
            var positionRaw = _settings.TryGetValue("Position", out setting) ? setting.Value : null;
            // Position is "x y" with the space after at least one character, so "20 -10" gives
            // (20,-10). Unparsable parts leave (0,0), and float.TryParse reads them in the current
            // culture.
            if (!string.IsNullOrWhiteSpace(positionRaw) && positionRaw.IndexOf(' ') > 0)
            {
                var x = positionRaw.Split(' ')[0];
                var y = positionRaw.Split(' ')[1];
                if (float.TryParse(x, out var x2) && float.TryParse(y, out var y2))
                {
                    _position = new PointF(x2, y2);
                }
            }

            _direction = _settings.TryGetValue("Direction", out setting) ? setting.ValueToInt() : 0;
            // ConnectionPoints is a semicolon list of "x y" pairs: "10 0;10 40" gives two points,
            // and malformed pairs are skipped silently. The fallback is an empty sequence.
            var connectionPointsRaw = _settings.TryGetValue("ConnectionPoints", out setting)
                ? setting.Value.TryGet(v => v.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries), Enumerable.Empty<string>())
                : Enumerable.Empty<string>();
            _connectionPoints = new System.Collections.Generic.List<PointF>();
            if (connectionPointsRaw.IsNotEmpty())
            {
                foreach (var point in connectionPointsRaw)
                {
                    if (point.IndexOf(' ') > 0)
                    {
                        var x = point.Split(' ')[0];
                        var y = point.Split(' ')[1];
                        if (float.TryParse(x, out var x2) && float.TryParse(y, out var y2))
                        {
                            _connectionPoints.Add(new PointF(x2, y2));
                        }
                    }
                }
            }
        }

        /// <inheritdoc/>
        public override bool Run(IEntity context, ConverterOptions options)
        {
            // EdgeType is not checked because it defaults to an empty string.
            if (string.IsNullOrWhiteSpace(_attributeType) || string.IsNullOrWhiteSpace(_itemType) || _shapeType == null || _connectionType == null)
            {
                return false;
            }

            if (context is IShape shape && shape.Item is IItem item)
            {
                // Only attributes with a non-blank value count; their values become the new item's
                // names per culture.
                var attributes = item.GetAttributes(_attributeType.YieldThis(), null).Where(x => !string.IsNullOrWhiteSpace(x.Value?.ToString()));
                if (attributes.Count() == 0)
                {
                    return false;
                }

                var storage = item.Storage;
                var method = storage.GetFromApplicationLayerStorage<Method.IMethod>(als => als.Context.Method);
                // The method configuration creates the shape when one is available; a null result
                // leads to the transient fallback below.
                var newObject = method != null ? method.CreateNewShape(storage, _shapeType, shape.Diagram, 0) : null;
                if (newObject == null)
                {
                    newObject = storage.CreateTransientShape();
                    newObject.Diagram = shape.Diagram;
                    // The item kind comes from the configured item type's default kind, or 0 when
                    // no method or type is known.
                    newObject.Item = storage.CreateTransientItem((method?.GetItemType(_itemType))?.DefaultKind ?? 0);
                    storage.StoreWithDependencies(newObject.Item);
                    storage.StoreWithDependencies(newObject);
                }

                if (_position != default)
                {
                    // Example: a source shape at (100,50) with Position "20 -10" places the new
                    // shape at (120,40).
                    newObject.Position = new PointF(shape.Position.X + _position.X, shape.Position.Y + _position.Y);
                }

                // The new item is filed under the first root folder, or under null when storage
                // has none.
                newObject.Item.Parent = storage.GetRootFolders().FirstOrDefault();
                newObject.Type = _shapeType;
                newObject.Item.Type = _itemType;
                foreach (var attributeValue in attributes)
                {
                    newObject.Item.SetAttributeValue("AT_NAME", attributeValue.Culture, attributeValue.Value);
                }

                var connection = storage.CreateTransientShape();
                connection.Type = _edgeType;
                var connectionItem = storage.CreateTransientItem(ItemKind.CXN);
                connection.Item = connectionItem;
                connectionItem.Type = _connectionType;
                connection.Diagram = shape.Diagram;
                if (_direction >= 0)
                {
                    connection.ConnectShapes(shape, newObject);
                }
                else
                {
                    connection.ConnectShapes(newObject, shape);
                }

                // Example: point (10,0) with the source shape at (100,50) becomes (110,50).
                connection.Points = _connectionPoints.Select(x => new PointF(x.X + shape.Position.X, x.Y + shape.Position.Y)).ToArray();

                // The connection item is stored before the connection shape that refers to it,
                // matching the order used for the fallback object.
                storage.StoreWithDependencies(connectionItem);
                storage.StoreWithDependencies(connection);
                return true;
            }

            return false;
        }
    }
}
