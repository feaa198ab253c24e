/*
 * Computes where a text or image label sits relative to a diagram shape, and tells listeners when
 * a layout-affecting property changes. A label is attached either to a symbol, placed from the
 * symbol's size, or to a line, placed at its first, middle or last segment. CalculateDrawingBounds
 * picks between the two by whether line points are given, then stacks labels that share a port
 * through a ref running height. Text is measured in pixels through StringMeasurement, optionally
 * limited by SizeLimit, and then converted to LoMetric. The GetAdjustedPortBounds overloads grow a
 * port's accumulated bounds so they also hold the label, and derived classes implement Draw using
 * the protected point helpers.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace Evvitor.Base.Canvas.Base
{
    /// <summary>
    /// Base for labels attached to a port of a symbol or line. It holds the content, which is text
    /// or an image or typed symbol created through the owning canvas, plus the placement settings.
    /// The private GetLabelBounds overloads turn these into a rectangle, an anchor point and anchor
    /// directions, which derived classes receive through CalculateDrawingBounds.
    /// </summary>
    [DebuggerDisplay("Port = {Port}, Alignment = {Alignment}")]
    public abstract class LabelBase : ILabel
    {
        protected const float ArisConformingFontSizeCorrectionFactor = 0.9f;

        /// <summary>
        /// Multipliers of the symbol width for the anchor X of the side ports. 0 puts Left,
        /// LeftCenter and LeftBottom on the symbol's left edge, and 1 puts Right, RightCenter and
        /// RightBottom on its right edge.
        /// </summary>
        private const float TenPercentSymbolWidthOffsetFactorLeft = 0f;
        private const float TenPercentSymbolWidthOffsetFactorRight = 1f;

        /// <summary>
        /// Owning canvas; CreateImage and CreateSymbol build the label's content through it.
        /// </summary>
        private CanvasBase _canvas;
        private FontInfo _font;
        private BrushInfo _noteBrush;
        private PenInfo _notePen;
        private PointF _offset;
        private string _plainText;
        private AttributeDisplayPort _port;
        private SizeF _sizeLimit;

        /// <summary>
        /// Only the owning assembly creates labels. A new label starts at Port None, centered, with
        /// empty text, font, pen and brush, and no offset, rotation or size limit. Defaults are
        /// written to the fields directly, so construction raises no PropertyChanged.
        /// </summary>
        internal LabelBase(CanvasBase canvas)
        {
            _canvas = canvas;

            _port = AttributeDisplayPort.None;
            _offset = PointF.Empty;
            _plainText = string.Empty;
            Alignment = AttributeDisplayAlignment.Center;
            _font = FontInfo.Empty;
            Rotation = 0f;
            _notePen = PenInfo.Empty;
            _noteBrush = BrushInfo.Empty;
            _sizeLimit = SizeF.Empty;
            Tag = null;
        }

        /// <summary>
        /// Raised synchronously by the Font, Offset, PlainText, Port and SizeLimit setters on every
        /// set, even when the value is unchanged. Alignment, Rotation, NoteBrush, NotePen and Tag
        /// change without notice.
        /// </summary>
        internal event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Takes effect only when the label is placed inside non-empty port bounds, or for a Center
        /// label on a zero-size symbol; see CalculateDrawingBounds and the symbol-port
        /// GetLabelBounds.
        /// </summary>
        public AttributeDisplayAlignment Alignment { get; set; }

        /// <summary>
        /// Only the FontInfo is stored; each measurement creates a Font from it and disposes it
        /// afterwards.
        /// </summary>
        public FontInfo Font
        {
            get
            {
                return _font;
            }

            set
            {
                _font = value;
                OnPropertyChanged("Font");
            }
        }

        public BrushInfo NoteBrush
        {
            get
            {
                return _noteBrush;
            }

            set
            {
                _noteBrush = value;
            }
        }

        public PenInfo NotePen
        {
            get
            {
                return _notePen;
            }

            set
            {
                _notePen = value;
            }
        }

        /// <summary>
        /// Shifts the label from its computed position in every symbol-port layout and in the
        /// Center line layout; the other line ports ignore it.
        /// </summary>
        public PointF Offset
        {
            get
            {
                return _offset;
            }

            set
            {
                _offset = value;
                OnPropertyChanged("Offset");
            }
        }

        public string PlainText
        {
            get
            {
                return _plainText;
            }

            set
            {
                // Null is stored as an empty string, so the measuring calls never receive null
                // text.
                _plainText = value ?? string.Empty;
                OnPropertyChanged("PlainText");
            }
        }

        /// <summary>
        /// Selects the placement rule in every layout method. For lines, only the six corner and
        /// centre ports plus Center produce a box; every other value gives an empty rectangle.
        /// </summary>
        public AttributeDisplayPort Port
        {
            get
            {
                return _port;
            }

            set
            {
                _port = value;
                OnPropertyChanged("Port");
            }
        }

        public float Rotation { get; set; }

        /// <summary>
        /// An empty size, or one with no positive side, means no limit. Otherwise it is converted
        /// with GraphicUtility.ToPixel and ceiling rounding before the text is measured against it.
        /// </summary>
        public SizeF SizeLimit
        {
            get
            {
                return _sizeLimit;
            }

            set
            {
                _sizeLimit = value;
                OnPropertyChanged("SizeLimit");
            }
        }

        /// <summary>
        /// Set by CreateImage or CreateSymbol. When it is non-null, its size replaces the text size
        /// in both layouts and the text reported for drawing is empty.
        /// </summary>
        public SymbolBase Symbol { get; protected set; }

        public object Tag { get; set; }

        /// <summary>
        /// renderedPortHeight is the height already used inside portBounds by earlier labels of the
        /// same port. Implementations hand it to CalculateDrawingBounds, which advances it by this
        /// label's height.
        /// </summary>
        public abstract void Draw(
            SymbolBase parentSymbol,
            RectangleF sourceSymbolBounds,
            RectangleF targetSymbolBounds,
            Graphics g,
            RectangleF portBounds,
            ref float renderedPortHeight,
            RectangleF clipBounds);

        /// <summary>
        /// Component-wise sum; the layouts use it to turn an anchor plus an offset into a rectangle
        /// location.
        /// </summary>
        protected static PointF AddPointF(PointF summand1, PointF summand2)
        {
            return new PointF(summand1.X + summand2.X, summand1.Y + summand2.Y);
        }

        /// <summary>
        /// Returns the shift that moves a point set so a chosen reference coordinate lands on
        /// portAnchor. Per axis, Below picks the largest coordinate of all points, Above the
        /// smallest, and Center the coordinate stored under key 4. Center therefore needs key 4,
        /// and Below or Above on an empty dictionary throws from Max or Min. Example: X values 0,
        /// 10, 20 with Below picks 20; with portAnchor.X = 50 the result X is 30. An axis value
        /// outside the three cases leaves that coordinate at 0.
        /// </summary>
        protected static PointF FindTranslation(Dictionary<int, PointF> rectPointList, PointF portAnchor, AnchorDirections labelAnchorDirections)
        {
            var transFromAnchor = new PointF();

            switch (labelAnchorDirections.X)
            {
                case AnchorDirection.Below:
                    transFromAnchor.X = rectPointList.Values.Select(p => p.X).Max();
                    break;
                case AnchorDirection.Center:
                    // Center at point 4.
                    transFromAnchor.X = rectPointList[4].X;
                    break;
                case AnchorDirection.Above:
                    transFromAnchor.X = rectPointList.Values.Select(p => p.X).Min();
                    break;
            }

            switch (labelAnchorDirections.Y)
            {
                case AnchorDirection.Below:
                    transFromAnchor.Y = rectPointList.Values.Select(p => p.Y).Max();
                    break;
                case AnchorDirection.Center:
                    // Center at point 4.
                    transFromAnchor.Y = rectPointList[4].Y;
                    break;
                case AnchorDirection.Above:
                    transFromAnchor.Y = rectPointList.Values.Select(p => p.Y).Min();
                    break;
            }

            return new PointF(portAnchor.X - transFromAnchor.X, portAnchor.Y - transFromAnchor.Y);
        }

        /// <summary>
        /// Rotates the points under keys 0 to 4 in place about the origin, using the standard 2×2
        /// rotation matrix after converting degrees to radians. A missing key in that range throws.
        /// Example: at 90 degrees, (10, 0) becomes about (0, 10); it is not exact because cos 90°
        /// comes out as a tiny nonzero double.
        /// </summary>
        protected static void Rotate(Dictionary<int, PointF> pointList, float rotation)
        {
            var angle = rotation * Math.PI / 180;

            var sinA = Math.Sin(angle);
            var cosA = Math.Cos(angle);

            var rotateMatrix = new[,] { { cosA, -sinA }, { sinA, cosA } };

            // We rotate 5 points.
            for (var i = 0; i < 5; i++)
            {
                pointList[i] = new PointF(
                    (float)((pointList[i].X * rotateMatrix[0, 0]) + (pointList[i].Y * rotateMatrix[0, 1])),
                    (float)((pointList[i].X * rotateMatrix[1, 0]) + (pointList[i].Y * rotateMatrix[1, 1])));
            }
        }

        /// <summary>
        /// Shifts the points under keys 0 to 4 in place by trans. Like Rotate, it requires exactly
        /// those keys and leaves any others untouched.
        /// </summary>
        protected static void Translate(Dictionary<int, PointF> pointList, PointF trans)
        {
            for (var i = 0; i < 5; i++)
            {
                pointList[i] = new PointF(pointList[i].X + trans.X, pointList[i].Y + trans.Y);
            }
        }

        /// <summary>
        /// Turns a polyline into consecutive segments and returns their union as symbolBounds. Null
        /// or empty input gives no segments and RectangleF.Empty. A single point, or all points
        /// equal, gives no segments and a zero-size rectangle at that point. Example: (0,0), (0,0),
        /// (5,0), (5,5) yields (0,0)-(5,0) and (5,0)-(5,5), with bounds (0,0,5,5).
        /// </summary>
        private static LineSegment[] GetLineSegments(PointF[] symbolPoints, out RectangleF symbolBounds)
        {
            symbolBounds = RectangleF.Empty;
            var segments = new List<LineSegment>();

            if (symbolPoints != null && symbolPoints.Length != 0)
            {
                // endPoint carries the last accepted point and becomes the start of the next
                // segment.
                var endPoint = symbolPoints[0];
                symbolBounds = new RectangleF(endPoint, new SizeF(0, 0));

                for (var i = 1; i < symbolPoints.Length; i++)
                {
                    var startPoint = symbolPoints[i];

                    // Only a point equal to the previous accepted one is dropped, so no segment
                    // has zero length. A point equal to an earlier, non-adjacent point still forms
                    // a segment.
                    if (startPoint == endPoint)
                    {
                        continue;
                    }

                    var segment = new LineSegment { StartPoint = endPoint, EndPoint = startPoint };
                    segments.Add(segment);
                    endPoint = startPoint;
                    symbolBounds = RectangleF.Union(symbolBounds, segment.Bounds);
                }
            }

            return segments.ToArray();
        }

        /// <summary>
        /// The larger of the two image-to-box ratios becomes the divisor, so the result fills one
        /// side of the requested box exactly. Example: a 200×100 image in a 50×50 box gives ratios
        /// 4 and 2, zoom 4, final size 50×25. The canvas result becomes Symbol; if it is not a
        /// SymbolBase, both Symbol and the return value are null.
        /// </summary>
        public virtual Evvitor.Base.Framework.Canvas.ISymbol CreateImage(Image image, PointF position, SizeF size)
        {
            // Adjust the size to ensure that the size proportions are kept. 
            // Explanation: The image must fit into the range specified by the ‘size’. 
            float wFactor = image.Width / size.Width;
            float hFactor = image.Height / size.Height;
            float zoomFactor = Math.Max(wFactor, hFactor);
            size.Width = image.Width / zoomFactor;
            size.Height = image.Height / zoomFactor;

            this.Symbol = _canvas.CreateImage(position, size, image, 0, false) as SymbolBase;
            return this.Symbol;
        }

        /// <summary>
        /// Only SymbolType instances are handled. Any other ISymbolType, or null, sets Symbol to
        /// null and returns null, so the label falls back to text measurement. The new symbol sits
        /// at the origin with the type's default size and gets fresh arrays built from the type's
        /// default pens and brushes.
        /// </summary>
        public virtual Evvitor.Base.Framework.Canvas.ISymbol CreateSymbol(ISymbolType symbolType)
        {
            TypedSymbol symbol = null;
            var type = symbolType as SymbolType;
            if (type != null)
            {
                symbol = new TypedSymbol(_canvas, type, new PointF(0, 0), type.DefaultSize, false);
                symbol.Pens = new List<PenInfo>(type.DefaultPens).ToArray();
                symbol.Brushes = new List<BrushInfo>(type.DefaultBrushes).ToArray();
            }

            this.Symbol = symbol;
            return symbol;
        }

        /// <summary>
        /// Measures without a real device, using the Graphics of a 1×1 bitmap and the symbol-port
        /// layout with a zero symbol size. Only the size is kept, so Port and Offset don't matter,
        /// except that a Center port with a SizeLimit reports the limit's positive sides. The
        /// result is in LoMetric, as GetLabelBounds produces it.
        /// </summary>
        public SizeF EstimateSize()
        {
            using (var image = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(image))
            using (Font font = this.Font.ToFont())
            {
                PointF portAnchor;
                string modifiedText;
                AnchorDirections a;
                RectangleF labelBounds = this.GetLabelBounds(SizeF.Empty, g, font, out modifiedText, out portAnchor, out a);
                return labelBounds.Size;
            }
        }

        /// <summary>
        /// Grows a line port's accumulated bounds so they also hold this label. With no bounds yet,
        /// or for the free-placed Center port, the label's own bounds are returned to start the
        /// port bounds. For the six corner and centre ports, the result spans both rectangles
        /// horizontally and is as tall as both together. Example: current (10,100,50,20), label
        /// (0,80,40,15) and offset −15 give (0,85,60,35).
        /// </summary>
        internal RectangleF GetAdjustedPortBounds(
            RectangleF currentBounds,
            PointF symbolPosition,
            PointF[] symbolPoints,
            RectangleF sourceSymbolBounds,
            RectangleF targetSymbolBounds,
            Graphics g)
        {
            // Get estimation for this label's bounds.
            var labelBounds = GetLabelBounds(symbolPosition, symbolPoints, sourceSymbolBounds, targetSymbolBounds, g, out var modifiedText, out var portBoundsYOffset);

            // Those ports don't adjust port bounds.
            if (currentBounds.IsEmpty || Port == AttributeDisplayPort.Center)
            {
                return labelBounds;
            }

            // Construct bounds unifying port bounds and symbol label bounds.
            float calcY;
            switch (Port)
            {
                case AttributeDisplayPort.TopCenter2:
                case AttributeDisplayPort.UpperRight:
                case AttributeDisplayPort.LowerRight:
                case AttributeDisplayPort.BottomCenter2:
                case AttributeDisplayPort.LowerLeft:
                case AttributeDisplayPort.UpperLeft:
                    // portBoundsYOffset comes from the line layout for the same port and segment
                    // shape, so upper ports usually move the top up by the label height and lower
                    // ports keep it.
                    calcY = currentBounds.Y + portBoundsYOffset;
                    var calcLocation = new PointF(labelBounds.X < currentBounds.X ? labelBounds.X : currentBounds.X, calcY);
                    var calcSize = new SizeF((labelBounds.Right > currentBounds.Right ? labelBounds.Right : currentBounds.Right) - calcLocation.X, currentBounds.Height + labelBounds.Height);
                    return new RectangleF(calcLocation, calcSize);

                case AttributeDisplayPort.None:
                case AttributeDisplayPort.TopSource:
                case AttributeDisplayPort.Left:
                case AttributeDisplayPort.Right:
                case AttributeDisplayPort.LeftCenter:
                case AttributeDisplayPort.RightCenter:
                case AttributeDisplayPort.BottomSource:
                case AttributeDisplayPort.LeftBottom:
                case AttributeDisplayPort.RightBottom:
                default:
                    // These ports don't adjust port bounds.
                    return currentBounds;
            }
        }

        /// <summary>
        /// Symbol-port counterpart of the overload above. Here every port except Center merges the
        /// label in, with the Y shift chosen by the port's side. Top-side ports shift by minus the
        /// label height, bottom-side ports by zero, and None, LeftCenter, RightCenter and any other
        /// port by minus half. Example: current (0,0,100,30), label (20,−20,40,20) on TopCenter2
        /// gives (0,−20,100,50).
        /// </summary>
        internal RectangleF GetAdjustedPortBounds(
            RectangleF currentBounds,
            SizeF symbolSize,
            Graphics g)
        {
            // Get estimation for this label's bounds.
            var labelBounds = GetLabelBounds(symbolSize, g, out var modifiedText);

            // Those ports don't adjust port bounds.
            if (currentBounds.IsEmpty || Port == AttributeDisplayPort.Center)
            {
                return labelBounds;
            }

            // Construct bounds unifying port bounds and symbol label bounds.
            float portBoundsYOffset;
            switch (Port)
            {
                case AttributeDisplayPort.TopCenter2:
                case AttributeDisplayPort.UpperRight:
                case AttributeDisplayPort.UpperLeft:
                case AttributeDisplayPort.TopSource:
                case AttributeDisplayPort.Left:
                case AttributeDisplayPort.Right:
                    portBoundsYOffset = -labelBounds.Height;
                    break;

                case AttributeDisplayPort.LowerRight:
                case AttributeDisplayPort.BottomCenter2:
                case AttributeDisplayPort.LowerLeft:
                case AttributeDisplayPort.BottomSource:
                case AttributeDisplayPort.LeftBottom:
                case AttributeDisplayPort.RightBottom:
                    portBoundsYOffset = 0f;
                    break;

                case AttributeDisplayPort.None:
                case AttributeDisplayPort.LeftCenter:
                case AttributeDisplayPort.RightCenter:
                default:
                    portBoundsYOffset = -labelBounds.Height / 2;
                    break;
            }

            var calcLocation = new PointF(labelBounds.X < currentBounds.X ? labelBounds.X : currentBounds.X, currentBounds.Y + portBoundsYOffset);
            var calcSize = new SizeF((labelBounds.Right > currentBounds.Right ? labelBounds.Right : currentBounds.Right) - calcLocation.X, currentBounds.Height + labelBounds.Height);
            return new RectangleF(calcLocation, calcSize);
        }

        /// <summary>
        /// Computes a label's rectangle, the text to draw, the anchor and the anchor directions,
        /// and advances the per-port stacking height. A null symbolPoints selects the symbol layout
        /// from symbolSize; otherwise the line layout is used and its Y-shift result is discarded.
        /// The measuring Graphics and Font are supplied by the caller and are not disposed here.
        /// </summary>
        protected void CalculateDrawingBounds(
            PointF symbolPosition,
            SizeF symbolSize,
            PointF[] symbolPoints,
            RectangleF sourceSymbolBounds,
            RectangleF targetSymbolBounds,
            Graphics measuringG,
            Font measuringFont,
            RectangleF portBounds,
            ref float renderedPortHeight,
            out string modifiedText,
            out RectangleF bounds,
            out PointF shapePortAnchor,
            out AnchorDirections labelAnchorDirections)
        {
            if (symbolPoints == null)
            {
                // Calculate bounds for symbol-ports.
                bounds = this.GetLabelBounds(symbolSize, measuringG, measuringFont, out modifiedText, out shapePortAnchor, out labelAnchorDirections);
            }
            else
            {
                // Calculate bounds for line-ports.
                float dummyPortBoundsYOffset;
                bounds = this.GetLabelBounds(symbolPosition, symbolPoints, sourceSymbolBounds, targetSymbolBounds, measuringG, measuringFont, out modifiedText, out dummyPortBoundsYOffset, out shapePortAnchor, out labelAnchorDirections);
            }

            // Without port bounds, or for a free-placed Center label, the computed position is
            // kept and the running height restarts. After the addition at the end, it equals just
            // this label's height.
            if (portBounds.IsEmpty || Port == AttributeDisplayPort.Center)
            {
                // Absent ports and free placed symbols get ignored.
                renderedPortHeight = 0;
            }
            else
            {
                // Align the label respective to the port bounds.
                switch (this.Alignment)
                {
                    case AttributeDisplayAlignment.Left: bounds.X = portBounds.X; break;
                    case AttributeDisplayAlignment.Right: bounds.X = portBounds.X + portBounds.Width - bounds.Width; break;
                    case AttributeDisplayAlignment.Center:
                    default: bounds.X = portBounds.X + ((portBounds.Width - bounds.Width) / 2); break;
                }

                bounds.Y = portBounds.Y + renderedPortHeight;
            }

            renderedPortHeight += bounds.Height;
        }

        /// <summary>
        /// Builds a Font from the FontInfo for this one measurement and disposes it; the anchor and
        /// directions are dropped.
        /// </summary>
        private RectangleF GetLabelBounds(PointF symbolPosition, PointF[] symbolPoints, RectangleF sourceSymbolBounds, RectangleF targetSymbolBounds, Graphics g, out string modifiedText, out float portBoundsYOffset)
        {
            RectangleF bounds;
            using (var font = this.Font.ToFont())
            {
                bounds = GetLabelBounds(symbolPosition, symbolPoints, sourceSymbolBounds, targetSymbolBounds, g, font, out modifiedText, out portBoundsYOffset, out var portAnchor, out var labelAnchorDirections);
            }

            return bounds;
        }

        /// <summary>
        /// Same as the overload above for the symbol layout; the anchor and directions are dropped.
        /// </summary>
        private RectangleF GetLabelBounds(SizeF symbolSize, Graphics g, out string modifiedText)
        {
            RectangleF bounds;
            using (var font = this.Font.ToFont())
            {
                bounds = GetLabelBounds(symbolSize, g, font, out modifiedText, out var portAnchor, out var labelAnchorDirections);
            }

            return bounds;
        }

        /// <summary>
        /// Lays out a label on a line port. The anchor is the first segment's start for UpperLeft
        /// and LowerLeft, the middle segment's midpoint for TopCenter2 and BottomCenter2, and the
        /// last segment's end for UpperRight and LowerRight, each relative to symbolPosition. The
        /// segment's direction then decides on which side of the anchor the box goes.
        /// portBoundsYOffset is the Y shift GetAdjustedPortBounds applies when merging this label
        /// into the port bounds.
        /// </summary>
        private RectangleF GetLabelBounds(PointF symbolPosition, PointF[] symbolPoints, RectangleF sourceSymbolBounds, RectangleF targetSymbolBounds, Graphics g, Font font, out string modifiedText, out float portBoundsYOffset, out PointF shapePortAnchor, out AnchorDirections labelAnchorDirections)
        {
            if (g == null)
            {
                throw new ArgumentNullException("g");
            }

            if (font == null)
            {
                throw new ArgumentNullException("font");
            }

            RectangleF symbolBounds;
            // Also yields the overall bounds of the points, which only the Center case uses.
            var lineSegments = LabelBase.GetLineSegments(symbolPoints, out symbolBounds);
            // The out values get defaults first, so the early returns below still assign them.
            shapePortAnchor = new PointF(0f, 0f);
            var offsetFromShapePortAnchor = new PointF(0f, 0f);
            labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Center);

            // Fewer than two distinct points leave nothing to attach to, so the result is empty
            // text, a NaN offset and RectangleF.Empty.
            if (lineSegments.Length < 1)
            {
                modifiedText = string.Empty;
                portBoundsYOffset = float.NaN;
                return RectangleF.Empty;
            }

            SizeF textSize = SizeF.Empty;
            // A symbol or image label is sized by its Symbol. The size goes through ToPixel with
            // ceiling rounding and then the ToLoMetric conversion below, the same path measured
            // text takes.
            if (this.Symbol != null)
            {
                textSize = GraphicUtility.ToPixel(this.Symbol.Size, GraphicUtility.RoundingType.Ceiling);
                modifiedText = string.Empty;
            }
            else
            {
                // Use sizelimit if specified (removes option to calc 'infinite' single line text width/height)
                if (!this.SizeLimit.IsEmpty && (this.SizeLimit.Width > 0 || this.SizeLimit.Height > 0))
                {
                    SizeF pixelSizeLimit = GraphicUtility.ToPixel(this.SizeLimit, GraphicUtility.RoundingType.Ceiling);
                    textSize = StringMeasurement.MeasureString(g, PlainText, font, pixelSizeLimit, out modifiedText);

                    // Ports commonly use their label bounds to calc their port-bounds, so they need to return
                    // pesky extra-width-for-whitespace to avoid clipping issues when grid display occurs
                    if (this.Port == AttributeDisplayPort.Center)
                    {
                        // Each positive side of the limit replaces the measured side. Example: a
                        // 200×0 limit with 120×18 measured text gives 200×18.
                        textSize.Width = pixelSizeLimit.Width > 0 ? pixelSizeLimit.Width : textSize.Width;
                        textSize.Height = pixelSizeLimit.Height > 0 ? pixelSizeLimit.Height : textSize.Height;
                    }
                }
                else
                {
                    // No limit: the full text is measured and drawn as it stands.
                    textSize = StringMeasurement.MeasureString(g, PlainText, font);
                    modifiedText = PlainText;
                }
            }

            // Measurement is in pixels; all layout from here on is in LoMetric.
            textSize.Width = GraphicUtility.ToLoMetric(textSize.Width, GraphicUtility.RoundingType.None);
            textSize.Height = GraphicUtility.ToLoMetric(textSize.Height, GraphicUtility.RoundingType.None);

            // Determine which segment to use.
            var firstSeg = lineSegments[0];
            // Picks the middle segment, taking the later of the two middle ones for an even count.
            // Examples: 1 segment gives index 0, 2 give 1, 3 give 1, 4 give 2.
            var middleSeg = lineSegments[(int)Math.Ceiling((lineSegments.Length + 1) / 2.0) - 1];
            var lastSeg = lineSegments[lineSegments.Length - 1];

            // Is that endpoint within the symbol's bounds?
            var lastEndpointIsWithinSourceBounds = firstSeg.StartPoint.Y > sourceSymbolBounds.Top && firstSeg.StartPoint.Y < sourceSymbolBounds.Bottom;
            var firstEndpointIsWithinTargetBounds = lastSeg.EndPoint.Y > targetSymbolBounds.Top && lastSeg.EndPoint.Y < targetSymbolBounds.Bottom;

            // Define others for quick passing.
            RectangleF drawingBounds = RectangleF.Empty;

            switch (this.Port)
            {
                // Horizontal segments, and diagonals starting within the source span, put the
                // label's Bottom on the point, with its Left on it for a right-going segment and
                // its Right on it otherwise. A vertical segment or another diagonal puts the
                // label's Left on the point, with its Top on it when ascending and its Bottom on
                // it otherwise.
                case AttributeDisplayPort.UpperLeft:
                    {
                        if (firstSeg.IsHorizontal || (firstSeg.IsDiagonal && lastEndpointIsWithinSourceBounds))
                        {
                            portBoundsYOffset = -textSize.Height;
                            shapePortAnchor = new PointF(firstSeg.StartPoint.X - symbolPosition.X, firstSeg.StartPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-(firstSeg.IsRightDirected ? 0 : textSize.Width), -textSize.Height);
                            labelAnchorDirections = new AnchorDirections(firstSeg.IsRightDirected ? AnchorDirection.Above : AnchorDirection.Below, AnchorDirection.Below);
                        }
                        else
                        {
                            portBoundsYOffset = 0;
                            shapePortAnchor = new PointF(firstSeg.StartPoint.X - symbolPosition.X, firstSeg.StartPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(0, -(firstSeg.IsAscending ? 0 : textSize.Height));
                            labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, firstSeg.IsAscending ? AnchorDirection.Above : AnchorDirection.Center);
                        }

                        break;
                    }

                // A horizontal middle segment centers the label on the midpoint with its Bottom
                // there. A diagonal keeps the Bottom there, with the Right on the point when
                // descending and the Left otherwise. A vertical segment puts the label's Left on
                // the point, centered vertically, with half the height as Y shift.
                case AttributeDisplayPort.TopCenter2:
                    {
                        if (middleSeg.IsHorizontal || middleSeg.IsDiagonal)
                        {
                            var xOffset = middleSeg.IsHorizontal ? (textSize.Width / 2) : (middleSeg.IsDescending ? textSize.Width : 0);
                            portBoundsYOffset = -textSize.Height;
                            shapePortAnchor = new PointF(middleSeg.MidPoint.X - symbolPosition.X, middleSeg.MidPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-xOffset, -textSize.Height);
                            labelAnchorDirections = new AnchorDirections(middleSeg.IsHorizontal ? AnchorDirection.Center : (middleSeg.IsDescending ? AnchorDirection.Below : AnchorDirection.Above), AnchorDirection.Below);
                        }
                        else
                        {
                            portBoundsYOffset = (-textSize.Height / 2);
                            shapePortAnchor = new PointF(middleSeg.MidPoint.X - symbolPosition.X, middleSeg.MidPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(0, -textSize.Height / 2);
                            labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, AnchorDirection.Center);
                        }
                        break;
                    }

                // Mirror of UpperLeft at the line's last point. Horizontal or target-side diagonal
                // segments put the label's Bottom on the point, with its Left on it for a
                // left-going segment and its Right otherwise. Vertical segments and other
                // diagonals put its Left on the point, Top on it when descending and Bottom
                // otherwise. Both branches report the full height as Y shift.
                case AttributeDisplayPort.UpperRight:
                    {
                        if (lastSeg.IsHorizontal || (lastSeg.IsDiagonal && firstEndpointIsWithinTargetBounds))
                        {
                            portBoundsYOffset = -textSize.Height;
                            shapePortAnchor = new PointF(lastSeg.EndPoint.X - symbolPosition.X, lastSeg.EndPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-(lastSeg.IsLeftDirected ? 0 : textSize.Width), -textSize.Height);
                            labelAnchorDirections = new AnchorDirections(lastSeg.IsLeftDirected ? AnchorDirection.Above : AnchorDirection.Below, AnchorDirection.Below);
                        }
                        else
                        {
                            portBoundsYOffset = -textSize.Height;
                            shapePortAnchor = new PointF(lastSeg.EndPoint.X - symbolPosition.X, lastSeg.EndPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(0, -(lastSeg.IsDescending ? 0 : textSize.Height));
                            labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, lastSeg.IsDescending ? AnchorDirection.Above : AnchorDirection.Below);
                        }

                        break;
                    }

                // First point again, but on the other side: horizontal or source-side diagonal
                // segments put the label's Top on the point, with its Left on it for a right-going
                // segment and its Right otherwise. Vertical segments and other diagonals put its
                // Right on the point, with its Top on it when ascending and its Bottom otherwise.
                case AttributeDisplayPort.LowerLeft:
                    {
                        if (firstSeg.IsHorizontal || (firstSeg.IsDiagonal && lastEndpointIsWithinSourceBounds))
                        {
                            portBoundsYOffset = 0;
                            shapePortAnchor = new PointF(firstSeg.StartPoint.X - symbolPosition.X, firstSeg.StartPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-(firstSeg.IsRightDirected ? 0 : textSize.Width), 0);
                            labelAnchorDirections = new AnchorDirections(firstSeg.IsRightDirected ? AnchorDirection.Above : AnchorDirection.Below, AnchorDirection.Above);
                        }
                        else
                        {
                            portBoundsYOffset = 0;
                            shapePortAnchor = new PointF(firstSeg.StartPoint.X - symbolPosition.X, firstSeg.StartPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-textSize.Width, -(firstSeg.IsAscending ? 0 : textSize.Height));
                            labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, firstSeg.IsAscending ? AnchorDirection.Center : AnchorDirection.Below);
                        }

                        break;
                    }

                // The label's Top sits on the middle segment's midpoint. It is centered for a
                // horizontal segment, its Right is on the point for an ascending diagonal, and its
                // Left otherwise. A vertical middle segment puts the label's Right on the
                // midpoint, centered vertically.
                case AttributeDisplayPort.BottomCenter2:
                    {
                        if (middleSeg.IsHorizontal || middleSeg.IsDiagonal)
                        {
                            float xOffset = middleSeg.IsHorizontal ? (textSize.Width / 2) : (middleSeg.IsAscending ? textSize.Width : 0);
                            portBoundsYOffset = 0;
                            shapePortAnchor = new PointF(middleSeg.MidPoint.X - symbolPosition.X, middleSeg.MidPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-xOffset, 0);
                            labelAnchorDirections = new AnchorDirections(middleSeg.IsHorizontal ? AnchorDirection.Center : (middleSeg.IsAscending ? AnchorDirection.Below : AnchorDirection.Above), AnchorDirection.Above);
                        }
                        else
                        {
                            portBoundsYOffset = -textSize.Height / 2;
                            shapePortAnchor = new PointF(middleSeg.MidPoint.X - symbolPosition.X, middleSeg.MidPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-textSize.Width, -textSize.Height / 2);
                            labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, AnchorDirection.Center);
                        }

                        break;
                    }

                // The label's Top sits on the line's last point, with its Left on it for a
                // left-going segment and its Right otherwise. Vertical segments and other
                // diagonals put its Right on the point, with its Top on it when descending and its
                // Bottom otherwise, and report the full height as Y shift.
                case AttributeDisplayPort.LowerRight:
                    {
                        if (lastSeg.IsHorizontal || (lastSeg.IsDiagonal && firstEndpointIsWithinTargetBounds))
                        {
                            portBoundsYOffset = 0;
                            shapePortAnchor = new PointF(lastSeg.EndPoint.X - symbolPosition.X, lastSeg.EndPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-(lastSeg.IsLeftDirected ? 0 : textSize.Width), 0);
                            labelAnchorDirections = new AnchorDirections(lastSeg.IsLeftDirected ? AnchorDirection.Above : AnchorDirection.Below, AnchorDirection.Above);
                        }
                        else
                        {
                            portBoundsYOffset = -textSize.Height;
                            shapePortAnchor = new PointF(lastSeg.EndPoint.X - symbolPosition.X, lastSeg.EndPoint.Y - symbolPosition.Y);
                            offsetFromShapePortAnchor = new PointF(-textSize.Width, -(lastSeg.IsDescending ? 0 : textSize.Height));
                            labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, lastSeg.IsDescending ? AnchorDirection.Above : AnchorDirection.Below);
                        }

                        break;
                    }

                // Only the size of the points' bounding box is used, not its location, so the
                // anchor is (width/2 + Offset.X, height/2 + Offset.Y) and the label is centered on
                // it. This is the only line port that applies Offset.
                case AttributeDisplayPort.Center:
                    {
                        portBoundsYOffset = 0;
                        shapePortAnchor = new PointF(symbolBounds.Size.Width / 2 + Offset.X, symbolBounds.Size.Height / 2 + Offset.Y);
                        offsetFromShapePortAnchor = new PointF(-textSize.Width / 2, -textSize.Height / 2);
                        labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Center);
                        break;
                    }

                // Side ports such as Left, Right, TopSource or None have no line placement.
                default:
                    modifiedText = string.Empty;
                    portBoundsYOffset = float.NaN;
                    return RectangleF.Empty;
            }

            // Location is anchor plus offset, relative to symbolPosition except in the Center
            // case.
            drawingBounds = new RectangleF(AddPointF(shapePortAnchor, offsetFromShapePortAnchor), textSize);
            return drawingBounds;
        }

        /// <summary>
        /// Lays out a label on a symbol port from symbolSize alone: each port fixes an anchor on
        /// the symbol's box and an offset placing the text box against it. Every port except Center
        /// then gets Offset added to both the box and the anchor, while Center builds Offset into
        /// its anchor. Example: RightBottom on a 200×100 symbol with 60×20 text and Offset (5, −3)
        /// gives box (145,77,60,20) and anchor (205,97).
        /// </summary>
        private RectangleF GetLabelBounds(SizeF symbolSize, Graphics g, Font font, out string modifiedText, out PointF shapePortAnchor, out AnchorDirections labelAnchorDirections)
        {
            if (g == null || font == null)
            {
                throw new ArgumentNullException();
            }

            SizeF textSize = SizeF.Empty;
            // Same sizing rules as the line overload: Symbol size if set, else text measured with
            // or without SizeLimit, then converted to LoMetric.
            if (this.Symbol != null)
            {
                textSize = GraphicUtility.ToPixel(this.Symbol.Size, GraphicUtility.RoundingType.Ceiling);
                modifiedText = string.Empty;
            }
            else
            {
                // Use sizelimit if specified (removes option to calc 'infinite' single line text width/height)
                if (!this.SizeLimit.IsEmpty && (this.SizeLimit.Width > 0 || this.SizeLimit.Height > 0))
                {
                    SizeF pixelSizeLimit = GraphicUtility.ToPixel(this.SizeLimit, GraphicUtility.RoundingType.Ceiling);
                    textSize = StringMeasurement.MeasureString(g, PlainText, font, pixelSizeLimit, out modifiedText);

                    // Ports commonly use their label bounds to calc their port-bounds, so they need to return
                    // pesky extra-width-for-whitespace to avoid clipping issues when grid display occurs
                    if (this.Port == AttributeDisplayPort.Center)
                    {
                        textSize.Width = pixelSizeLimit.Width > 0 ? pixelSizeLimit.Width : textSize.Width;
                        textSize.Height = pixelSizeLimit.Height > 0 ? pixelSizeLimit.Height : textSize.Height;
                    }
                }
                else
                {
                    textSize = StringMeasurement.MeasureString(g, PlainText, font);
                    modifiedText = PlainText;
                }
            }

            textSize.Width = GraphicUtility.ToLoMetric(textSize.Width, GraphicUtility.RoundingType.None);
            textSize.Height = GraphicUtility.ToLoMetric(textSize.Height, GraphicUtility.RoundingType.None);

            RectangleF boundingBox = RectangleF.Empty;
            var offsetFromShapePortAnchor = new PointF(0, 0);

            switch (Port)
            {
                // Left, LeftCenter and LeftBottom keep the label inside the symbol with its Left
                // edge on the left side, aligned to the top, the middle or the bottom.
                case AttributeDisplayPort.Left:
                    shapePortAnchor = new PointF(symbolSize.Width * TenPercentSymbolWidthOffsetFactorLeft, 0);
                    offsetFromShapePortAnchor = new PointF(0, 0);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, AnchorDirection.Above);
                    break;

                case AttributeDisplayPort.LeftCenter:
                    shapePortAnchor = new PointF(symbolSize.Width * TenPercentSymbolWidthOffsetFactorLeft, symbolSize.Height / 2);
                    offsetFromShapePortAnchor = new PointF(0, -textSize.Height / 2);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, AnchorDirection.Center);
                    break;

                case AttributeDisplayPort.LeftBottom:
                    shapePortAnchor = new PointF(symbolSize.Width * TenPercentSymbolWidthOffsetFactorLeft, symbolSize.Height);
                    offsetFromShapePortAnchor = new PointF(0, -textSize.Height);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, AnchorDirection.Below);
                    break;

                // TopSource, None and BottomSource center the label horizontally inside the
                // symbol, at its top, centre and bottom.
                case AttributeDisplayPort.TopSource:
                    shapePortAnchor = new PointF(symbolSize.Width / 2, 0);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width / 2, 0);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Above);
                    break;

                case AttributeDisplayPort.None:
                    shapePortAnchor = new PointF(symbolSize.Width / 2, symbolSize.Height / 2);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width / 2, -textSize.Height / 2);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Center);
                    break;

                case AttributeDisplayPort.BottomSource:
                    shapePortAnchor = new PointF(symbolSize.Width / 2, symbolSize.Height);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width / 2, -textSize.Height);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Below);
                    break;

                // Right, RightCenter and RightBottom mirror the left group: the label's Right edge
                // sits on the symbol's right side, still inside.
                case AttributeDisplayPort.Right:
                    shapePortAnchor = new PointF(symbolSize.Width * TenPercentSymbolWidthOffsetFactorRight, 0);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width, 0);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, AnchorDirection.Above);
                    break;

                case AttributeDisplayPort.RightCenter:
                    shapePortAnchor = new PointF(symbolSize.Width * TenPercentSymbolWidthOffsetFactorRight, symbolSize.Height / 2);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width, -textSize.Height / 2);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, AnchorDirection.Center);
                    break;

                case AttributeDisplayPort.RightBottom:
                    shapePortAnchor = new PointF(symbolSize.Width * TenPercentSymbolWidthOffsetFactorRight, symbolSize.Height);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width, -textSize.Height);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, AnchorDirection.Below);
                    break;

                // The ports from here to LowerRight place the label outside the box. UpperLeft,
                // LowerLeft, UpperRight and LowerRight sit diagonally outside their corner,
                // TopLeft2 and RightTop outside the left and right edge centres, and TopCenter2
                // and BottomCenter2 centered above and below.
                case AttributeDisplayPort.UpperLeft:
                    shapePortAnchor = new PointF(0, 0);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width, -textSize.Height);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, AnchorDirection.Below);
                    break;

                case AttributeDisplayPort.TopLeft2:
                    shapePortAnchor = new PointF(0, symbolSize.Height / 2);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width, -textSize.Height / 2);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, AnchorDirection.Center);
                    break;

                case AttributeDisplayPort.LowerLeft:
                    shapePortAnchor = new PointF(0, symbolSize.Height);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width, 0);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Below, AnchorDirection.Above);
                    break;

                case AttributeDisplayPort.TopCenter2:
                    shapePortAnchor = new PointF(symbolSize.Width / 2, 0);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width / 2, -textSize.Height);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Below);
                    break;

                case AttributeDisplayPort.BottomCenter2:
                    shapePortAnchor = new PointF(symbolSize.Width / 2, symbolSize.Height);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width / 2, 0);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Above);
                    break;

                case AttributeDisplayPort.UpperRight:
                    shapePortAnchor = new PointF(symbolSize.Width, 0);
                    offsetFromShapePortAnchor = new PointF(0, -textSize.Height);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, AnchorDirection.Below);
                    break;

                case AttributeDisplayPort.RightTop:
                    shapePortAnchor = new PointF(symbolSize.Width, symbolSize.Height / 2);
                    offsetFromShapePortAnchor = new PointF(0, -textSize.Height / 2);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, AnchorDirection.Center);
                    break;

                case AttributeDisplayPort.LowerRight:
                    shapePortAnchor = new PointF(symbolSize.Width, symbolSize.Height);
                    offsetFromShapePortAnchor = new PointF(0, 0);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Above, AnchorDirection.Above);
                    break;

                // USNW mode free placed.
                case AttributeDisplayPort.Center:
                    shapePortAnchor = new PointF(symbolSize.Width / 2 + Offset.X, symbolSize.Height / 2 + Offset.Y);
                    offsetFromShapePortAnchor = new PointF(-textSize.Width / 2, -textSize.Height / 2);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Center);

                    if (symbolSize.Width == 0 && symbolSize.Height == 0)
                    {
                        // "Drawing in grid" and "Free placed", so we adjust the point after calculating the offsetFromSymbolManipChange.
                        switch (Alignment)
                        {
                            // Moves the box half a width right, so its Left edge is on the anchor;
                            // the X anchor direction stays Center.
                            case AttributeDisplayAlignment.Left:
                                offsetFromShapePortAnchor.X = offsetFromShapePortAnchor.X + (textSize.Width / 2);
                                labelAnchorDirections.X = AnchorDirection.Center;
                                break;

                            // Moves the box half a width left, so its Right edge is on the anchor.
                            case AttributeDisplayAlignment.Right:
                                offsetFromShapePortAnchor.X = offsetFromShapePortAnchor.X - (textSize.Width / 2);
                                labelAnchorDirections.X = AnchorDirection.Center;
                                break;
                        }
                    }

                    break;

                // Any other port keeps a zero anchor and offset. The box is still rebuilt below
                // from textSize at the origin, so the result is not empty, but the text to draw is
                // reported as empty.
                default:
                    modifiedText = string.Empty;
                    boundingBox = RectangleF.Empty;
                    shapePortAnchor = new PointF(0, 0);
                    offsetFromShapePortAnchor = new PointF(0, 0);
                    labelAnchorDirections = new AnchorDirections(AnchorDirection.Center, AnchorDirection.Center);
                    break;
            }

            boundingBox = new RectangleF(AddPointF(shapePortAnchor, offsetFromShapePortAnchor), textSize);

            // Center is left out because its anchor already contains Offset, and ports that
            // reached the default case get no Offset.
            switch (Port)
            {
                // Symbol ports get Offset applied on top of their USWN postitions.
                case AttributeDisplayPort.Left:
                case AttributeDisplayPort.LeftCenter:
                case AttributeDisplayPort.LeftBottom:
                case AttributeDisplayPort.TopSource:
                case AttributeDisplayPort.None:
                case AttributeDisplayPort.BottomSource:
                case AttributeDisplayPort.Right:
                case AttributeDisplayPort.RightCenter:
                case AttributeDisplayPort.RightBottom:
                case AttributeDisplayPort.UpperLeft:
                case AttributeDisplayPort.TopLeft2:
                case AttributeDisplayPort.LowerLeft:
                case AttributeDisplayPort.TopCenter2:
                case AttributeDisplayPort.BottomCenter2:
                case AttributeDisplayPort.UpperRight:
                case AttributeDisplayPort.RightTop:
                case AttributeDisplayPort.LowerRight:
                    boundingBox.X += Offset.X;
                    boundingBox.Y += Offset.Y;
                    shapePortAnchor.X += Offset.X;
                    shapePortAnchor.Y += Offset.Y;
                    break;
            }

            return boundingBox;
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Handlers are invoked synchronously on the calling thread. The setter returns after
            // all handlers have run.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// One polyline step. The direction predicates compare raw coordinates: ascending means Y
        /// grows from start to end, and left-directed means X shrinks. A segment is exactly one of
        /// horizontal, vertical or diagonal unless its two points coincide, which GetLineSegments
        /// never produces.
        /// </summary>
        internal struct LineSegment
        {
            internal PointF EndPoint;

            internal PointF StartPoint;

            // Returns the bounds this line segment encloses. Useful for span checks.
            internal RectangleF Bounds
            {
                get
                {
                    var left = StartPoint.X < EndPoint.X ? StartPoint.X : EndPoint.X;
                    var top = StartPoint.Y < EndPoint.Y ? StartPoint.Y : EndPoint.Y;
                    var width = Math.Abs(EndPoint.X - StartPoint.X);
                    var height = Math.Abs(EndPoint.Y - StartPoint.Y);
                    return new RectangleF(left, top, width, height);
                }
            }

            internal bool IsAscending
            {
                get
                {
                    return StartPoint.Y < EndPoint.Y;
                }
            }

            internal bool IsDescending
            {
                get
                {
                    return StartPoint.Y > EndPoint.Y;
                }
            }

            internal bool IsDiagonal
            {
                get
                {
                    // Not horizontal, not vertical, not point.
                    return StartPoint.X != EndPoint.X && StartPoint.Y != EndPoint.Y;
                }
            }

            internal bool IsHorizontal
            {
                get
                {
                    return StartPoint.Y == EndPoint.Y;
                }
            }

            internal bool IsLeftDirected
            {
                get
                {
                    return StartPoint.X > EndPoint.X;
                }
            }

            internal bool IsRightDirected
            {
                get
                {
                    return StartPoint.X < EndPoint.X;
                }
            }

            internal bool IsVertical
            {
                get
                {
                    return StartPoint.X == EndPoint.X;
                }
            }

            internal float Length
            {
                get
                {
                    // Thanks to the Pythagorean theorem.
                    return (float)Math.Sqrt(Math.Pow((double)(StartPoint.X - EndPoint.X), 2) + Math.Pow((double)(StartPoint.Y - EndPoint.Y), 2));
                }
            }

            /// <summary>
            /// Example: (0,0)-(10,4) gives (5,2).
            /// </summary>
            internal PointF MidPoint
            {
                get
                {
                    // Start point plus half its distance to end point.
                    return new PointF(
                        StartPoint.X + ((EndPoint.X - StartPoint.X) / 2),
                        StartPoint.Y + ((EndPoint.Y - StartPoint.Y) / 2));
                }
            }
        }

        /// <summary>
        /// Per-axis side of the label box that rests on its anchor, chosen by the layout methods
        /// and read by FindTranslation. It is a mutable class, so the free-placed Center case can
        /// change X after construction, and all holders of a reference share one instance.
        /// </summary>
        protected class AnchorDirections
        {
            public AnchorDirections(AnchorDirection x, AnchorDirection y)
            {
                X = x;
                Y = y;
            }

            public AnchorDirection X { get; set; }

            public AnchorDirection Y { get; set; }
        }

        /// <summary>
        /// Values are fixed at −1 and 1, with Center implicitly 0 between them.
        /// </summary>
        protected enum AnchorDirection
        {
            /// <summary>Below a given anchor side.</summary>
            Below = -1,

            Center,

            /// <summary>Above a given anchor side.</summary>
            Above = 1
        }
    }
}
