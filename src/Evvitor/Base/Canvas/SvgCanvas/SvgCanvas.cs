using Newtonsoft.Json;
using Evvitor.Base.Canvas.Base;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Evvitor.Base.Canvas.SvgCanvas
{
    /// <summary>
	/// A canvas, that supports saving as Scalable Vector Graphics
	/// </summary>
	public class SvgCanvas : CanvasBase
    {
        /// <summary>
        /// The default svg content
        /// </summary>
        public const string DEFAULT_SVG = "&lt;polygon id=\"defaultShape\" points=\"$?X$,$?Y+?H*0.85$,$?X+?W*0.15$,$?Y$,$?X+?W*0.85$,$?Y$,$?X+?W$,$?Y+?H*0.85$,$?X+?W$,$?Y+?H*0.15$,$?X+?W*0.85$,$?Y+?H$,$?X+?W*0.15$,$?Y+?H$,$?X$,$?Y+?H*0.15$\" style=\"fill: #eeeeee; stroke: #888888; stroke-width: 1px\"/&gt;";

        /// <summary>
        /// Constant variable. Contents an image tag with the svg mime type
        /// </summary>
        private const string IMAGE_SVG = @"image/svg+xml";

        /// <summary>
        /// A dictonary, containing the image symbols
        /// </summary>
        public Dictionary<string, (string, float, float)> ImageSymbolIds { get; } = new Dictionary<string, (string, float, float)>();

        /// <summary>
        /// A regex for the important SVG content
        /// </summary>
        protected virtual string LinkSearchRegex { get; set; } = "onclick=\"parent.Symbol_Click\\(this,\\s+'(?<Guid>.*?)'\\);\\s*\"\\s+"
                                                      + "onmouseover=\"parent.Symbol_MouseOver\\(this\\);\\s*\"\\s+"
                                                      + "onmouseout=\"parent.Symbol_MouseOut\\(this\\);\\s*\"";

        /// <summary>
        /// Constant variable. Contents the svg syntax for a circle arrow, with a linear gradient
        /// </summary>
        private const string SvgCircleMarkerBaseDef = @"<defs>"
                                                      + @"<marker id=""{0}"" viewBox=""0 0 10 10"" refX=""10"" refY=""5"" markerUnits=""userSpaceOnUse"" markerWidth=""10"" "
                                                      + "markerHeight=\"10\" orient=\"{1}\">"
                                                      + @"<circle cx=""{2}"" cy=""{3}"" r=""{4}"" style=""fill:{5}; stroke:{6}; stroke-width:{7};"" />"
                                                      + @"</marker>"
                                                      + @"</defs>";

        /// <summary>
        /// Constant variable. Contents the svg syntax for a linear gradient
        /// </summary>
        private const string SvgLinearGradientDef = @"<defs>"
                                                    + @"<linearGradient id=""{0}"" x1=""{1}%"" y1=""{2}%"" x2=""{3}%"" y2=""{4}%"">"
                                                    + @"<stop offset=""0%"" style=""stop-color:{5}; stop-opacity:1.0""/>"
                                                    + @"<stop offset=""100%"" style=""stop-color:{6}; stop-opacity:1.0""/>"
                                                    + @"</linearGradient>"
                                                    + @"</defs>";

        /// <summary>
        /// Constant variable. Contents the svg syntax for a arrow
        /// </summary>
        private const string SvgPathMarkerBaseDef = @"<defs>"
                                                    + @"<marker id=""{0}"" viewBox=""0 0 5 10"" refX=""5"" refY=""5"" markerUnits=""userSpaceOnUse"" markerWidth=""10"" "
                                                    + "markerHeight=\"10\" orient=\"{1}\">"
                                                    + @"<path d=""M 0,0 l 5,5 l -5,5 {2}"" style=""fill:{3}; stroke:{4}; stroke-width:{5};"" />"
                                                    + @"</marker>"
                                                    + @"</defs>";

        /// <summary>
        /// Constant variable. Contents the svg syntax for stroking and filling a svg element
        /// </summary>
        private const string SvgStrokeFillStyle = @"stroke:{0}; stroke-opacity:{1}; stroke-width:{2}; stroke-dasharray:{3}; fill:{4}; fill-opacity:{5};";

        /// <summary>
        /// The scaling value
        /// </summary>
        private float _scaling;

        /// <summary>
        /// The used svg stream writer instance
        /// </summary>
        private StreamWriter _svgStreamWriter;

        /// <summary>
        /// Initializes a new instance of the <see cref="SvgCanvas"/> class.
        /// </summary>
        /// <param name="encoding">The encoding to use.</param>
        public SvgCanvas(Encoding encoding)
        {
            _svgStreamWriter = null;

            Encoding = encoding;
            _scaling = 0.0f;
        }

        /// <summary>
        /// Gets the content type of this canvas.
        /// </summary>
        /// <value>The type of the content.</value>
        public override string ContentType => IMAGE_SVG;

        /// <summary>
        /// Gets the information if the save method return an binary array or an string based information
        /// </summary>
        public override bool HasBinaryResult => false;

        /// <summary>
        /// Gets the encoding.
        /// </summary>
        /// <value>The encoding.</value>
        internal Encoding Encoding { get; }

        /// <summary>
        /// Gets or sets the scaling.
        /// </summary>
        /// <value>The scaling.</value>
        internal float Scaling
        {
            get
            {
                // Outside SaveImage the field is 0, so callers asking for the scaling then get 1
                // (no scaling) instead of 0, which would collapse every coordinate.
                if (_scaling <= float.Epsilon)
                {
                    return 1;
                }

                return _scaling;
            }
            set => _scaling = value;
        }

        /// <summary>
        /// Gets or sets the SVG stream writer.
        /// </summary>
        /// <value>The SVG stream writer.</value>
        /// <exception cref="System.InvalidOperationException">SvgStreamWriter has not been created.</exception>
        internal StreamWriter SvgStreamWriter
        {
            get
            {
                // The writer exists only while SaveImage runs. Any drawing code reaching here at
                // another time fails loudly instead of writing nowhere.
                if (_svgStreamWriter == null)
                {
                    throw new InvalidOperationException("SvgStreamWriter has not been created.");
                }

                return _svgStreamWriter;
            }
            set
            {
                // A live writer may only be replaced after it has been cleared to null, so one
                // save cannot silently swap the stream of another. SaveImage assigns the field
                // directly and is not subject to this check.
                if ((_svgStreamWriter != null) && (value != null))
                {
                    throw new InvalidOperationException("do not change the SvgStreamWriter. Set null first.");
                }

                _svgStreamWriter = value;
            }
        }

        /// <summary>
        /// Calculates the angle for the simple linear gradient defintion, that svg has.
        /// </summary>
        /// <param name="gradient">The gradients.</param>
        /// <returns>The an angle, suitable for a svg gradient</returns>
        private static float CalculateSimplifiedLinearGradientAngle(BrushInfo.LinearGradient gradient)
        {
            float angle;
            // An explicit angle takes precedence over the mode. Unknown modes fall back to 0°,
            // which is horizontal.
            if (gradient.Angle.HasValue)
            {
                angle = gradient.Angle.Value;
            }
            else
            {
                switch (gradient.Mode)
                {
                    case LinearGradientMode.ForwardDiagonal:
                        angle = 45;
                        break;
                    case LinearGradientMode.Horizontal:
                        angle = 0;
                        break;
                    case LinearGradientMode.BackwardDiagonal:
                        angle = 135;
                        break;
                    case LinearGradientMode.Vertical:
                        angle = 90;
                        break;
                    default:
                        angle = 0;
                        break;
                }
            }

            return angle;
        }

        /// <summary>
        /// Gets the vector bounds.
        /// </summary>
        /// <param name="fillAngle">The fill angle.</param>
        /// <returns>RectangleF.</returns>
        private static RectangleF GetVectorBounds(float fillAngle)
        {
            // Rotates the unit vector (100, 0) by the fill angle and turns it into percentage
            // gradient endpoints. A negative component moves the start to the far side, so Right =
            // Left + Width still lands on the other end. For example, 45° gives about (70.7,
            // 70.7), which becomes x1=0, y1=0, x2≈70.7, y2≈70.7. 180° gives (-100, 0), which
            // becomes x1=100, x2=0, so the gradient runs right to left.
            var points = new[] { new PointF(100, 0) };

            var matrix = new Matrix();
            matrix.Rotate(fillAngle);
            matrix.TransformVectors(points);

            return new RectangleF(points[0].X < 0 ? -points[0].X : 0, points[0].Y < 0 ? -points[0].Y : 0, points[0].X, points[0].Y);
        }

        /// <summary>
        /// To the SVG arrow.
        /// </summary>
        /// <param name="arrowhead">The arrowhead.</param>
        /// <param name="headPosition">The head position.</param>
        /// <param name="previousPoint">The previous point.</param>
        /// <param name="defs">The defs.</param>
        /// <returns>System.String.</returns>
        private static string ToSvgArrow(ArrowheadInfo? arrowhead, PointF headPosition, PointF previousPoint, out string defs)
        {
            defs = null;
            if (arrowhead == null)
            {
                return null;
            }

            // Identical points give a zero-length direction, which would make the arccosine below
            // divide by zero and produce NaN, so no marker is emitted.
            if (headPosition == previousPoint)
            {
                return null;
            }

            // Every marker gets a fresh GUID-based id, so several lines in one document never
            // share or overwrite a marker definition.
            var defNumber = "def" + Guid.NewGuid().ToString("N");

            SizeF arrowDirection = new SizeF(headPosition.X - previousPoint.X, headPosition.Y - previousPoint.Y);
            PointF rechtsVector = new PointF(1, 0);

            float skalarProduct = rechtsVector.X * arrowDirection.Width + rechtsVector.Y * arrowDirection.Height;

            float length = (float)(Math.Sqrt(rechtsVector.X * rechtsVector.X + rechtsVector.Y * rechtsVector.Y) *
                                   Math.Sqrt(arrowDirection.Width * arrowDirection.Width + arrowDirection.Height * arrowDirection.Height));

            // The arccosine of the direction against the x axis only yields 0..180°, so it is
            // subtracted from 360° when the segment points upward (negative Y). For example,
            // direction (0, -1) gives 360° - acos(0)=90° = 270°, and direction (-1, 0) gives 180°.
            // The result is truncated to whole degrees.
            double acosAngle = Math.Acos(skalarProduct / length);
            int svgAngle = (int)(((arrowDirection.Height < 0 ? 2 * Math.PI - acosAngle : acosAngle) * 180 / Math.PI) % 360);

            switch (arrowhead.Value.Type)
            {
                // Filled path with no outline (the stroke is "none" and the width is 0pt).
                case ArrowheadType.Arrow3:
                    {
                        defs = string.Format(CultureInfo.InvariantCulture, SvgPathMarkerBaseDef,
                            defNumber,
                            svgAngle,
                            @"z",
                            arrowhead.Value.Pen.Color.ToHtml(),
                            @"none",
                            "0.0pt");
                        return defNumber;
                    }
                // All circle variants, including the "Empty" ones, are drawn as the same circle
                // filled and stroked in the pen colour.
                case ArrowheadType.Circle:
                case ArrowheadType.Circle2:
                case ArrowheadType.Circle3:
                case ArrowheadType.EmptyCircle:
                case ArrowheadType.EmptyCircle2:
                    {
                        defs = string.Format(CultureInfo.InvariantCulture, SvgCircleMarkerBaseDef,
                            defNumber,
                            svgAngle,
                            5.5,
                            5,
                            4,
                            arrowhead.Value.Pen.Color.ToHtml(),
                            arrowhead.Value.Pen.Color.ToHtml(),
                            "0.75pt");
                        return defNumber;
                    }
                // Closed path ("z") filled and stroked in the pen colour. A thickness below 1
                // pixel is raised to 0.75pt so the outline stays visible.
                case ArrowheadType.Arrow:
                case ArrowheadType.ArrowDashed:
                case ArrowheadType.Arrow2Head:
                case ArrowheadType.Arrow2HeadDashed:
                case ArrowheadType.Arrow3Dashed:
                case ArrowheadType.Arrow4:
                case ArrowheadType.Arrow4Dashed:
                case ArrowheadType.Arrow5:
                case ArrowheadType.Arrow5Dashed:
                case ArrowheadType.Arrow6:
                case ArrowheadType.Arrow6Dashed:
                case ArrowheadType.Arrow7:
                case ArrowheadType.Arrow7Dashed:
                case ArrowheadType.Arrow8:
                case ArrowheadType.ArrowReverse:
                case ArrowheadType.ArrowReverseDashed:
                case ArrowheadType.Arrow2HeadBoldDashed:
                case ArrowheadType.Arrow3Bold:
                case ArrowheadType.Arrow3BoldDashed:
                case ArrowheadType.Arrow4Bold:
                case ArrowheadType.Arrow4BoldDashed:
                    {
                        var lineThickness = 1f.ToPixel(GraphicUtility.RoundingType.RoundToDotZero);
                        defs = string.Format(CultureInfo.InvariantCulture, SvgPathMarkerBaseDef,
                            defNumber,
                            svgAngle,
                            @"z",
                            arrowhead.Value.Pen.Color.ToHtml(),
                            arrowhead.Value.Pen.Color.ToHtml(),
                            ((lineThickness < 1) ? 0.75 : lineThickness).ToString(CultureInfo.InvariantCulture) + "pt");
                        return defNumber;
                    }
                // Open chevron: the path is not closed and fill is "none", so only the stroke in
                // the pen colour shows.
                case ArrowheadType.Arrow2:
                case ArrowheadType.Arrow2Dashed:
                case ArrowheadType.Arrow3Reverse:
                case ArrowheadType.Arrow5Bold:
                case ArrowheadType.Arrow5BoldDashed:
                case ArrowheadType.Arrow6Bold:
                case ArrowheadType.Arrow6BoldDashed:
                case ArrowheadType.Arrow7Bold:
                case ArrowheadType.Arrow7BoldDashed:
                case ArrowheadType.Arrow8Bold:
                case ArrowheadType.Arrow8BoldDashed:
                    {
                        var lineThickness = 1f.ToPixel(GraphicUtility.RoundingType.RoundToDotZero);
                        defs = string.Format(CultureInfo.InvariantCulture, SvgPathMarkerBaseDef,
                            defNumber,
                            svgAngle,
                            string.Empty,
                            @"none",
                            arrowhead.Value.Pen.Color.ToHtml(),
                            ((lineThickness < 1) ? 0.75 : lineThickness).ToString(CultureInfo.InvariantCulture) + "pt");
                        return defNumber;
                    }
                // No_Arrow and any unlisted type yield no marker, and defs stays null.
                case ArrowheadType.No_Arrow:
                    {
                        return null;
                    }
                default:
                    {
                        return null;
                    }
            }
        }

        /// <summary>
        /// To the SVG dash array.
        /// </summary>
        /// <param name="dashStyle">The dash style.</param>
        /// <returns>System.String.</returns>
        private static string ToSvgDashArray(DashStyle dashStyle)
        {
            // Solid and any other style return an empty dash array, meaning a continuous line.
            switch (dashStyle)
            {
                case DashStyle.Dash:
                    return "3,2";

                case DashStyle.DashDot:
                    return "3,2,1,2";

                case DashStyle.DashDotDot:
                    return "3,2,1,2,1,2";

                case DashStyle.Dot:
                    return "1,2";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Creates an image at the specified position, with the specified size and image.
        /// </summary>
        /// <param name="position">The top left position of the image.</param>
        /// <param name="size">The size of the image with the x and the y of the position. x = left, y = top.</param>
        /// <param name="image">The image.</param>
        /// <param name="zIndex">Dimension of z-index</param>
        /// <param name="addToCanvas">true if symbol should be added to canvas.</param>
        /// <returns>An image symbol</returns>
        public override ISymbol CreateImage(PointF position, SizeF size, Image image, int zIndex, bool addToCanvas = true)
        {
            return new SvgImageSymbol(this, position, size, image, zIndex, addToCanvas);
        }

        /// <summary>
        /// Creates lines with the specified positions and attributes.
        /// </summary>
        /// <param name="points">The points.</param>
        /// <param name="pen">The pen.</param>
        /// <param name="startArrow">The start arrowhead information.</param>
        /// <param name="endArrow">The end arrowhead information.</param>
        /// <param name="cxnShapeId">The cxn shape identifier.</param>
        public override ISymbol CreateLines(PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId)
        {
            return new SvgLinesSymbol(this, points, pen, startArrow, endArrow, cxnShapeId);
        }

        /// <summary>
        /// Creates a polygon with the specified points, pen and brush.
        /// </summary>
        /// <param name="points">The points for the polygon.</param>
        /// <param name="pen">The pen of the polygon</param>
        /// <param name="brush">The brush of the polygon</param>
        /// <returns>The newly created polygon.</returns>
        public override ISymbol CreatePolygon(PointF[] points, PenInfo pen, BrushInfo brush)
        {
            return new SvgPolygonSymbol(this, points, pen, brush);
        }

        /// <summary>
        /// Creates a rectangle with the specified position, size, curvature size, pen and brush.
        /// </summary>
        /// <param name="position">The position of the rectangle.</param>
        /// <param name="size">The size of the rectangle.</param>
        /// <param name="curvatureSize">The size of the curvature.</param>
        /// <param name="pen">The pen to use.</param>
        /// <param name="brush">The brush to use.</param>
        /// <returns>The newly created rectangle.</returns>
        public override ISymbol CreateRectangle(PointF position, SizeF size, SizeF curvatureSize, PenInfo pen, BrushInfo brush)
        {
            return new SvgRectangleSymbol(this, position, size, curvatureSize, pen, brush);
        }

        /// <summary>
        /// Removes all invalid links from a rendered diagram.
        /// </summary>
        /// <param name="renderedDiagram">The rendered diagram.</param>
        /// <param name="isValidOriginKey">A predicate used to check if a origin key is valid</param>
        /// <returns>The rendered diagram with only valid links</returns>
        public override string RemoveInvalidLinks(string renderedDiagram, Predicate<string> isValidOriginKey)
        {
            // The pattern only matches the full onclick/onmouseover/onmouseout attribute triple,
            // and Singleline lets the whitespace between the attributes span line breaks.
            Regex linkSearchRegex = new Regex(LinkSearchRegex, RegexOptions.Singleline);

            // When there is no match at all, the input string is returned unchanged without
            // building a copy.
            if (!linkSearchRegex.IsMatch(renderedDiagram))
            {
                return renderedDiagram;
            }

            return linkSearchRegex.Replace(renderedDiagram,
                match =>
                {
                    string allText = match.Value;
                    string guid = match.Groups["Guid"]?.Value;

                    // Links with a blank key are always kept, since there is nothing to validate.
                    if (string.IsNullOrWhiteSpace(guid))
                    {
                        return allText;
                    }

                    // A link is kept only when the predicate returns true. A null predicate or a
                    // false result removes all three handler attributes, while the element itself
                    // stays.
                    if (isValidOriginKey?.Invoke(guid) == true)
                    {
                        return allText;
                    }

                    // Remove the entire link at this point.
                    return string.Empty;
                });
        }

        /// <summary>
        /// Saves the image of the diagram to a stream.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="scaling">The scaling of the whole diagram. 1 = no scaling</param>
        /// <param name="clipBounds">The clip rectangle.</param>
        /// <param name="symbolSavingAction">The symbol writing action.</param>
        /// <param name="noAssignmentSymbol">if set to <c>true</c> no assignment symbol should be drawn.</param>
        /// <param name="isInEditingMode">true if diagram is in editing mode, otherwise false</param>
        /// <param name="referenceDiagram">The reference diagram.</param>
        public override void SaveImage(Stream stream, float scaling, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol, bool isInEditingMode,
            IDiagram referenceDiagram = null)
        {
            // The field is assigned directly, and _scaling is set before WriteMarkup because the
            // coordinate formatter and the saving callbacks read it during the write.
            _svgStreamWriter = new StreamWriter(stream, Encoding);
            _scaling = scaling;

            WriteMarkup(clipBounds, symbolSavingAction, noAssignmentSymbol, isInEditingMode, referenceDiagram);

            // Resets scaling so the Scaling property falls back to 1, flushes buffered text into
            // the caller's stream, then drops the writer so the next save may create a new one.
            // The stream itself is not closed here.
            _scaling = 0;
            SvgStreamWriter.Flush();
            _svgStreamWriter = null;
        }

        /// <summary>
        /// Creates a label to this canvas implementation
        /// </summary>
        /// <returns>A label for labeling text on a diagram</returns>
        internal override LabelBase CreateLabel()
        {
            return new SvgLabel(this);
        }

        /// <summary>
        /// Creates an element node of the type ellipse.
        /// </summary>
        /// <param name="geometryDefinition">The geometry definition.</param>
        /// <param name="positionX">The position x.</param>
        /// <param name="positionY">The position y.</param>
        /// <param name="tailX">The tail x.</param>
        /// <param name="tailY">The tail y.</param>
        /// <returns>An element node of the type ellipse.</returns>
        internal override ShapeElementBase CreateShapeEllipseElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
        {
            return new SvgEllipseShapeElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
        }

        /// <summary>
        /// Creates an element node of the type line.
        /// </summary>
        /// <param name="geometryDefinition">The geometry definition.</param>
        /// <param name="positionX">The position x.</param>
        /// <param name="positionY">The position y.</param>
        /// <param name="tailX">The tail x.</param>
        /// <param name="tailY">The tail y.</param>
        /// <returns>An element node of the type line.</returns>
        internal override ShapeElementBase CreateShapeLineElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
        {
            return new SvgLineShapeElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
        }

        /// <summary>
        /// Creates an element node of the type path.
        /// </summary>
        /// <param name="geometryDefinition">The geometry definition.</param>
        /// <param name="positionX">The position x.</param>
        /// <param name="positionY">The position y.</param>
        /// <param name="tailX">The tail x.</param>
        /// <param name="tailY">The tail y.</param>
        /// <returns>An element node of the type path.</returns>
        internal override ShapeElementBase CreateShapePathElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
        {
            return new SvgPathShapeElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
        }

        /// <summary>
        /// Creates an element node of the type polygon.
        /// </summary>
        /// <param name="geometryDefinition">The geometry definition.</param>
        /// <param name="positionX">The position x.</param>
        /// <param name="positionY">The position y.</param>
        /// <param name="tailX">The tail x.</param>
        /// <param name="tailY">The tail y.</param>
        /// <returns>An element node of the type polygon.</returns>
        internal override ShapeElementBase CreateShapePolygonElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
        {
            return new SvgPolygonShapeElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
        }

        /// <summary>
        /// Creates an element node of the type polyline.
        /// </summary>
        /// <param name="geometryDefinition">The geometry definition.</param>
        /// <param name="positionX">The position x.</param>
        /// <param name="positionY">The position y.</param>
        /// <param name="tailX">The tail x.</param>
        /// <param name="tailY">The tail y.</param>
        /// <returns>An element node of the type polyline.</returns>
        internal override ShapeElementBase CreateShapePolylineElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
        {
            return new SvgPolylineShapeElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
        }

        /// <summary>
        /// Creates an element node of the type rectangle.
        /// </summary>
        /// <param name="geometryDefinition">The geometry definition.</param>
        /// <param name="positionX">The position x.</param>
        /// <param name="positionY">The position y.</param>
        /// <param name="tailX">The tail x.</param>
        /// <param name="tailY">The tail y.</param>
        /// <returns>An element node of the type rectangle.</returns>
        internal override ShapeElementBase CreateShapeRectangleElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY)
        {
            return new SvgRectangleShapeElement(this, geometryDefinition, positionX, positionY, tailX, tailY);
        }

        /// <summary>
        /// Creates a shape type renderer, that can generate a type out of the geometry definition.
        /// </summary>
        /// <param name="symbolName">Name of the symbol.</param>
        /// <returns>A generator that contents all that is needed to create different kind of paths and elements.</returns>
        internal override ShapeTypeRenderer CreateShapeTypeRenderer(string symbolName)
        {
            return new SvgShapeTypeRenderer(this, symbolName);
        }

        /// <summary>
        /// Gets the ellipse point.
        /// </summary>
        /// <param name="centerPoint">The center point.</param>
        /// <param name="size">The size.</param>
        /// <param name="angle">The angle.</param>
        /// <returns>A point on the line between the center and the angle</returns>
        internal static PointF GetEllipsePoint(PointF centerPoint, SizeF size, float angle)
        {
            // The cosine is always applied to the longer half-axis. For an ellipse that is taller
            // than it is wide, the angle is mirrored around 45° (angle becomes 90 - angle) and X/Y
            // are swapped back at the end. For example, angle 0 on a 20x40 ellipse becomes 90°,
            // which gives a point 10 units right of the center.
            var isBigger = size.Width > size.Height;
            var x = isBigger ? size.Width / 2.0 : size.Height / 2.0;
            var y = isBigger ? size.Height / 2.0 : size.Width / 2.0;

            if (!isBigger)
            {
                angle = -(angle - 45) + 45;
            }

            var valueX = (float)(x * Math.Cos(angle * Math.PI / 180.0));
            var valueY = (float)(y * Math.Sin(angle * Math.PI / 180.0));

            if (isBigger)
            {
                return new PointF(valueX + centerPoint.X, valueY + centerPoint.Y);
            }

            return new PointF(valueY + centerPoint.X, valueX + centerPoint.Y);
        }

        /// <summary>
        /// the GetSvgShadowStrokeFillStyleString.
        /// </summary>
        /// <param name="shadowBrush">The shadow brush.</param>
        /// <returns>the shadow string</returns>
        internal static string GetSvgShadowStrokeFillStyle(BrushInfo? shadowBrush)
        {
            return GetSvgStrokeFillStyle(null, shadowBrush, out _);
        }

        /// <summary>
        /// the GetSvgStrokeFillStyle.
        /// </summary>
        /// <param name="pen">The pen information to print</param>
        /// <param name="startArrow">The start arrowhead</param>
        /// <param name="startArrowPosition">The position of the start arrowhead</param>
        /// <param name="startArrowPreviousPoint">The point before the start arrowhead</param>
        /// <param name="endArrow">The end arrowhead</param>
        /// <param name="endArrowPosition">The position of the end arrowhead</param>
        /// <param name="endArrowPreviousPoint">The point before the end arrowhead</param>
        /// <param name="brush">The brush information to print</param>
        /// <param name="defs">The defines for the style.</param>
        /// <param name="startArrowDefUrl">The url of the start arrowhead definition</param>
        /// <param name="endArrowDefUrl">The url of the end arrowhead definition</param>
        /// <returns>the pen and brush string</returns>
        internal static string GetSvgStrokeFillStyle(PenInfo? pen, ArrowheadInfo? startArrow, PointF startArrowPosition, PointF startArrowPreviousPoint, ArrowheadInfo? endArrow,
            PointF endArrowPosition, PointF endArrowPreviousPoint, BrushInfo? brush, out string defs, out string startArrowDefUrl, out string endArrowDefUrl)
        {
            defs = null;
            startArrowDefUrl = null;
            endArrowDefUrl = null;

            // get styles
            string brushStyle = string.Empty;

            if (brush != null)
            {
                if (brush.Value.Type == BrushType.LinearGradient && brush.Value.Data is BrushInfo.LinearGradient linearGradient)
                {
                    // Normalises the angle into [0, 360). The % operator keeps the sign, so -90
                    // becomes -90 and is then corrected to 270.
                    var angleDeg = CalculateSimplifiedLinearGradientAngle(linearGradient) % 360f;
                    if (angleDeg < 0)
                    {
                        angleDeg += 360;
                    }

                    var angle = (float)(angleDeg / 360f * 2 * Math.PI);

                    var defNumber = "def" + Guid.NewGuid().ToString("N");

                    // The gradient endpoints are placed on a circle of radius 50% around the
                    // center 50%, starting on the opposite side. For example, 0° gives x1=0,
                    // y1=50, x2=100, y2=50, and 90° gives x1=50, y1=0, x2=50, y2=100. Values are
                    // truncated to integers.
                    defs = string.Format(CultureInfo.InvariantCulture, SvgLinearGradientDef,
                        defNumber,
                        (int)(-Math.Cos(angle) * 50f) + 50,
                        (int)(-Math.Sin(angle) * 50f) + 50,
                        (int)(Math.Cos(angle) * 50f) + 50,
                        (int)(Math.Sin(angle) * 50f) + 50,
                        (linearGradient.StartingColor.IsEmpty ? Color.White : linearGradient.StartingColor).ToHtml(),
                        (linearGradient.EndingColor.IsEmpty ? Color.White : linearGradient.EndingColor).ToHtml());

                    brushStyle = "url(#" + defNumber + ")";
                }
                else
                {
                    // An empty brush colour falls back to white instead of emitting an empty fill.
                    brushStyle = brush.Value.Color.IsEmpty ? Color.White.ToHtml() : brush.Value.Color.ToHtml();
                }
            }

            string endArrowDef = null;
            string startArrowDef = null;

            var startArrowSvg = ToSvgArrow(startArrow, startArrowPosition, startArrowPreviousPoint, out startArrowDef);
            if (startArrowSvg != null)
            {
                startArrowDefUrl = "url(#" + startArrowSvg + ")";
            }

            var endArrowSvg = ToSvgArrow(endArrow, endArrowPosition, endArrowPreviousPoint, out endArrowDef);
            if (endArrowSvg != null)
            {
                endArrowDefUrl = "url(#" + endArrowSvg + ")";
            }

            // Definitions are concatenated as gradient, then start marker, then end marker. Any
            // null part contributes nothing, so defs is never null after this point.
            defs = (defs ?? string.Empty) + (startArrowDef ?? string.Empty) + (endArrowDef ?? string.Empty);

            // get pen style
            float penWidth = 0;
            if (pen != null)
            {
                // A pen whose width rounds to 0 pixels is still drawn at 1, and any width below 1
                // is written as 0.75pt further down.
                penWidth = pen.Value.Width.ToPixel(GraphicUtility.RoundingType.RoundToDotZero);
                if (penWidth == 0)
                {
                    penWidth = 1;
                }
            }

            // The stroke opacity is 0 when there is no pen or its colour is Transparent. The
            // fill-opacity is left empty when there is no brush, and is 0 only when the brush
            // colour is exactly Transparent.
            return string.Format(CultureInfo.InvariantCulture, SvgStrokeFillStyle,
                (pen != null && !pen.Value.Color.IsEmpty) ? pen.Value.Color.ToHtml() : Color.Black.ToHtml(),
                (pen != null && (pen.Value.Color != Color.Transparent)) ? "1.0" : "0.0",
                ((penWidth < 1) ? 0.75 : penWidth).ToString(CultureInfo.InvariantCulture) + "pt",
                ToSvgDashArray(pen?.Style ?? DashStyle.Solid),
                brushStyle,
                brush == null ? string.Empty : (brush.Value.Color == Color.Transparent) ? "0.0" : "1.0"
            );
        }

        /// <summary>
        /// the GetSvgStrokeFillStyle.
        /// </summary>
        /// <param name="pen">The pen information to print</param>
        /// <param name="brush">The brush information to print</param>
        /// <param name="defs">The defines for the style.</param>
        /// <returns>the pen and brush string</returns>
        internal static string GetSvgStrokeFillStyle(PenInfo? pen, BrushInfo? brush, out string defs)
        {
            return GetSvgStrokeFillStyle(pen, null, PointF.Empty, PointF.Empty, null, PointF.Empty, PointF.Empty, brush, out defs, out _, out _);
        }

        /// <summary>
        /// To the svg dash style.
        /// </summary>
        /// <param name="dashArray">The dash array to transform.</param>
        /// <param name="pixelScaling">The pixel scaling. Set it to -1 only if the dash array values are in pixel.</param>
        /// <returns>the svg dash style string</returns>
        internal static string ToSvgDashStyle(float[] dashArray, float pixelScaling)
        {
            var dashStyle = string.Empty;

            if (dashArray != null)
            {
                foreach (var dash in dashArray)
                {
                    if (dashStyle != string.Empty)
                    {
                        dashStyle += ",";
                    }

                    // A negative scaling marks the values as already being in pixels, so they are
                    // only rounded to one decimal.
                    if (pixelScaling < 0)
                    {
                        dashStyle += Math.Round(dash, 1).ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Otherwise the value is multiplied by the scaling and divided by 265 and
                        // by 100. For example, a dash of 26500 at scaling 1 gives 1.0.
                        dashStyle += Math.Round((dash * pixelScaling / 265f / 100f), 1).ToString(CultureInfo.InvariantCulture);
                    }
                }
            }

            return dashStyle;
        }

        /// <summary>
        /// To the SVG fill.
        /// </summary>
        /// <param name="brushInfo1">The brush info1.</param>
        /// <param name="opacity">The opacity.</param>
        /// <param name="fillType">Type of the fill.</param>
        /// <param name="fillMethod">The fill method.</param>
        /// <param name="fillAngle">The fill angle.</param>
        /// <param name="radialCenter">The radial center.</param>
        /// <param name="brushInfo2">The brush info2.</param>
        /// <param name="opacity2">The opacity2.</param>
        /// <param name="fillDefinition">The fill definition.</param>
        /// <returns>System.String.</returns>
        internal static string ToSvgFill(BrushInfo brushInfo1, float opacity, FillType fillType, FillMethod fillMethod, float fillAngle, PointF radialCenter, BrushInfo brushInfo2,
            float opacity2, out string fillDefinition)
        {
            fillDefinition = null;

            // An empty brush, an empty or Empty-equivalent colour, or an opacity of 0 all
            // short-circuit to a fully transparent fill, and fillDefinition stays null.
            if (brushInfo1.IsEmpty || brushInfo1.Color.IsEmpty || (brushInfo1.Color.ToArgb() == Color.Empty.ToArgb()) || opacity == 0)
            {
                return "fill:transparent; fill-opacity:0.0;";
            }

            string style = string.Empty;

            if (fillType == FillType.GRADIENT)
            {
                var id = "linear" + Guid.NewGuid().ToString("n");

                style = "fill:url(#" + id + "); fill-opacity:" + opacity.ToString(CultureInfo.InvariantCulture) + ";";

                var bounds = GetVectorBounds(fillAngle);

                StringBuilder defs = new StringBuilder();
                defs.Append("<defs>");
                defs.Append(string.Format(CultureInfo.InvariantCulture, "<linearGradient id=\"{0}\" x1=\"{1}%\" y1=\"{2}%\" x2=\"{3}%\" y2=\"{4}%\">", id, bounds.Left, bounds.Top,
                    bounds.Right, bounds.Bottom));
                // The second brush colour is the 0% stop and the first is the 100% stop. The start
                // stop uses opacity, while the end stop uses opacity2.
                defs.Append("<stop offset=\"0%\" style=\"stop-color:" + BrushInfoTriple.ColorToHTM(brushInfo2.Color) + "; stop-opacity:" + opacity.ToString(CultureInfo.InvariantCulture) +
                            ";\" />");
                defs.Append("<stop offset=\"100%\" style=\"stop-color:" + BrushInfoTriple.ColorToHTM(brushInfo1.Color) + "; stop-opacity:" + opacity2.ToString(CultureInfo.InvariantCulture) +
                            ";\" />");
                defs.Append("</linearGradient>");
                defs.Append("</defs>");

                fillDefinition = defs.ToString();
            }
            else if (fillType == FillType.GRADIENTRADIAL)
            {
                var id = "radial" + Guid.NewGuid().ToString("n");

                style = "fill:url(#" + id + "); fill-opacity:" + opacity.ToString(CultureInfo.InvariantCulture) + ";";

                StringBuilder defs = new StringBuilder();

                defs.Append("<defs>");
                // The focal point is written from the raw radialCenter values without a percent
                // sign, while the center and radius are fixed at 50%.
                defs.Append(string.Format(CultureInfo.InvariantCulture, "<radialGradient id=\"{0}\" cx=\"50%\" cy=\"50%\" r=\"50%\" fx=\"{1}\" fy=\"{2}\">", id, radialCenter.X,
                    radialCenter.Y));
                defs.Append("<stop offset=\"0%\" style=\"stop-color:" + BrushInfoTriple.ColorToHTM(brushInfo2.Color) + "; stop-opacity:" + opacity.ToString(CultureInfo.InvariantCulture) +
                            ";\" />");
                defs.Append("<stop offset=\"100%\" style=\"stop-color:" + BrushInfoTriple.ColorToHTM(brushInfo1.Color) + "; stop-opacity:" + opacity2.ToString(CultureInfo.InvariantCulture) +
                            ";\" />");
                defs.Append("</radialGradient>");
                defs.Append("</defs>");

                fillDefinition = defs.ToString();
            }
            else
            {
                if (brushInfo1.Type == BrushType.LinearGradient)
                {
                    var linearGradient = brushInfo1.Data as BrushInfo.LinearGradient;

                    if (linearGradient != null)
                    {
                        // For a linear-gradient brush, the mode overrides the passed fillAngle.
                        // Any mode other than Horizontal, Vertical or ForwardDiagonal gives 135°.
                        if (linearGradient.Mode == LinearGradientMode.Horizontal)
                        {
                            fillAngle = 0;
                        }
                        else if (linearGradient.Mode == LinearGradientMode.Vertical)
                        {
                            fillAngle = 90;
                        }
                        else if (linearGradient.Mode == LinearGradientMode.ForwardDiagonal)
                        {
                            fillAngle = 45;
                        }
                        else
                        {
                            fillAngle = 135;
                        }

                        var id = "linear" + Guid.NewGuid().ToString("n");

                        style = "fill:url(#" + id + "); fill-opacity:" + opacity.ToString(CultureInfo.InvariantCulture) + ";";

                        var bounds = GetVectorBounds(fillAngle);

                        StringBuilder defs = new StringBuilder();

                        defs.Append("<defs>");
                        defs.Append(string.Format(CultureInfo.InvariantCulture, "<linearGradient id=\"{0}\" x1=\"{1}%\" y1=\"{2}%\" x2=\"{3}%\" y2=\"{4}%\">", id, bounds.Left, bounds.Top,
                            bounds.Right, bounds.Bottom));
                        // This path takes its colours from the gradient itself and always uses
                        // full stop opacity, ignoring opacity and opacity2.
                        defs.Append("<stop offset=\"0%\" style=\"stop-color:" + BrushInfoTriple.ColorToHTM(linearGradient.StartingColor) + "; stop-opacity:1.0;\" />");
                        defs.Append("<stop offset=\"100%\" style=\"stop-color:" + BrushInfoTriple.ColorToHTM(linearGradient.EndingColor) + "; stop-opacity:1.0;\" />");
                        defs.Append("</linearGradient>");
                        defs.Append("</defs>");

                        fillDefinition = defs.ToString();
                        return style;
                    }
                }

                // This is a plain solid fill. It is also used for a LinearGradient brush whose
                // data is not gradient data.
                style = "fill:" + BrushInfoTriple.ColorToHTM(brushInfo1.Color) + "; fill-opacity:" + opacity.ToString(CultureInfo.InvariantCulture) + ";";
            }

            return style;
        }

        /// <summary>
        /// Writes the markup for the given diagram
        /// </summary>
        /// <param name="clipBounds">The clip bounds.</param>
        /// <param name="symbolSavingAction">The symbol saving action.</param>
        /// <param name="noAssignmentSymbol">if set to <c>true</c> [no assignment symbol].</param>
        /// <param name="isInEditingMode">if set to <c>true</c> if diagram is in editing mode.</param>
        /// <param name="referenceDiagram">The reference diagram.</param>
        private void WriteMarkup(RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol, bool isInEditingMode, IDiagram referenceDiagram = null)
        {
            // A 1x1 bitmap exists only to obtain a Graphics instance for the drawing and measuring
            // calls. Nothing is painted onto it.
            using (Bitmap bitmap = new Bitmap(1, 1))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    // Lists are built by a placeholder trick: each new type replaces '{ATTR}' and
                    // a fresh ", '{ATTR}'" is appended. For example, types A and B give "['A',
                    // 'B', '{ATTR}'", and after the cleanup below this becomes "['A', 'B']".
                    string displayedAttributeTypes = "['{ATTR}'";
                    string dummyString = "{ATTR}";
                    string additionString = ", '{ATTR}'";

                    foreach (var symbol in _symbols)
                    {
                        if (symbol.Labels != null)
                        {
                            foreach (var label in symbol.Labels)
                            {
                                var attribData = label.Tag as IAttributeDisplay2;

                                if (attribData != null && !displayedAttributeTypes.Contains("'" + attribData.Type + "'"))
                                {
                                    displayedAttributeTypes = displayedAttributeTypes.Replace(dummyString, attribData.Type);
                                    displayedAttributeTypes += additionString;
                                }
                            }
                        }
                    }

                    // Strips the trailing placeholder slot that is left after the last real type.
                    if (displayedAttributeTypes.Contains(additionString))
                    {
                        displayedAttributeTypes = displayedAttributeTypes.Replace(additionString, "");
                    }

                    // Only reached when no type was added. The lone placeholder is removed,
                    // leaving "[''" and finally "['']".
                    if (displayedAttributeTypes.Contains(dummyString))
                    {
                        displayedAttributeTypes = displayedAttributeTypes.Replace(dummyString, "");
                    }

                    displayedAttributeTypes += "]";

                    #region compute the item id's to show

                    string displayedItemTypes = "['{ATTR}'";
                    dummyString = "{ATTR}";
                    additionString = ", '{ATTR}'";

                    if (referenceDiagram != null)
                    {
                        // When SymbolsByType has entries, only shapes whose type is one of its
                        // keys count. Otherwise every shape counts. In both cases, shapes without
                        // an item or with an empty item type are dropped.
                        var itemTypes = SymbolsByType != null && SymbolsByType.Count > 0
                                        ? referenceDiagram.GetShapes()
                                            .Where(
                                                s => (s.Type != null)
                                                     && SymbolsByType.Keys.Contains(s.Type))
                                            .Select(s => s.Item != null
                                                    ? s.Item.Type
                                                    : string.Empty)
                                            .Distinct()
                                            .Where(x => !string.IsNullOrEmpty(x))
                                            .ToList()
                                        : referenceDiagram.GetShapes()
                                            .Select(s_ => s_.Item != null ? s_.Item.Type : string.Empty)
                                            .Distinct()
                                            .Where(x => !string.IsNullOrEmpty(x))
                                            .ToList();

                        foreach (var type in itemTypes)
                        {
                            if (!displayedItemTypes.Contains("'" + type + "'"))
                            {
                                displayedItemTypes = displayedItemTypes.Replace(dummyString, type);
                                displayedItemTypes += additionString;
                            }
                        }

                        if (displayedItemTypes.Contains(additionString))
                        {
                            displayedItemTypes = displayedItemTypes.Replace(additionString, "");
                        }

                        if (displayedItemTypes.Contains(dummyString))
                        {
                            displayedItemTypes = displayedItemTypes.Replace(dummyString, "");
                        }

                        displayedItemTypes += "]";
                    }
                    else
                    {
                        // Without a reference diagram, the item-type list is written out as an
                        // empty string.
                        displayedItemTypes = string.Empty;
                    }

                    #endregion

                    SvgStreamWriter.WriteLine(@"<?xml version=""1.0"" standalone=""no"" ?>");
                    SvgStreamWriter.WriteLine(@"<!DOCTYPE svg PUBLIC ""-//W3C//DTD SVG 1.1//EN"" ""http://www.w3.org/Graphics/SVG/1.1/DTD/svg11.dtd"">");

                    // ReSharper disable once ConvertToLambdaExpression
                    var formatter = new Func<float, string>(f =>
                    {
                        // Converts internal units to output units: the value times the scaling,
                        // times 72/254, plus a 5-unit margin, rounded to a whole number. For
                        // example, a width of 2540 at scaling 1 gives 720 + 5 = 725.
                        var v = f * _scaling * 72 / 254 + 5;
                        return v.ToString("F0", CultureInfo.InvariantCulture);
                    });

                    var bounds = Bounds;
                    
                    // A missing reference diagram or an empty back colour both give a transparent
                    // background.
                    var color = referenceDiagram?.BackColor ?? Color.Transparent;
                    if (color.IsEmpty) color = Color.Transparent;
                    
                    SvgStreamWriter.WriteLine(@"<svg xmlns=""http://www.w3.org/2000/svg"" " +
                                              @"width=""" + formatter(bounds.Width) + @""" height=""" + formatter(bounds.Height) + @""" " +
                                              @"style=""background-color: " + ColorTranslator.ToHtml(color) + @""" " +
                                              @"version=""1.1"" " +
                                              @"shape-rendering=""crispEdges"" text-rendering=""crispEdges"">");

                    SvgStreamWriter.WriteLine(@"<script type=""text/javascript""><![CDATA[");
                    // The script only assigns when the hosting page provides the
                    // PZ.Sy.BasePlugin.Diagram object, so the SVG also loads outside that viewer.
                    SvgStreamWriter.WriteLine(@"if (PZ != null && PZ.Sy != null && PZ.Sy.BasePlugin != null && PZ.Sy.BasePlugin.Diagram != null) {");

                    // The attribute-type list is only emitted when there is a reference diagram,
                    // although it is computed in either case.
                    if (referenceDiagram != null)
                    {
                        SvgStreamWriter.WriteLine("PZ.Sy.BasePlugin.Diagram.DisplayedAttributeTypes = " + displayedAttributeTypes + ";");
                    }

                    SvgStreamWriter.WriteLine("PZ.Sy.BasePlugin.Diagram.DisplayedItemTypes = " + displayedItemTypes + ";");

                    SvgStreamWriter.WriteLine("}");
                    SvgStreamWriter.WriteLine(@"]]></script>");

                    foreach (SymbolBase symbol in _symbols)
                    {
                        string fixCssClass = string.Empty;
                        if (symbol is IFixed symbolWithFixation)
                        {
                            fixCssClass = symbolWithFixation.GetFixationCssClass();
                        }

                        // CSS classes are concatenated: the fixation class, then the comparison
                        // class of the tagged shape, then a space-separated plane-type class. A
                        // class attribute is written only if the result is not blank.
                        fixCssClass += (symbol.Tag as IShape)?.GetComparisonCssClass();

                        if (symbol is IPlane symbolWithPlaneType)
                        {
                            fixCssClass += @" " + symbolWithPlaneType.GetPlaneTypeCssClass();
                        }

                        SvgStreamWriter.WriteLine(string.IsNullOrWhiteSpace(fixCssClass) ? @"<g>" : @"<g class=""" + fixCssClass + @""">");

                        if (symbolSavingAction != null)
                        {
                            // The callback writes straight to BaseStream. Without this flush, text
                            // still buffered in the writer would end up after the callback's bytes
                            // and break element order.
                            SvgStreamWriter.Flush();
                            symbolSavingAction(new SymbolSavingArgs(SvgStreamWriter.BaseStream, true, Encoding, _scaling, clipBounds, symbol, SavingState.Saving, false));
                        }

                        DrawSymbolWithLabels(symbol, graphics, clipBounds);

                        SvgStreamWriter.WriteLine(@"</g>");

                        if (symbolSavingAction != null)
                        {
                            // The flush is repeated for the same reason: the closing </g> must
                            // reach the stream before the Post callback appends to it.
                            SvgStreamWriter.Flush();
                            symbolSavingAction(new SymbolSavingArgs(SvgStreamWriter.BaseStream, true, Encoding, _scaling, clipBounds, symbol, SavingState.Saved, noAssignmentSymbol,
                                isInEditingMode));
                        }
                    }

                    // The image definitions are written after the symbol loop, so any entry added
                    // to ImageSymbolIds while drawing is still included. Each image is referenced
                    // by id from elsewhere in the document.
                    SvgStreamWriter.Write(@"<defs>");

                    foreach (var entry in ImageSymbolIds)
                    {
                        // The dictionary key is the base64 PNG payload. The value holds the
                        // element id and the size used for the shared definition.
                        var (imageXml, (id, width, height)) = entry;

                        var definition = string.Format(CultureInfo.InvariantCulture,
                            @"<image xmlns:xlink=""http://www.w3.org/1999/xlink"" xlink:href=""data:image/png;base64,{0}"" id=""{1}"" x=""{2}"" y=""{3}"" width=""{4}"" height=""{5}"" preserveAspectRatio=""none"" style=""z-index:{6};"" />",
                            imageXml,
                            id,
                            0,
                            0,
                            width,
                            height,
                            0);
                        SvgStreamWriter.Write(definition);
                    }

                    SvgStreamWriter.Write("</defs>");
                    SvgStreamWriter.WriteLine(@"</svg>");
                }
            }
        }
    }
}
