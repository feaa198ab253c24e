/*
 * Lays out entity-relationship diagrams. Entity shapes are placed row by row on a fixed-column
 * grid and their connections are routed as orthogonal polylines. `Layout` filters and orders the
 * shapes, fills each one with a PK/FK/attribute text list, and sizes it to fit. It then positions
 * every shape on a grid cell sized to the largest shape. Finally it hands each shape's grid cell
 * to the connection routing, which uses the cells to share out parallel horizontal lanes.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.GraphicUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Rendering.Layouters
{
    /// <summary>
    /// Layouter for entity relationship diagrams. Takes into account boxes and Relationships.
    /// </summary>
    public class ErdLayouter : IDiagramLayouter
    {
        #region Constants

        private const string AT_NAME = "AT_NAME";
        private const string CTX_ENTITY_HAS_FOREIGN_KEY = "CTX_ENTITY_HAS_FOREIGN_KEY";
        private const string CTX_ENTITY_HAS_PRIMARY_KEY = "CTX_ENTITY_HAS_PRIMARY_KEY";
        private const string CTX_ENTITY_IS_DESCRIBED_BY = "CTX_ENTITY_IS_DESCRIBED_BY";
        private const string OTX_DATA_ATTRIBUTE_LOGICAL = "OTX_DATA_ATTRIBUTE_LOGICAL";
        private const string OTX_DATA_ATTRIBUTE_PHYSICAL = "OTX_DATA_ATTRIBUTE_PHYSICAL";
        /// <summary>
        /// Spacing and column settings are fixed at construction and used only for grid placement
        /// in `Layout`. The font key selects the font used to measure and display the attribute
        /// text.
        /// </summary>
        private readonly int _columnCount;
        private readonly string _defaultFontStyleKey;
        private readonly int _spaceBottom;
        private readonly int _spaceLeft;
        private readonly int _spaceRight;
        private readonly int _spaceTop;

        #endregion

        public ErdLayouter(IContext context, SettingsBase settings)
        {
            // Each missing setting falls back to a default: 200 units for every margin, 3 columns
            // and the "DarkOnLight" font key.
            _spaceLeft = (settings.TryGetValue("SpaceLeft", out KeyValueSetting value)) ? value.ValueToInt() : 200;
            _spaceTop = (settings.TryGetValue("SpaceTop", out value)) ? value.ValueToInt() : 200;
            _spaceRight = (settings.TryGetValue("SpaceRight", out value)) ? value.ValueToInt() : 200;
            _spaceBottom = (settings.TryGetValue("SpaceBottom", out value)) ? value.ValueToInt() : 200;
            _columnCount = (settings.TryGetValue("ColumnCount", out value)) ? value.ValueToInt() : 3;
            _defaultFontStyleKey = (settings.TryGetValue("DefaultFontTypeKey", out value)) ? value.Value : "DarkOnLight";
        }


        #region Methods

        /// <summary>
        /// Measures the text on a throwaway 1×1 bitmap's `Graphics`. The LoMetric limit is
        /// converted to pixels (rounded up) for the measurement, and the result is converted back
        /// to LoMetric.
        /// </summary>
        private static SizeF CalculateTextSize(IFontStyle fontStyle, SizeF sizeLimit, string plainText)
        {
            SizeF result;
            using (var bitmap = new Bitmap(1, 1))
            {
                using (var gr = System.Drawing.Graphics.FromImage(bitmap))
                {
                    SizeF pixel = GraphicUtility.ToPixel(sizeLimit, RoundingType.Ceiling);
                    using (var font = StorageUtility.GetCurrentCultureFontOrDefault(fontStyle).ToFont())
                    {
                        result = GraphicUtility.ToLoMetric(StringMeasurement.MeasureString(gr, plainText, font, pixel, out string _), RoundingType.None);
                    }
                }
            }
            // The measured width is replaced by the limit's width, so callers get a box exactly as
            // wide as they asked for and only the height reflects the text.
            result.Width = sizeLimit.Width;
            return result;
        }

        /// <summary>
        /// Collects the connections whose ends all lie among the laid-out shapes. It orients each
        /// one so that its source is the upper shape, or the left shape when both share a row. The
        /// connections are then grouped by source for routing.
        /// </summary>
        private static void GetAndLayoutConnections(RenderDiagram layoutedDiagram, IEnumerable<IShape> orderedShapes, Dictionary<IShape, Point> shapePositions)
        {
            IEnumerable<RenderShape> connectionsToSort = layoutedDiagram
                .GetShapes()
                .Where(c => c.Item?.Kind == ItemKind.CXN && c.GetSourceShapes().All(orderedShapes.Contains) && c.GetTargetShapes().All(orderedShapes.Contains));
            Dictionary<IShape, List<(IShape Shape, IShape target)>> connectionShapesBySource = new Dictionary<IShape, List<(IShape, IShape)>>();
            Dictionary<IShape, List<(IShape, IShape)>> connectionShapesByTarget = new Dictionary<IShape, List<(IShape, IShape)>>();
            foreach (RenderShape connection in connectionsToSort)
            {
                var sourceShape = connection.GetSourceShapes().First();
                var targetShape = connection.GetTargetShapes().First();
                // `&&` binds tighter than `||`, so the ends swap when the source is lower, or on
                // the same row but further right. Example: source at (1800,200) and target at
                // (200,200) swap, so the connection runs left to right.
                if (Math.Abs(sourceShape.Position.Y - targetShape.Position.Y) < float.Epsilon && sourceShape.Position.X > targetShape.Position.X || sourceShape.Position.Y > targetShape.Position.Y)
                {
                    (sourceShape, targetShape) = (targetShape, sourceShape);
                }
                if (!connectionShapesBySource.ContainsKey(sourceShape))
                {
                    connectionShapesBySource.Add(sourceShape, new List<(IShape, IShape)>());
                }
                if (!connectionShapesByTarget.ContainsKey(targetShape))
                {
                    connectionShapesByTarget.Add(targetShape, new List<(IShape, IShape)>());
                }
                connectionShapesBySource[sourceShape].Add((connection, targetShape));
                connectionShapesByTarget[targetShape].Add((connection, sourceShape));
            }
            // `usedRows` counts, per grid cell, how many vertical connections already run their
            // horizontal segment through it. The pair dictionary keeps the lane chosen for each
            // source/target pair.
            var usedRows = new Dictionary<Point, int>();
            var rowsUserPerTargetAndSource = new Dictionary<(IShape, IShape), int>();
            LayoutConnections(shapePositions, connectionShapesBySource, usedRows, rowsUserPerTargetAndSource);
        }

        /// <summary>
        /// Sets the points of every connection and makes it visible. Same-row targets get a
        /// right-side-to-left-side route. Targets in other rows get a bottom-centre-to-top-centre
        /// route whose horizontal segment is placed in a lane above the target.
        /// </summary>
        private static void LayoutConnections(Dictionary<IShape, Point> shapePositions, Dictionary<IShape, List<(IShape Connection, IShape target)>> connectionShapesBySource, Dictionary<Point, int> usedRows, Dictionary<(IShape source, IShape target), int> rowsUserPerTargetAndSource)
        {
            foreach (var (shape1, bySource) in connectionShapesBySource)
            {
                // Grid placement gives shapes in one row the same Y, so exact equality picks out
                // same-row targets.
                var horizontalConnections = bySource.Where(t => Math.Abs(t.target.Position.Y - shape1.Position.Y) < float.Epsilon);
                var verticalConnections = bySource.Except(horizontalConnections);
                foreach (var (connection, shape2) in horizontalConnections)
                {
                    PointF shape1EndPoint = new PointF(shape1.Position.X + shape1.Size.Width, shape1.Position.Y + shape1.Size.Height / 2);
                    PointF shape2EndPoint = new PointF(shape2.Position.X, shape2.Position.Y + shape2.Size.Height / 2);
                    // Shapes of different heights have different mid-heights, so the line jogs
                    // vertically at 100 units left of the target.
                    if (Math.Abs(shape1EndPoint.Y - shape2EndPoint.Y) > float.Epsilon)
                    {
                        PointF middlePoint = new PointF(shape2EndPoint.X - 100, shape1EndPoint.Y);
                        PointF shape2StartPointY = new PointF(shape2EndPoint.X - 100, shape2EndPoint.Y);
                        connection.Points = new[] { shape1EndPoint, middlePoint, shape2StartPointY, shape2EndPoint };
                    }
                    else
                    {
                        connection.Points = new[] { shape1EndPoint, shape2EndPoint };
                    }
                    connection.IsVisible = true;
                }
                foreach (var xCon in verticalConnections)
                {
                    PointF shape1BottomPoint = new PointF(shape1.Position.X + shape1.Size.Width / 2, shape1.Position.Y + shape1.Size.Height);
                    PointF shape2Point = new PointF(xCon.target.Position.X + xCon.target.Size.Width / 2,
                        xCon.target.Position.Y);
                    // Boxes whose centres line up get a straight vertical line; otherwise the line
                    // needs a horizontal segment.
                    if (Math.Abs(shape1BottomPoint.X - shape2Point.X) > float.Epsilon)
                    {
                        // The lane is the highest usage count found over the grid columns from the
                        // leftmost end's column up to, but not including, the rightmost one, in
                        // the target's row. Each of those cells' counts is raised by one. Ends in
                        // the same grid column scan nothing and get lane 0.
                        var y = rowsUserPerTargetAndSource.GetOrAdd((shape1, xCon.target), _ =>
                        {
                            int result = 0;
                            int xPosShape1 = shapePositions[shape1].X;
                            int xPosShape2 = shapePositions[xCon.target].X;
                            for (int x = Math.Min(xPosShape1, xPosShape2); x < Math.Max(xPosShape1, xPosShape2); x++)
                            {
                                int targetRowByX = x;
                                int yPosShape2 = shapePositions[xCon.target].Y;
                                Point rowToFind = new Point(targetRowByX, yPosShape2);
                                int currentUsageAmount = usedRows.GetOrAdd(rowToFind, 0);
                                result = Math.Max(result, currentUsageAmount);
                                usedRows[rowToFind] = ++currentUsageAmount;
                            }
                            return result;
                        });
                        rowsUserPerTargetAndSource[(shape1, xCon.target)] = y;
                        // The lane is turned into an offset from 100 units above the target with
                        // 15·((y+1)/2)·(−1)^y, using integer division. Lanes 0, 1, 2, 3, 4 give
                        // offsets 0, −15, +15, −30, +30, alternating up and down.
                        PointF middlePointShape1 = new PointF(shape1BottomPoint.X, shape2Point.Y - 100 + 15 * ((y + 1) / 2) * (int)Math.Pow(-1, y));
                        PointF middlePointShape2 = new PointF(shape2Point.X, shape2Point.Y - 100 + 15 * ((y + 1) / 2) * (int)Math.Pow(-1, y));
                        xCon.Connection.Points = new[] { shape1BottomPoint, middlePointShape1, middlePointShape2, shape2Point };
                    }
                    else
                    {
                        xCon.Connection.Points = new[] { shape1BottomPoint, shape2Point };
                    }
                    xCon.Connection.IsVisible = true;
                }
            }
        }

        public IDiagram Layout(IDiagram primaryDiagram, ContextToken contextToken, LayouterProviders providers)
        {
            // With a shapes provider, its filter goes into the render diagram. Otherwise the
            // diagram is built without a filter.
            RenderDiagram layoutedDiagram = providers?.ShapesProvider != null
                ? new RenderDiagram(primaryDiagram, contextToken.Context.Method, primaryDiagram.Type, contextToken, null, providers.ShapesProvider.Filter, true)
                : new RenderDiagram(primaryDiagram, contextToken.Context.Method, primaryDiagram.Type, contextToken, null, null, true);
            var shapes = providers?.ShapesProvider?.Apply(layoutedDiagram, contextToken) ?? layoutedDiagram.GetShapes();
            // Only structure-building shapes take part; their `ZIndex` order fixes their grid
            // order.
            List<IShape> orderedShapes = shapes.Where(s => s.IsStructureBuilding()).OrderBy(s => s.ZIndex).ToList();
            // With no such shapes the diagram is returned without any layout.
            if (orderedShapes.IsEmpty())
            {
                return layoutedDiagram;
            }

            //Set text only before layouting for correct Corner Calculation
            AddAttributesToShapes(layoutedDiagram.Storage, orderedShapes, contextToken.Context.Method);


            // Every grid cell is sized to the largest width and height after the shapes were
            // resized, so cells never overlap.
            SizeF maxShapeSize = new SizeF(
                orderedShapes.Max(x => x.Size.Width),
                orderedShapes.Max(x => x.Size.Height));
            int column = 0;
            int row = 0;
            var shapePositions = new Dictionary<IShape, Point>();
            foreach (var shape in orderedShapes)
            {
                // Example with default settings and a largest shape 600 wide: column 2 starts at x
                // = 200 + 2·(200 + 600) = 1800.
                var xPos = _spaceLeft + (column * (_spaceRight + maxShapeSize.Width));
                var yPos = _spaceTop + (row * (_spaceBottom + maxShapeSize.Height));
                shape.Position = new PointF(xPos, yPos);
                shapePositions[shape] = new Point(column, row);
                column++;
                // Shapes fill the grid row by row. A column count of zero or less is never
                // matched, so every shape stays in row 0.
                if (column == _columnCount)
                {
                    column = 0;
                    row++;
                }
            }

            GetAndLayoutConnections(layoutedDiagram, orderedShapes, shapePositions);
            return layoutedDiagram;
        }

        private void AddAttributesToShapes(VirtualStorage storage, IEnumerable<IShape> orderedShapes, IMethod method)
        {
            // The text sits 25 units from the left edge, and 80 units of height are added on top
            // of the measured text.
            var basePadding = new PointF(25, 80);
            foreach (var shape in orderedShapes)
            {
                // The shape is switched to the attribute-list type, and its size is reset to the
                // default size that `method` returns for this shape.
                shape.Type = "STX_ENTITY_ATTRIBUTES";
                IShapeType shapeType = method.GetShapeType(shape);
                shape.Size = shapeType.DefaultSize;
                IItem visualisation = shape.Item;
                // Attributes of both the physical and the logical kind are gathered through three
                // connection types. They are written in this order: primary keys, then foreign
                // keys, then plain attributes.
                var primaryKeys = visualisation.GetConnectedItems(new[] { OTX_DATA_ATTRIBUTE_PHYSICAL, OTX_DATA_ATTRIBUTE_LOGICAL }, StorageUtility.YieldThis(CTX_ENTITY_HAS_PRIMARY_KEY));
                var foreignKeys = visualisation.GetConnectedItems(new[] { OTX_DATA_ATTRIBUTE_PHYSICAL, OTX_DATA_ATTRIBUTE_LOGICAL }, StorageUtility.YieldThis(CTX_ENTITY_HAS_FOREIGN_KEY));
                var attributes = visualisation.GetConnectedItems(new[] { OTX_DATA_ATTRIBUTE_PHYSICAL, OTX_DATA_ATTRIBUTE_LOGICAL }, StorageUtility.YieldThis(CTX_ENTITY_IS_DESCRIBED_BY));
                StringBuilder keysSb = new StringBuilder();
                foreach (var primaryKey in primaryKeys)
                {
                    keysSb.Append("PK: ").AppendLine(primaryKey.GetAttributeValue(AT_NAME, CultureInfo.CurrentCulture, true));
                }
                foreach (var foreignKey in foreignKeys)
                {
                    keysSb.Append("FK: ").AppendLine(foreignKey.GetAttributeValue(AT_NAME, CultureInfo.CurrentCulture, true));
                }
                foreach (var attribute in attributes)
                {
                    keysSb.Append("    ").AppendLine(attribute.GetAttributeValue(AT_NAME, CultureInfo.CurrentCulture, true));
                }
                var keysText = keysSb.ToString();
                // The joined text is stored on the shape under a fixed attribute key and shown
                // through a transient, left-aligned display across the low, centre and high ports.
                IFontStyle fontStyle = method.GetPersistentFontStyle(storage, _defaultFontStyleKey);
                shape.SetAttributeValue("application/x-attribute.keys", CultureInfo.CurrentCulture, keysText);
                IAttributeDisplay textDisplay = shape.Storage.CreateTransientAttributeDisplay(shape, "application/x-attribute.keys");
                textDisplay.DisplayFlags = AttributeDisplayFlags.ValueAsText;
                textDisplay.Alignment = AttributeDisplayAlignment.Left;
                textDisplay.Port = AttributeDisplayPort.Low | AttributeDisplayPort.Center | AttributeDisplayPort.High;
                textDisplay.FontStyle = fontStyle;
                // Measuring with width limit `shape.Size.Width` minus 25 and height limit 0 yields
                // the text height for that width.
                SizeF textSize = CalculateTextSize(fontStyle, new SizeF(shape.Size.Width - basePadding.X, 0), keysText);
                if (textDisplay is IAttributeDisplay2 textDisplayModern)
                {
                    textDisplayModern.Offset = new PointF(basePadding.X, 0);
                    // Where the display supports it, it is shifted 25 units right, and its height
                    // is rounded up to a multiple of 10. Example: a text height of 143 gives 150.
                    textDisplayModern.Size = new SizeF(shape.Size.Width - basePadding.X, (float)Math.Ceiling(textSize.Height / 10) * 10);
                }
                // The width comes back as default width minus 25, so this restores the default
                // width; only the height grows. Example: text height 143 gives a shape height of
                // 223.
                shape.Size = new SizeF(textSize.Width + basePadding.X, textSize.Height + basePadding.Y);
            }
        }

        #endregion
    }
}
