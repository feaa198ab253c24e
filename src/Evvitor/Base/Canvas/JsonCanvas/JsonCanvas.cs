using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;


namespace Evvitor.Base.Canvas.JsonCanvas
{
  public class JsonCanvas : CanvasBase
  {
    private const string JSON_MIME_TYPE = "application/json";

    /// <summary>
    /// These lengths are in the canvas's internal units; they are converted with ToPixel before
    /// they are written.
    /// </summary>
    public const float CELL_BORDER_SIZE = 35.27778f;
    public const float CELL_SIZE = 564.444458f;

    public const int COLUMN_COUNT = 8;

    private const string OVERVIEW_PAGE_LINK = "ATX_OVERVIEW_PAGE_LINK";
    public const string WIDTH_ATTRIBUTE_TYPE = "ATX_OVERVIEW_PAGE_WIDTH";

    /// <summary>
    /// Content type of result
    /// </summary>
    public override string ContentType
    {
      get { return JSON_MIME_TYPE; }
    }

    /// <summary>
    /// Binary results (at least none utf8 encoded) will lead to interpret the resulting stream as base64
    /// </summary>
    public override bool HasBinaryResult
    {
      get {
        return false;
      }
    }

    /// <summary>
    /// Write item attibute
    /// </summary>
    /// <param name="jsonWriter"></param>
    /// <param name="item"></param>
    /// <param name="attributeType"></param>
    /// <param name="culture"></param>
    private static void WriteAttribute(JsonTextWriter jsonWriter, IItem item, string attributeType, System.Globalization.CultureInfo culture=null)
    {
      jsonWriter.WritePropertyName(attributeType);
      jsonWriter.WriteValue(item.GetAttributeValue(attributeType, culture ?? System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Image
    /// </summary>
    /// <param name="position"></param>
    /// <param name="size"></param>
    /// <param name="image"></param>
    /// <param name="zIndex"></param>
    /// <param name="addToCanvas"></param>
    /// <returns></returns>
    public override ISymbol CreateImage(PointF position, SizeF size, Image image, int zIndex, bool addToCanvas = true)
    {
      return new JsonImageSymbol(this, position, size, image, zIndex, addToCanvas);
    }

    /// <summary>
    /// Create lines defined by points
    /// </summary>
    /// <param name="points"></param>
    /// <param name="pen"></param>
    /// <param name="startArrow"></param>
    /// <param name="endArrow"></param>
    /// <returns></returns>
    public override ISymbol CreateLines(PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId)
    {
      return new JsonLinesSymbol(this, points, pen, startArrow, endArrow, cxnShapeId);
    }

    /// <summary>
    /// Create a polygon defined by points
    /// </summary>
    /// <param name="points"></param>
    /// <param name="pen"></param>
    /// <param name="brush"></param>
    /// <returns></returns>
    public override ISymbol CreatePolygon(PointF[] points, PenInfo pen, BrushInfo brush)
    {
      return new JsonPolygonSymbol(this, points, pen, brush);
    }

    /// <summary>
    /// Create a rectangle
    /// </summary>
    /// <param name="position"></param>
    /// <param name="size"></param>
    /// <param name="pen"></param>
    /// <param name="brush"></param>
    /// <returns></returns>
    public override ISymbol CreateRectangle(PointF position, SizeF size, SizeF curvatureSize, PenInfo pen,
      BrushInfo brush)
    {
      return new JsonRectangleSymbol(this, position, size, curvatureSize, pen, brush);
    }

    public override string RemoveInvalidLinks(string renderedDiagram, Predicate<string> isValidOriginKey)
    {
      return renderedDiagram;
    }

    /// <summary>
    /// Save the symbols as json at the given stream location
    /// </summary>
    /// <param name="stream">Stream location to save the image</param>
    /// <param name="scaling">Scaling factor</param>
    /// <param name="clipBounds">ClipBounds represents the bounds of the canvas.
    /// If set to RectangleF.Empty, all symbols will be saved. Else only the symbols within the ClipBounds will be saved</param>
    /// <param name="symbolSavingAction">An action to be invoked for each symbol before it is saved</param>
    /// <param name="noAssignmentSymbol"></param>
    /// <param name="isInEditingMode">Is currently in editing mode?</param>
    public override void SaveImage(Stream stream, float scaling, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction,
      bool noAssignmentSymbol, bool isInEditingMode, IDiagram referenceDiagram = null)
    {

      // The writer is flushed at the end but never disposed, so the caller's stream stays open.
      var jsonWriter = new JsonTextWriter(new StreamWriter(stream));
      jsonWriter.WriteStartObject();

      jsonWriter.WritePropertyName("key");
      // referenceDiagram is optional in the signature, but this method reads it without a check,
      // so a null value throws here.
      jsonWriter.WriteValue(referenceDiagram.OriginKey);

      jsonWriter.WritePropertyName("columnCount");
      // When the width attribute is not set, the column count falls back to COLUMN_COUNT.
      jsonWriter.WriteValue(referenceDiagram.GetAttributeValue(WIDTH_ATTRIBUTE_TYPE, COLUMN_COUNT, System.Globalization.CultureInfo.InvariantCulture));

      jsonWriter.WritePropertyName("cellSize");
      jsonWriter.WriteValue(CELL_SIZE.ToPixel(GraphicUtility.RoundingType.Round));

      jsonWriter.WritePropertyName("cellBorderSize");
      jsonWriter.WriteValue(CELL_BORDER_SIZE.ToPixel(GraphicUtility.RoundingType.Round));

      jsonWriter.WritePropertyName("backgroundColor");
      // When the diagram has no background brush attribute, a fixed light grey is used.
      jsonWriter.WriteValue(referenceDiagram.GetAttributeValue<string>("ATX_BRUSH_2") ?? "#EAEAEA");

      jsonWriter.WritePropertyName("showShadow");
      jsonWriter.WriteValue(referenceDiagram.GetAttributeValue<bool>("ATX_OVERVIEW_PAGE_SHOW_SHADOW"));

      var linksValue = referenceDiagram.GetAttributeValue<LinksValue>(OVERVIEW_PAGE_LINK, System.Globalization.CultureInfo.InvariantCulture);
      // check for mapping
      if (linksValue != null && linksValue.Links.IsNotEmpty())
      {
        // Only the first link is used, and "url" is left out when its locator is blank.
        if ((System.String.IsNullOrWhiteSpace(linksValue.Links.First().Locator) == false))
        {
          jsonWriter.WritePropertyName("url");
          jsonWriter.WriteValue(linksValue.Links.First().Locator);
        }
      }

      jsonWriter.WritePropertyName("symbols");
      jsonWriter.WriteStartArray();

      // Only typed symbols whose tag is a shape with an item are written; all other symbols are
      // skipped without output.
      foreach (var symbol in Symbols.OfType<TypedSymbol>())
      {
        var shape = symbol.Tag as IShape;
        var item = shape?.Item;

        var symbolPosition = symbol.Position;
        var symbolSize = symbol.Size;

        if (shape != null && item != null)
        {
          jsonWriter.WriteStartObject();

          // Zero based sizes
          jsonWriter.WritePropertyName("start");
          jsonWriter.WriteStartObject();
          jsonWriter.WritePropertyName("X");
          // The divisor 599.7222 equals CELL_SIZE plus CELL_BORDER_SIZE, so this gives the
          // zero-based grid cell. For example, X = 635.0 gives (635.0 - 35.27778) / 599.7222 =
          // 1.0, the second column. The value is not rounded, so it can be fractional.
          jsonWriter.WriteValue((symbolPosition.X - CELL_BORDER_SIZE) / 599.7222f);
          jsonWriter.WritePropertyName("Y");
          jsonWriter.WriteValue((symbolPosition.Y - CELL_BORDER_SIZE) / 599.7222f);
          jsonWriter.WriteEndObject();

          jsonWriter.WritePropertyName("position");
          jsonWriter.WriteStartObject();
          jsonWriter.WritePropertyName("X");
          // Position and size are written in rounded pixels, while "start" above stays in grid
          // units.
          jsonWriter.WriteValue(symbolPosition.X.ToPixel(GraphicUtility.RoundingType.Round));
          jsonWriter.WritePropertyName("Y");
          jsonWriter.WriteValue(symbolPosition.Y.ToPixel(GraphicUtility.RoundingType.Round));
          jsonWriter.WriteEndObject();

          jsonWriter.WritePropertyName("size");
          jsonWriter.WriteStartObject();
          jsonWriter.WritePropertyName("Width");
          jsonWriter.WriteValue(symbolSize.Width.ToPixel(GraphicUtility.RoundingType.Round));
          jsonWriter.WritePropertyName("Height");
          jsonWriter.WriteValue(symbolSize.Height.ToPixel(GraphicUtility.RoundingType.Round));
          jsonWriter.WriteEndObject();

          jsonWriter.WritePropertyName("Type");
          jsonWriter.WriteValue(shape.Type);

          jsonWriter.WritePropertyName("ShapeId");
          jsonWriter.WriteValue(shape.OriginKey);

          jsonWriter.WritePropertyName("ItemId");
          jsonWriter.WriteValue(shape.Item?.OriginKey);

          // Name and description are read in the data culture; the widget attributes below use
          // invariant culture so their values do not depend on the server locale.
          WriteAttribute(jsonWriter, item, "AT_NAME", ExternalServices.GetDataCulture());
          WriteAttribute(jsonWriter, item, "AT_DESC", ExternalServices.GetDataCulture());
          WriteAttribute(jsonWriter, item, "ATX_WIDGET_WIDTH");
          WriteAttribute(jsonWriter, item, "ATX_WIDGET_HEIGHT");
          WriteAttribute(jsonWriter, item, "ATX_FONT_COLOR");
          WriteAttribute(jsonWriter, item, "ATX_BRUSH_2");
          WriteAttribute(jsonWriter, item, "ATX_WIDGET_ENABLE_GROUPING");
          WriteAttribute(jsonWriter, item, "ATX_WIDGET_CSS_CLASSES");
          jsonWriter.WriteEndObject();
        }
      }

      jsonWriter.WriteEndArray();

      jsonWriter.WriteEndObject();
      // Flushing pushes the buffered JSON into the stream before the method returns.
      jsonWriter.Flush();
    }




    //==========================Internal Methods===========================

    /// <summary>
    /// Create shape label
    /// </summary>
    /// <returns></returns>
    internal override LabelBase CreateLabel()
    {
      return new JsonLabel(this);
    }


    /// <summary>
    /// Create shape ellipse element
    /// </summary>
    /// <param name="geometryDefinition"></param>
    /// <param name="positionX"></param>
    /// <param name="positionY"></param>
    /// <param name="tailX"></param>
    /// <param name="tailY"></param>
    /// <returns></returns>
    internal override ShapeElementBase CreateShapeEllipseElement(string geometryDefinition, float positionX,
      float positionY, float tailX, float tailY)
    {
      return new JsonShapeEllipseElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
    }

    /// <summary>
    /// Create shape line element
    /// </summary>
    /// <param name="geometryDefinition"></param>
    /// <param name="positionX"></param>
    /// <param name="positionY"></param>
    /// <param name="tailX"></param>
    /// <param name="tailY"></param>
    /// <returns></returns>
    internal override ShapeElementBase CreateShapeLineElement(string geometryDefinition, float positionX, float positionY,
      float tailX, float tailY)
    {
      return new JsonShapeLineElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
    }

    /// <summary>
    /// Create shape path element
    /// </summary>
    /// <param name="geometryDefinition"></param>
    /// <param name="positionX"></param>
    /// <param name="positionY"></param>
    /// <param name="tailX"></param>
    /// <param name="tailY"></param>
    /// <returns></returns>
    internal override ShapeElementBase CreateShapePathElement(string geometryDefinition, float positionX, float positionY,
      float tailX, float tailY)
    {
      return new JsonShapePathElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
    }

    /// <summary>
    /// Create shape polygon element
    /// </summary>
    /// <param name="geometryDefinition"></param>
    /// <param name="positionX"></param>
    /// <param name="positionY"></param>
    /// <param name="tailX"></param>
    /// <param name="tailY"></param>
    /// <returns></returns>
    internal override ShapeElementBase CreateShapePolygonElement(string geometryDefinition, float positionX,
      float positionY, float tailX, float tailY)
    {
      return new JsonShapePolygonElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
    }

    /// <summary>
    /// Create shape polyline element
    /// </summary>
    /// <param name="geometryDefinition"></param>
    /// <param name="positionX"></param>
    /// <param name="positionY"></param>
    /// <param name="tailX"></param>
    /// <param name="tailY"></param>
    /// <returns></returns>
    internal override ShapeElementBase CreateShapePolylineElement(string geometryDefinition, float positionX,
      float positionY, float tailX, float tailY)
    {
      return new JsonShapePolylineElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
    }

    /// <summary>
    /// Create shape rectangle element
    /// </summary>
    /// <param name="geometryDefinition"></param>
    /// <param name="positionX"></param>
    /// <param name="positionY"></param>
    /// <param name="tailX"></param>
    /// <param name="tailY"></param>
    /// <returns></returns>
    internal override ShapeElementBase CreateShapeRectangleElement(string geometryDefinition, float positionX,
      float positionY, float tailX, float tailY)
    {
      return new JsonShapeRectangleElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
    }

  }
}
