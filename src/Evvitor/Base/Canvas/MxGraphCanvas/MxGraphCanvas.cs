/*
 * Renders the canvas's symbols as an mxGraph XML model, written as text to a caller-supplied
 * stream. SaveImage opens the writer, maps shapes to their symbols, and hands off to DrawImage.
 * DrawImage writes the model header and root cells, then every non-line symbol as a group cell
 * plus a data cell, and then every line symbol. The cell-building helpers MxCell, MxDataCell,
 * MxEdgeCell and DrawAsSvg return XML fragments that the symbol and element classes write to
 * MxGraphStreamWriter. That writer, and the Scaling value the helpers read, exist only while
 * SaveImage runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.SvgCanvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Canvas.MxGraphCanvas
{
   public class MxGraphCanvas : SvgCanvas.SvgCanvas
   {
#region Constants and Fields

      /// <summary>
      /// Attribute names that MxCell writes onto a cell when a display-value source or a maximum
      /// size is supplied.
      /// </summary>
      public const string DATA_PZ_DISPLAY_VALUE_MAX_HEIGHT = "data-pz-display-value-max-height";
      public const string DATA_PZ_DISPLAY_VALUE_MAX_WIDTH = "data-pz-display-value-max-width";
      public const string DATA_PZ_DISPLAY_VALUE_SOURCE = "data-pz-display-value-source";
      /// <summary>
      /// Tolerance, in unscaled canvas units, used by MxEdgeCell to decide whether a segment counts
      /// as horizontal or vertical.
      /// </summary>
      private const float EDGE_ORTHOGONAL_EPSILON = 0.5f;
      private const string MXGRAPH_CELL_EDGE = "edge";
      private const string MXGRAPH_CELL_ID = "id";
      private const string MXGRAPH_CELL_PARENT = "parent";
      private const string MXGRAPH_CELL_SOURCE = "source";
      private const string MXGRAPH_CELL_STYLE = "style";
      private const string MXGRAPH_CELL_TARGET = "target";
      private const string MXGRAPH_CELL_VALUE = "value";
      private const string MXGRAPH_CELL_VERTEX = "vertex";
      private const string MXGRAPH_DATA_CELL = "<data label=\"{0}\" link=\"{1}\" data-pz-shape-id=\"{2}\" id=\"{3}\">{4}</data>";
      private const string MXGRAPH_DATA_SHAPE_LINK = "javascript:parent.DiagramEditor_ShapeClick(&quot;{0}&quot;)";
      private const string MXGRAPH_EDGE_CELL = "<mxCell {0}>{1}</mxCell>";
      private const string MXGRAPH_EDGE_GEOMETRY = "<mxGeometry width=\"50\" height=\"50\" relative=\"1\" as=\"geometry\">\r\n        {0}\r\n        {1}\r\n        {2}\r\n          </mxGeometry>";
      private const string MXGRAPH_EDGE_POINT = "<mxPoint x=\"{0}\" y=\"{1}\" />";
      private const string MXGRAPH_EDGE_POINTARRAY = "<Array as=\"points\">{0}</Array>";
      private const string MXGRAPH_EDGE_SOURCE_POINT = "<mxPoint x=\"{0}\" y=\"{1}\" as=\"sourcePoint\" />";
      private const string MXGRAPH_EDGE_TARGET_POINT = "<mxPoint x=\"{0}\" y=\"{1}\" as=\"targetPoint\" />";
      private const string MXGRAPH_END = "</root></mxGraphModel>";
      /// <summary>
      /// Id of the second root cell, whose parent is cell 0 outside stencil mode; DrawAsSvg also
      /// uses it as the parent when no parent symbol is given.
      /// </summary>
      private const int MXGRAPH_SECOND_PARENT_ID = 999999;
      /// <summary>
      /// Fixed header for a normal diagram; the stencil header below takes its page width and
      /// height from the clip bounds instead.
      /// </summary>
      private const string MXGRAPH_START = "<mxGraphModel dx=\"1623\" dy=\"872\" grid=\"1\" gridSize=\"10\" guides=\"1\" tooltips=\"1\" connect=\"1\" fold=\"1\" page=\"1\" pageScale=\"1\" pageWidth=\"826\" pageHeight=\"1169\"><root>";
      private const string MXGRAPH_STENCIL_START = "<mxGraphModel grid=\"1\" gridSize=\"10\" guides=\"1\" tooltips=\"1\" connect=\"1\" fold=\"1\" page=\"1\" pageScale=\"1\" pageWidth=\"{0}\" pageHeight=\"{1}\"><root>";
      private const string MXGRAPH_STYLE_GROUP = "group";
      private const string MXGRAPH_VERTEX_CELL = "<mxCell{0}>{1}</mxCell>";
      private const string MXGRAPH_VERTEX_GEOMETRY_ABS = "<mxGeometry x=\"{0}\" y=\"{1}\" width=\"{2}\" height=\"{3}\" as=\"geometry\"/>";
      /// <summary>
      /// Set once in the constructor; selects the stencil header and root cell in DrawImage and the
      /// parent id of group cells in DrawSingleSymbol.
      /// </summary>
      private readonly bool _isForStencil;
      /// <summary>
      /// Non-null only between the start and end of SaveImage.
      /// </summary>
      private StreamWriter _mxGraphStreamWriter;
      /// <summary>
      /// Filled by SaveImage from each symbol's shape, or from the proxied original shape; entries
      /// are overwritten per shape and are not removed after a save.
      /// </summary>
      private readonly Dictionary<IShape, SymbolBase> _shapeToSymbolMap = new Dictionary<IShape, SymbolBase>();

      /// <summary>
      /// Matches the data elements that MxDataCell produces and captures the shape key from the
      /// click link in the Guid group.
      /// </summary>
      protected override string LinkSearchRegex { get; set; } =
         "<data\\s+label=\".*?\"\\s+link=\"javascript:parent.DiagramEditor_ShapeClick\\(&quot;(?<Guid>.*?)&quot;\\)\"\\s+data-pz-shape-id=\".*?\"\\s+id=\"\\d+\"\\s*>.*?</data>";

#endregion

#region Constructors and Destructors

      /// <summary>
      /// The base canvas is set up with UTF-8, the same encoding reported to the saving callbacks.
      /// </summary>
      public MxGraphCanvas(bool isForStencil)
         : base(Encoding.UTF8)
      {
         _isForStencil = isForStencil;
      }

#endregion

#region Public Properties

      /// <summary>
      /// The result is XML text, not binary image data.
      /// </summary>
      public override bool HasBinaryResult => false;

#endregion

#region Internal Properties

      /// <summary>
      /// Throws outside SaveImage, so helpers that write cells fail loudly if they are called
      /// before or after a save.
      /// </summary>
      internal StreamWriter MxGraphStreamWriter
      {
         get
         {
            if (_mxGraphStreamWriter == null)
            {
               throw new InvalidOperationException("MxGraphStreamWriter has not been created.");
            }

            return _mxGraphStreamWriter;
         }
      }

      /// <summary>
      /// Wraps the live dictionary without copying it, so callers see later additions but cannot
      /// modify it.
      /// </summary>
      internal ReadOnlyDictionary<IShape, SymbolBase> ShapeToSymbolMap
      {
         get => new ReadOnlyDictionary<IShape, SymbolBase>(_shapeToSymbolMap);
      }

#endregion

#region Public Methods and Operators

      public override ISymbol CreateImage(PointF position, SizeF size, Image image, int zIndex, bool addToCanvas = true)
      {
         return new MxGraphImageSymbol(this, position, size, image, zIndex, addToCanvas);
      }

      public override ISymbol CreateLines(
         PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId)
      {
         return new MxGraphLinesSymbol(this, points, pen, startArrow, endArrow, cxnShapeId);
      }

      public override ISymbol CreatePolygon(PointF[] points, PenInfo pen, BrushInfo brush)
      {
         return new MxGraphPolygonSymbol(this, points, pen, brush);
      }

      public override ISymbol CreateRectangle(
         PointF position, SizeF size, SizeF curvatureSize, PenInfo pen, BrushInfo brush)
      {
         return new MxGraphRectangleSymbol(this, position, size, curvatureSize, pen, brush);
      }

      /// <summary>
      /// Call order matters: the writer and Scaling must be set and the shape map filled before
      /// DrawImage runs, because the symbol drawing code reads all three. Afterwards Scaling
      /// returns to 0 and the writer is flushed and dropped without disposing it, so closing the
      /// stream is left to the caller.
      /// </summary>
      public override void SaveImage(
         Stream stream, float scaling, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction,
         bool noAssignmentSymbol, bool isInEditingMode, IDiagram referenceDiagram = null)
      {
         _mxGraphStreamWriter = new StreamWriter(stream);
         Scaling = scaling;

         // Fill dictionary for shape lookup.
         foreach (SymbolBase symbol in Symbols.OfType<SymbolBase>())
         {
            // A tag can be the shape itself or a proxy; proxies are keyed by their original shape
            // so lookups by the real shape succeed.
            IShape shape = symbol.Tag as IShape ?? (symbol.Tag as IShapeProxy)?.OriginalShape;
            if (shape != null)
            {
               _shapeToSymbolMap[shape] = symbol;
            }
         }

         DrawImage(clipBounds, symbolSavingAction, noAssignmentSymbol, isInEditingMode, referenceDiagram);
         Scaling = 0;
         MxGraphStreamWriter.Flush();
         _mxGraphStreamWriter = null;
      }

#endregion

#region Methods

      internal override LabelBase CreateLabel()
      {
         return new MxGraphLabel(this);
      }

      internal override ShapeElementBase CreateShapeEllipseElement(
         string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
      {
         return new MxGraphEllipseShapeElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
      }

      internal override ShapeElementBase CreateShapeLineElement(
         string geometryDefinition, float originX, float originY, float tailX, float tailY)
      {
         return new MxGraphLineShapeElement(this, geometryDefinition, originX, originY, tailX, tailY);
      }

      internal override ShapeElementBase CreateShapePathElement(
         string geometryDefinition, float originX, float originY, float tailX, float tailY)
      {
         return new MxGraphPathShapeElement(this, geometryDefinition, originX, originY, tailX, tailY);
      }

      internal override ShapeElementBase CreateShapePolygonElement(
         string geometryDefinition, float originX, float originY, float tailX, float tailY)
      {
         return new MxGraphPolygonShapeElement(this, geometryDefinition, originX, originY, tailX, tailY);
      }

      internal override ShapeElementBase CreateShapePolylineElement(
         string geometryDefinition, float originX, float originY, float tailX, float tailY)
      {
         return new MxGraphPolylineShapeElement(this, geometryDefinition, originX, originY, tailX, tailY);
      }

      internal override ShapeElementBase CreateShapeRectangleElement(
         string geometryDefinition, float originX, float originY, float tailX, float tailY)
      {
         return new MxGraphRectangleShapeElement(this, geometryDefinition, originX, originY, tailX, tailY);
      }

      internal override ShapeTypeRenderer CreateShapeTypeRenderer(string symbolName)
      {
         return new MxGraphShapeTypeRenderer(this, symbolName);
      }

      /// <summary>
      /// Temporarily redirects SvgStreamWriter into a memory buffer, lets SvgDrawAction write the
      /// SVG body, and embeds the result as a base64 data URI in an image-style vertex cell. The
      /// cell is placed relative to parentSymbol and returned as a string, not written.
      /// SvgStreamWriter is reset to null afterwards, so SvgDrawAction is the only place it can be
      /// used.
      /// </summary>
      internal string DrawAsSvg(RectangleF shapeDimension, SymbolBase parentSymbol, Action SvgDrawAction)
      {
         string base64Data;
         //draw svg
         using (MemoryStream memoryStream = new MemoryStream())
         {
            SvgStreamWriter = new StreamWriter(memoryStream, Encoding);
            SvgStreamWriter.WriteLine("<?xml version=\"1.0\" standalone=\"no\" ?>");
            SvgStreamWriter.WriteLine(
               "<!DOCTYPE svg PUBLIC \"-//W3C//DTD SVG 1.1//EN\" \"http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd\">");
            // The viewBox is shapeDimension multiplied by the pixel factor from Scaling.ToPixel(),
            // so the embedded SVG uses the same units as the drawing action.
            float pixel = Scaling.ToPixel();
            RectangleF effectiveViewBox = new RectangleF(shapeDimension.X * pixel, shapeDimension.Y * pixel,
               shapeDimension.Width * pixel, shapeDimension.Height * pixel);
			string viewBox = string.Format(CultureInfo.InvariantCulture, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{0} {1} {2} {3}\" version=\"1.1\" shape-rendering=\"crispEdges\" text-rendering=\"crispEdges\">",
					effectiveViewBox.X, effectiveViewBox.Y, effectiveViewBox.Width, effectiveViewBox.Height);
            SvgStreamWriter.WriteLine(viewBox);
				 SvgStreamWriter.WriteLine("<g>");
            SvgDrawAction();
				 SvgStreamWriter.WriteLine("</g>");
            SvgStreamWriter.WriteLine("</svg>");
            SvgStreamWriter.Flush();
            base64Data = Convert.ToBase64String(memoryStream.ToByteArray());
            SvgStreamWriter = null;
         }

         // Fill and stroke are set to none so only the embedded SVG is visible, not a box drawn
         // around it.
         MxGraphStylesGenerator mxGraphStylesGenerator = new MxGraphStylesGenerator("image");
         mxGraphStylesGenerator.AddOrUpdate(com.mxgraph.mxConstants.STYLE_SHAPE, "image");
         mxGraphStylesGenerator.AddOrUpdate("image", "data:image/svg+xml," + base64Data);
         mxGraphStylesGenerator.AddOrUpdate(com.mxgraph.mxConstants.STYLE_FILLCOLOR, com.mxgraph.mxConstants.NONE);
         mxGraphStylesGenerator.AddOrUpdate(com.mxgraph.mxConstants.STYLE_STROKECOLOR, com.mxgraph.mxConstants.NONE);
         RectangleF relativeDimension = ToRelative(shapeDimension, parentSymbol);
         // Without a parent symbol the image cell hangs under the second root cell and keeps
         // absolute coordinates, because ToRelative returns the geometry unchanged for a null
         // parent.
         return MxCell(null, NextId, relativeDimension, true, parentSymbol?.IdRecursive ?? MXGRAPH_SECOND_PARENT_ID,
            mxGraphStylesGenerator.ToStyle());
      }

      /// <summary>
      /// Returns "Type:OriginKey" for labels tagged with an attribute display; a missing shape or
      /// item leaves the part after the colon empty, and other tags give null, so MxCell omits the
      /// attribute.
      /// </summary>
      internal static string GetDisplayValueSource(MxGraphLabel label)
      {
         IAttributeDisplay attributeDisplay = label?.Tag as IAttributeDisplay;
         if (attributeDisplay == null)
         {
            return null;
         }
         
         return $"{attributeDisplay.Type}:{attributeDisplay.Shape?.Item?.OriginKey}";
      }

      /// <summary>
      /// SizeF.Empty equals default(SizeF), so for labels without an IAttributeDisplay2 tag MxCell
      /// writes no maximum-size attributes.
      /// </summary>
      internal static SizeF GetSize(MxGraphLabel label)
      {
         return label?.Tag is IAttributeDisplay2 attributeDisplay
            ? new SizeF(attributeDisplay.Size.Width.ToPixel(), attributeDisplay.Size.Height.ToPixel())
            : SizeF.Empty;
      }

      /// <summary>
      /// Builds one mxCell element from optional parts; any null argument, an empty geometry or a
      /// default maxSize drops that attribute or child. Attributes are written in a fixed order:
      /// id, display-value source, max width, max height, value, style, vertex, parent. Value and
      /// style strings are inserted as given.
      /// </summary>
      internal string MxCell(string displayValueSource, int? id, RectangleF geometry, bool isVertex,
         int? parentId = null, string style = null, string value = null, SizeF maxSize = default)
      {
         string geometryElement = string.Empty;
         // RectangleF.Empty is the all-zero rectangle, so a zero-sized geometry at the origin also
         // produces a cell without an mxGeometry child.
         if (geometry != RectangleF.Empty)
         {
            if (Math.Abs(Scaling - 1) > float.Epsilon)
            {
               geometry.Inflate(Scaling, Scaling);
            }

            geometryElement = string.Format(CultureInfo.InvariantCulture, MXGRAPH_VERTEX_GEOMETRY_ABS,
               geometry.X.ToPixel(), geometry.Y.ToPixel(), geometry.Width.ToPixel(), geometry.Height.ToPixel());
         }
         string idElement = string.Empty;
         if (id != null)
         {
            idElement = $" {MXGRAPH_CELL_ID}=\"{id.Value}\"";
         }

         string valueElement = string.Empty;
         if (value != null)
         {
            valueElement = " value=\"" + value + "\"";
         }

         string displayValueSourceElement = string.Empty;
         if (displayValueSource != null)
         {
            displayValueSourceElement = " " + DATA_PZ_DISPLAY_VALUE_SOURCE + "=\"" + displayValueSource + "\"";
         }

         string maxWidthElement = string.Empty;
         string maxHeightElement = string.Empty;
         // Both maximum attributes are written together even if only one dimension is non-zero.
         if (maxSize != default(SizeF))
         {
            maxWidthElement = " " + DATA_PZ_DISPLAY_VALUE_MAX_WIDTH + "=\"" +
                              maxSize.Width.ToString(CultureInfo.InvariantCulture) + "\"";
            maxHeightElement = " " + DATA_PZ_DISPLAY_VALUE_MAX_HEIGHT + "=\"" +
                               maxSize.Height.ToString(CultureInfo.InvariantCulture) + "\"";
         }

         string styleElement = string.Empty;
         if (style != null)
         {
            styleElement = " " + MXGRAPH_CELL_STYLE + "=\"" + style + "\"";
         }

         string vertexElement = string.Empty;
         if (isVertex)
         {
            // Interpolates the literal 1, so the attribute reads vertex="1".
            vertexElement = $" {MXGRAPH_CELL_VERTEX}=\"{1}\"";
         }

         string parentElement = string.Empty;
         if (parentId != null)
         {
            parentElement = $" {MXGRAPH_CELL_PARENT}=\"{parentId.Value}\"";
         }

         return string.Format(CultureInfo.InvariantCulture, MXGRAPH_VERTEX_CELL,
            idElement + displayValueSourceElement + maxWidthElement + maxHeightElement + valueElement + styleElement
            + vertexElement + parentElement, geometryElement);
      }

      /// <summary>
      /// Wraps a vertex cell in an mxGraph data element whose link calls DiagramEditor_ShapeClick
      /// with the shape's origin key, which also serves as data-pz-shape-id. The label slot is
      /// formatted from null, so it comes out empty. Symbols without a shape produce an empty
      /// string, so callers can write the result unconditionally.
      /// </summary>
      internal string MxDataCell(SymbolBase symbol, RectangleF geometry, string style = null)
      {
         IShape shape = symbol.Tag as IShape ?? (symbol.Tag as IShapeProxy)?.OriginalShape;
         if (shape == null)
         {
            return string.Empty;
         }
         string linkData = string.Format(MXGRAPH_DATA_SHAPE_LINK, shape.OriginKey);
         // The inner cell has no id and is parented to the symbol's recursive id; the id used for
         // the data element is NextId.
         return string.Format(MXGRAPH_DATA_CELL, null, linkData, shape.OriginKey, NextId,
            MxCell(null, null, geometry, true, symbol.IdRecursive, style));
      }

      /// <summary>
      /// Builds an edge cell. With fewer than two points, no geometry is written and no style is
      /// added. Otherwise points are scaled and converted to pixels. If every segment runs
      /// horizontal or vertical, the cell gets explicit end points and orthogonalEdgeStyle. If not,
      /// an end attached to a source or target cell becomes a waypoint instead of an end point.
      /// </summary>
      internal string MxEdgeCell(
         int? id, IEnumerable<PointF> points, int? parentId, MxGraphStylesGenerator styles, bool isEdge,
         string value = default, int? sourceId = default, int? targetId = default)
      {
         string geometryElement = string.Empty;
         List<PointF> scaledPoints = new List<PointF>();
         if (points.Count() > 1)
         {
            bool isOrthogonal = true;
            PointF? lastPoint = null;
            foreach (PointF originalPoint in points)
            {
               scaledPoints.Add(new PointF((originalPoint.X * Scaling).ToPixel(),
                  (originalPoint.Y * Scaling).ToPixel()));
               if (lastPoint != null)
               {
                  // A segment breaks orthogonality only if both X and Y change by more than the
                  // tolerance: (0,0) to (10,0.3) still counts, while (0,0) to (10,5) does not. The
                  // test uses the unscaled points.
                  if (Math.Abs(lastPoint.Value.X - originalPoint.X) > EDGE_ORTHOGONAL_EPSILON)
                  {
                     if (Math.Abs(lastPoint.Value.Y - originalPoint.Y) > EDGE_ORTHOGONAL_EPSILON)
                     {
                        isOrthogonal = false;
                     }
                  }
               }

               lastPoint = originalPoint;
            }

            string inBetweenPoints = string.Empty;
            PointF sourcePoint = scaledPoints[0];
            PointF targetPoint = scaledPoints.Last();

            // Only points between the two ends become waypoints; with exactly two points the array
            // is omitted.
            if (scaledPoints.Count > 2)
            {
               List<PointF> inBetweenScaledPoints = scaledPoints.GetRange(1, scaledPoints.Count - 2);
               // For a slanted line, an attached end is kept as a waypoint because its end-point
               // element is suppressed below. For example, four points with both ids give
               // waypoints [p0,p1,p2,p3] and no end points.
               if (!isOrthogonal)
               {
                  if (sourceId != null)
                  {
                     inBetweenScaledPoints.Insert(0, sourcePoint);
                  }

                  if (targetId != null)
                  {
                     inBetweenScaledPoints.Add(targetPoint);
                  }
               }

               inBetweenPoints = string.Format(CultureInfo.InvariantCulture, MXGRAPH_EDGE_POINTARRAY,
                  string.Concat(inBetweenScaledPoints.Select(p =>
                     string.Format(CultureInfo.InvariantCulture, MXGRAPH_EDGE_POINT, p.X, p.Y))));
            }

            string sourcePointElement = string.Empty;
            string targetPointElement = string.Empty;
            // An end point is written when the line is orthogonal or that end is free. A
            // non-orthogonal two-point edge with both ids therefore gets a geometry with no points
            // at all.
            if (isOrthogonal || sourceId == null)
            {
               sourcePointElement =
                  string.Format(CultureInfo.InvariantCulture, MXGRAPH_EDGE_SOURCE_POINT, sourcePoint.X, sourcePoint.Y);
            }

            if (isOrthogonal || targetId == null)
            {
               targetPointElement =
                  string.Format(CultureInfo.InvariantCulture, MXGRAPH_EDGE_TARGET_POINT, targetPoint.X, targetPoint.Y);
            }

            geometryElement = string.Format(CultureInfo.InvariantCulture, MXGRAPH_EDGE_GEOMETRY, sourcePointElement,
               targetPointElement, inBetweenPoints);

            if (isOrthogonal)
            {
               // A null styles argument is replaced here, so an orthogonal edge always gets a
               // style attribute even if the caller passed none.
               styles = styles ?? new MxGraphStylesGenerator();
               styles.AddOrUpdate(com.mxgraph.mxConstants.STYLE_EDGE, "orthogonalEdgeStyle");
            }
         }

         string idElement = string.Empty;
         if (id != null)
         {
            idElement = $" {MXGRAPH_CELL_ID}=\"{id.Value}\"";
         }

         string valueElement = string.Empty;
         if (value != null)
         {
            valueElement = " value=\"" + value + "\"";
         }

         string styleElement = string.Empty;
         if (styles != null)
         {
            styleElement = " " + MXGRAPH_CELL_STYLE + "=\"" + styles.ToStyle() + "\"";
         }

         string edgeElement = string.Empty;
         if (isEdge)
         {
            edgeElement = " " + MXGRAPH_CELL_EDGE + "=\"1\"";
         }

         string sourceElement = string.Empty;
         if (sourceId != null)
         {
            sourceElement = $" {MXGRAPH_CELL_SOURCE}=\"{sourceId}\"";
         }

         string targetElement = string.Empty;
         if (targetId != null)
         {
            targetElement = $" {MXGRAPH_CELL_TARGET}=\"{targetId}\"";
         }

         string parentElement = string.Empty;
         if (parentId != null)
         {
            parentElement = $" {MXGRAPH_CELL_PARENT}=\"{parentId.Value}\"";
         }

         // The edge attributes come in this fixed order: id, value, style, edge, parent, source,
         // target.
         string attributes =
            idElement + valueElement + styleElement + edgeElement + parentElement + sourceElement + targetElement;
         return string.Format(CultureInfo.InvariantCulture, MXGRAPH_EDGE_CELL, attributes, geometryElement);
      }

      /// <summary>
      /// Multiplies by the current Scaling; outside SaveImage Scaling is 0, so the result is 0
      /// there.
      /// </summary>
      internal float Scale(float value)
      {
         return value * Scaling;
      }

      /// <summary>
      /// Converts absolute coordinates to coordinates inside a parent cell by subtracting the
      /// parent's recursive position; the size stays the same. Example: (30,40,10,10) under a
      /// parent at (20,25) becomes (10,15,10,10).
      /// </summary>
      internal static RectangleF ToRelative(RectangleF geometry, SymbolBase parentSymbol)
      {
         if (parentSymbol == null)
         {
            return geometry;
         }

         return new RectangleF(PointF.Subtract(geometry.Location, new SizeF(parentSymbol.PositionRecursive)),
            geometry.Size);
      }

      internal static PointF ToRelative(PointF point, SymbolBase parentSymbol)
      {
         if (parentSymbol == null)
         {
            return point;
         }

         return PointF.Subtract(point, new SizeF(parentSymbol.PositionRecursive));
      }

      /// <summary>
      /// With a null parent the same list instance is returned, not a copy, so callers should not
      /// assume they own it.
      /// </summary>
      internal static List<PointF> ToRelative(List<PointF> points, SymbolBase parentSymbol)
      {
         if (parentSymbol == null)
         {
            return points;
         }

         return new List<PointF>(points.Select(p => ToRelative(p, parentSymbol)));
      }

#endregion

#region Other Methods

      /// <summary>
      /// An empty clipBounds means the whole canvas Bounds. The stencil header and the normal
      /// header differ, but both lead into the same symbol loops and the closing tag.
      /// </summary>
      private void DrawImage(
         RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol,
         bool isInEditingMode, IDiagram referenceDiagram = null)
      {
         bool useCompleteClipBounds = clipBounds.IsEmpty;
         if (useCompleteClipBounds)
         {
            clipBounds = Bounds;
         }

         if (_isForStencil)
         {
            MxGraphStreamWriter.WriteLine(string.Format(CultureInfo.InvariantCulture, MXGRAPH_STENCIL_START,
               Scale(clipBounds.Width).ToPixel(), Scale(clipBounds.Height).ToPixel()));
            // Starts at MaxValue, so if no symbol has a non-empty position the value stays unused,
            // which is what assignedAnyPosition records.
            SizeF maxNegativeMove = new SizeF(float.MaxValue, float.MaxValue);
            bool assignedAnyPosition = false;

            #region Determine maximum negative move to fit the coordinate system 
            
            // Per axis, finds the smallest offset (clamped at 0) of any positioned symbol from the
            // clip origin. Example: clip X 10, symbols at X 30 and 50 give offsets 20 and 40, so
            // the root cell grows by 20. PointF.IsEmpty is true at (0,0), so a symbol at the
            // origin is skipped.
            foreach (SymbolBase symbol in _symbols)
            {
               if (!symbol.Position.IsEmpty)
               {
                  assignedAnyPosition = true;
                  float negativeMoveX = Math.Max(0, symbol.Position.X - clipBounds.X);
                  if (negativeMoveX < maxNegativeMove.Width)
                  {   
                     maxNegativeMove.Width = negativeMoveX;
                  }
                  float negativeMoveY = Math.Max(0, symbol.Position.Y - clipBounds.Y);
                  if (negativeMoveY < maxNegativeMove.Height)
                  {
                     maxNegativeMove.Height = negativeMoveY;
                  }
               }
            }

            #endregion

            RectangleF geometry = clipBounds;
            if (assignedAnyPosition)
            {
               geometry.Size = SizeF.Add(geometry.Size, maxNegativeMove);
            }

            MxGraphStylesGenerator styles = new MxGraphStylesGenerator();
            styles.AddOrUpdate("movable", 1);
            // In stencil mode, cell 0 carries the clip geometry and a movable style, and group
            // cells are parented directly to it.
            MxGraphStreamWriter.WriteLine(MxCell(null, 0, geometry, false, style: styles.ToStyle()));
         }
         else
         {
            // Cell 0 is the model root; the second root cell, parented to cell 0, becomes the
            // parent of every group cell.
            MxGraphStreamWriter.WriteLine(MXGRAPH_START);
            MxGraphStreamWriter.WriteLine(MxCell(null, 0, RectangleF.Empty, false));
            MxGraphStreamWriter.WriteLine(MxCell(null, MXGRAPH_SECOND_PARENT_ID, RectangleF.Empty, false, 0));
         }

         // The 1x1 bitmap exists only to get a Graphics object, which is passed down for label
         // measurement.
         using (Bitmap image = new Bitmap(1, 1))
         {
            using (Graphics measuringGraphics = Graphics.FromImage(image))
            {
               // All non-line symbols are written before any line, so every vertex cell appears in
               // the output ahead of the edges that may refer to it.
               foreach (SymbolBase symbol in _symbols.Where(s => !(s is MxGraphLinesSymbol)))
               {
                  DrawSingleSymbol(symbol, clipBounds, symbolSavingAction, noAssignmentSymbol, isInEditingMode,
                     measuringGraphics);
               }

               foreach (SymbolBase symbol in _symbols.Where(s => s is MxGraphLinesSymbol))
               {
                  DrawSingleLine(symbol, clipBounds, symbolSavingAction, noAssignmentSymbol, isInEditingMode,
                     measuringGraphics);
               }
            }
         }

         MxGraphStreamWriter.WriteLine(MXGRAPH_END);
      }

      /// <summary>
      /// Lines get no group cell and no Saving callback; only the Saved notification follows their
      /// content.
      /// </summary>
      private void DrawSingleLine(
         SymbolBase symbol, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol,
         bool isInEditingMode, Graphics measuringGraphics)
      {
         DrawSymbolWithLabels(symbol, measuringGraphics, clipBounds);
         if (symbolSavingAction != null)
         {
            // Flushing first lets the callback see everything written so far on the base stream.
            MxGraphStreamWriter.Flush();
            symbolSavingAction.Invoke(new SymbolSavingArgs(
               MxGraphStreamWriter.BaseStream, false, Encoding.UTF8, Scaling, clipBounds, symbol,
               SavingState.Saved, noAssignmentSymbol, isInEditingMode));
         }
      }

      /// <summary>
      /// Writes a movable group cell with the symbol's own id, then the symbol's content and
      /// labels, then a data cell carrying the click link. Callbacks fire before the content
      /// (Saving) and after it (Saved), each after a flush. The Saving call always passes false for
      /// noAssignmentSymbol and does not pass the editing flag.
      /// </summary>
      private void DrawSingleSymbol(
         SymbolBase symbol, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol,
         bool isInEditingMode, Graphics measuringGraphics)
      {
         RectangleF symbolBounds = new RectangleF(symbol.Position, symbol.Size);
         MxGraphStylesGenerator styles = new MxGraphStylesGenerator(MXGRAPH_STYLE_GROUP);
         styles.AddOrUpdate("movable", 1);
         MxGraphStreamWriter.WriteLine(MxCell(null, symbol.Id, symbolBounds, true,
            _isForStencil ? 0 : MXGRAPH_SECOND_PARENT_ID, styles.ToStyle()));
         if (symbolSavingAction != null)
         {
            MxGraphStreamWriter.Flush();
            symbolSavingAction.Invoke(new SymbolSavingArgs(MxGraphStreamWriter.BaseStream, false, Encoding.UTF8,
               Scaling, clipBounds, symbol, SavingState.Saving, false));
         }

         DrawSymbolWithLabels(symbol, measuringGraphics, clipBounds);
         if (symbolSavingAction != null)
         {
            MxGraphStreamWriter.Flush();
            symbolSavingAction.Invoke(new SymbolSavingArgs(MxGraphStreamWriter.BaseStream, false, Encoding.UTF8,
               Scaling, clipBounds, symbol, SavingState.Saved, noAssignmentSymbol, isInEditingMode));
         }

         // The data cell's geometry is made relative to the symbol's own recursive position
         // because the data cell is parented to that symbol.
         RectangleF relativeDimension = ToRelative(symbolBounds, symbol);
         MxGraphStreamWriter.WriteLine(MxDataCell(symbol, relativeDimension, styles.ToStyle()));
      }

#endregion
   }
}
