/*
 * Abstract drawing surface that holds symbols, registers symbol types by name, and supplies
 * canvas-wide default pens and brushes plus shared inactive and shadow styles. Subclasses supply
 * the output format: content type, image saving, link cleanup, and the factories for primitive
 * symbols, labels and shape elements. CreateSymbolType stores a SymbolType in SymbolTypes.
 * CreateSymbol later looks that type up by name, builds a TypedSymbol and indexes it in
 * SymbolsByType. Bounds is a cached value computed from symbol positions, sizes and label size
 * estimates, and InvalidateBounds marks it for recomputation. DrawSymbolWithLabels draws one
 * symbol, then lays out its labels per display port in two passes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Canvas.Base
{
    public abstract class CanvasBase : ICanvas
    {
        public CanvasBase()
        {
            // Keyed by symbol type name and kept sorted with the default string comparer, so
            // enumerating it gives a stable name order.
            SymbolsByType = new SortedDictionary<string, List<TypedSymbol>>();
            _symbols = new List<SymbolBase>();
            SymbolTypes = new Dictionary<string, ISymbolType>();

            // These get-only defaults can only be set here, so every canvas starts with a zero
            // origin and zero default size.
            DefaultOriginX = 0;
            _defaultOriginY = 0;
            DefaultWidth = 0;
            DefaultHeight = 0;

            // Canvas-wide fallback styles for the three slots: outer, inner and text.
            // SymbolType.Initialize merges a type's own defaults with these through
            // PenInfoTriple.Merge and BrushInfoTriple.Merge.
            _defaultBrushInfos.SetSolidColor((int)BrushIndex.OuterBackground, Color.LightGray);
            _defaultBrushInfos.SetSolidColor((int)BrushIndex.InnerBackground, Color.LightGray);
            _defaultBrushInfos.SetSolidColor((int)BrushIndex.Text, Color.LightGray);
            _defaultPenInfos.SetColor((int)PenIndex.OuterLine, Color.DarkGray);
            _defaultPenInfos.SetColor((int)PenIndex.InnerLine, Color.DarkGray);
            _defaultPenInfos.SetColor((int)PenIndex.Text, Color.DarkGray);
            _defaultPenInfos.SetWidth((int)PenIndex.OuterLine, 1);
            _defaultPenInfos.SetWidth((int)PenIndex.InnerLine, 1);
            _defaultPenInfos.SetWidth((int)PenIndex.Text, 1);

            #region NextId

            // Starts at 1 because NextId hands out the current value before incrementing it.
            _nextId = 1;

            #endregion
        }

        #region Events

        #region Explicit Interface Events

        #region ICanvas Member

        public abstract string ContentType { get; }
        public abstract bool HasBinaryResult { get; }
        #endregion

        #endregion

        #endregion

        #region Public Properties

        public BrushInfo Background { get; set; }
        /// <summary>
        /// The getter recomputes only after InvalidateBounds. The setter stores the value and marks
        /// it valid, so an explicitly set rectangle is kept until the next invalidation.
        /// </summary>
        public RectangleF Bounds
        {
            get
            {
                if (!_isBoundsValid)
                {
                    _bounds = CalculateBounds();
                    _isBoundsValid = true;
                }
                return _bounds;
            }
            set { _bounds = value; _isBoundsValid = true; }
        }
        public IEnumerable<ISymbol> Symbols => _symbols;

        public Dictionary<string, ISymbolType> SymbolTypes { get; }

        #endregion

        #region Internal Properties

        internal float DefaultHeight { get; }
        internal float DefaultOriginX { get; }
        internal float DefaultOriginY => _defaultOriginY;

        internal float DefaultWidth { get; }

        /// <summary>
        /// Every read consumes an id. The first read returns 1, the next returns 2, and so on, so
        /// the property must be read only when a new id is really needed.
        /// </summary>
        internal int NextId => _nextId++;
        #endregion

        #region Protected Properties

        /// <summary>
        /// Only symbols created through CreateSymbol are indexed here. Symbols added by other means
        /// appear only in _symbols.
        /// </summary>
        protected SortedDictionary<string, List<TypedSymbol>> SymbolsByType { get; }

        #endregion

        #region Explicit Interface Methods

        #region ICanvas Member

        /// <summary>
        /// Returns null when the name is not registered or the registered type is not a SymbolType.
        /// Otherwise it copies pens and brushes into new arrays, treating null as an empty array,
        /// and records the symbol by its type name.
        /// </summary>
        public ISymbol CreateSymbol(string symbolTypeName, PointF position, SizeF size, IEnumerable<PenInfo> pens, IEnumerable<BrushInfo> brushes)
        {
            TypedSymbol symbol = null;
            SymbolType symbolType = null;
            if (SymbolTypes.ContainsKey(symbolTypeName))
            {
                symbolType = SymbolTypes[symbolTypeName] as SymbolType;
            }

            if (symbolType != null)
            {
                symbol = new TypedSymbol(this, symbolType, position, size, true);
                symbol.Pens = new List<PenInfo>(pens ?? new PenInfo[] { }).ToArray();
                symbol.Brushes = new List<BrushInfo>(brushes ?? new BrushInfo[] { }).ToArray();

                RememberTypedSymbol(symbol);
            }

            return symbol;
        }
        public abstract ISymbol CreateImage(PointF position, SizeF size, Image image, int zIndex, bool addToCanvas = true);

        public abstract ISymbol CreateLines(PointF[] points, PenInfo pen, ArrowheadInfo? startArrow, ArrowheadInfo? endArrow, string cxnShapeId);

        public abstract ISymbol CreatePolygon(PointF[] points, PenInfo pen, BrushInfo brush);

        public abstract ISymbol CreateRectangle(PointF position, SizeF size, SizeF curvatureSize, PenInfo pen, BrushInfo brush);

        /// <summary>
        /// Registration replaces any earlier type with the same name. If the SymbolType constructor
        /// throws, for example on invalid geometry, SymbolTypes is left unchanged.
        /// </summary>
        public ISymbolType CreateSymbolType(IShapeType shapeType)
        {
            var symbolType = new SymbolType(this, shapeType);
            SymbolTypes[symbolType.Name] = symbolType;

            return symbolType;
        }
        /// <summary>
        /// Attribute symbol types are stored under the prefixed name that SymbolType builds, so
        /// they sit in the same dictionary as shape types under a separate key.
        /// </summary>
        public ISymbolType CreateSymbolType(IAttributeSymbol attributeSymbolType)
        {
            var symbolType = new SymbolType(this, attributeSymbolType);
            SymbolTypes[symbolType.Name] = symbolType;

            return symbolType;
        }

        public abstract string RemoveInvalidLinks(string renderedDiagram, Predicate<string> isValidOriginKey);
        /// <summary>
        /// Convenience overload that passes false for both mode flags and no reference diagram.
        /// </summary>
        public void SaveImage(Stream stream, float scaling, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction)
        {
            SaveImage(stream, scaling, clipBounds, symbolSavingAction, false, false);
        }
        public abstract void SaveImage(Stream stream, float scaling, RectangleF clipBounds, Action<SymbolSavingArgs> symbolSavingAction, bool noAssignmentSymbol, bool isInEditingMode, IDiagram referenceDiagram = null);

        /// <summary>
        /// Reorders _symbols in place, which also changes the order in which Symbols enumerates.
        /// List.Sort does not keep the order of elements that compare equal.
        /// </summary>
        public void SortSymbols(Comparison<ISymbol> comparison)
        {
            _symbols.Sort(comparison);
        }

        #endregion

        #endregion

        #region Methods

        internal void AddSymbol(SymbolBase symbol)
        {
            _symbols.Add(symbol);
        }

        /// <summary>
        /// Virtual so a subclass can return its own renderer. SymbolType calls this once per type,
        /// during initialization.
        /// </summary>
        internal virtual ShapeTypeRenderer CreateShapeTypeRenderer(string symbolName)
        {
            return new ShapeTypeRenderer(this, symbolName);
        }

        /// <summary>
        /// Pass one grows a rectangle per display port by feeding each label the bounds accumulated
        /// from earlier labels on the same port. Pass two draws every label with its port's final
        /// bounds and a running per-port distance passed by ref, so labels sharing a port are
        /// stacked apart.
        /// </summary>
        internal void DrawSymbolWithLabels(SymbolBase symbol, Graphics measuringG, RectangleF clipBounds)
        {
            #region Body

            symbol.DrawSymbol();

            var adjacentSymbolAbsouluteMetricBounds = RectangleF.Empty;
            var adjacentSymbolAbsoluteOoriginalAxesMetricBounds = RectangleF.Empty;
            var isAdjacentSymbolBoundsDetermined = false;
            // Every lines symbol takes the lines-specific layout overload, whatever the Try call
            // returns. Other symbols keep RectangleF.Empty for both adjacent bounds.
            if (symbol is LinesSymbolBase linesSymbol)
            {
                isAdjacentSymbolBoundsDetermined = true;
                linesSymbol.TryDetermineAdjacentSymbolBounds(out adjacentSymbolAbsouluteMetricBounds, out adjacentSymbolAbsoluteOoriginalAxesMetricBounds);
            }

            var displayPortBounds = new SortedDictionary<AttributeDisplayPort, RectangleF>();
            foreach (LabelBase label in symbol.LabelList)
            {
                // The first label on a port starts from an empty rectangle.
                var portBounds = displayPortBounds.ContainsKey(label.Port) ? displayPortBounds[label.Port] : RectangleF.Empty;
                if (isAdjacentSymbolBoundsDetermined)
                {
                    displayPortBounds[label.Port] = label.GetAdjustedPortBounds(portBounds, symbol.Position, symbol.Points, adjacentSymbolAbsouluteMetricBounds, adjacentSymbolAbsoluteOoriginalAxesMetricBounds, measuringG);
                }
                else
                {
                    displayPortBounds[label.Port] = label.GetAdjustedPortBounds(portBounds, symbol.Size, measuringG);
                }
            }

            var distanceFromEdgeOfSymbolToEdgeOfLabel = new SortedDictionary<AttributeDisplayPort, float>();
            foreach (LabelBase label in symbol.LabelList)
            {
                // Pass one has already set an entry for every port, so this empty fallback only
                // guards the lookup.
                if (!displayPortBounds.TryGetValue(label.Port, out var portBounds))
                {
                    portBounds = RectangleF.Empty;
                }

                if (!distanceFromEdgeOfSymbolToEdgeOfLabel.TryGetValue(label.Port, out var currentDistance))
                {
                    currentDistance = 0f;
                }

                label.Draw(symbol, adjacentSymbolAbsouluteMetricBounds, adjacentSymbolAbsoluteOoriginalAxesMetricBounds, measuringG, portBounds, ref currentDistance, clipBounds);
                // Stores the distance this label advanced, so the next label on the same port
                // starts beyond it.
                distanceFromEdgeOfSymbolToEdgeOfLabel[label.Port] = currentDistance;
            }

            #endregion
        }

        internal BrushInfo GetDefaultBrush(int index) => _defaultBrushInfos[index];
        internal BrushInfoTriple GetDefaultBrushs() => _defaultBrushInfos;
        internal PenInfo GetDefaultPen(int index) => _defaultPenInfos[index];
        internal PenInfoTriple GetDefaultPens() => _defaultPenInfos;

        /// <summary>
        /// Multiplies the measured height of "Q" by the family's ascent share of ascent plus
        /// descent. For example, ascent 1800 and descent 450 give 0.8, so a 20 px measured height
        /// yields a 16 px offset. Either argument being null throws ArgumentNullException.
        /// </summary>
        internal static float GetPixelBaselineOffset(Graphics measuringGraphics, Font font)
        {
            #region Require

            if (measuringGraphics == null || font == null)
            {
                throw new ArgumentNullException();
            }

            #endregion

            var fontCellBaselineFraction = (float)font.FontFamily.GetCellAscent(font.Style) /
                    ((float)font.FontFamily.GetCellAscent(font.Style) + (float)font.FontFamily.GetCellDescent(font.Style));
            var pixelBaselineOffset = measuringGraphics.MeasureString("Q", font).Height * fontCellBaselineFraction;
            return pixelBaselineOffset;
        }

        /// <summary>
        /// Only position, size and label changes on a SymbolBase sender invalidate the cached
        /// bounds. Any other property change leaves the cache as it is.
        /// </summary>
        internal void HandleSymbolPropertyChangedEvent(object sender, PropertyChangedEventArgs e)
        {
            if (sender is SymbolBase)
            {
                if (e.PropertyName == "Position" || e.PropertyName == "Size" || e.PropertyName == "Labels")
                {
                    InvalidateBounds();
                }
            }
        }
        internal void InvalidateBounds()
        {
            _isBoundsValid = false;
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// Static styles shared by every canvas. Each array repeats the same instance three times,
        /// one per slot of a pen or brush triple.
        /// </summary>
        internal static BrushInfo InActiveBrush = new BrushInfo(null, null, Color.White);
        internal static BrushInfo[] InActiveBrushes = new BrushInfo[] { InActiveBrush, InActiveBrush, InActiveBrush };
        internal static PenInfo InActivePen = new PenInfo(DashStyle.Dash, null, Color.Silver);
        internal static PenInfo[] InActivePens = new PenInfo[] { InActivePen, InActivePen, InActivePen };
        internal static BrushInfo ShadowBrush = new BrushInfo(null, null, Color.DarkGray);
        internal static BrushInfo[] ShadowBrushes = new BrushInfo[] { ShadowBrush, ShadowBrush, ShadowBrush };
        /// <summary>
        /// Matches the literal 10 that SymbolType.DrawSymbol adds to X and Y when it draws a
        /// shadow.
        /// </summary>
        internal const float ShadowLoMetricOffset = 10.0f;
        internal static PenInfo ShadowPen = new PenInfo(null, 0, Color.DarkGray);
        internal static PenInfo[] ShadowPens = new PenInfo[] { ShadowPen, ShadowPen, ShadowPen };

        #endregion

        #region Fields

        private BrushInfoTriple _defaultBrushInfos = new BrushInfoTriple();
        private PenInfoTriple _defaultPenInfos = new PenInfoTriple();
        /// <summary>
        /// The list order is the order in which Symbols enumerates. SortSymbols changes it, and
        /// AddSymbol appends to it.
        /// </summary>
        protected internal List<SymbolBase> _symbols;
        private RectangleF _bounds;
        private float _defaultOriginY;
        private bool _isBoundsValid;
        private int _nextId;

        #endregion

        #region Private Methods

        /// <summary>
        /// The origin stays at (0,0). Width and height are the largest right and bottom edges over
        /// all symbols and labels, with 20 added to the height. For example, one label-less symbol
        /// at (100,50) with size (200,80) gives width 300 and height 150.
        /// </summary>
        private RectangleF CalculateBounds()
        {
            var canvasBounds = RectangleF.Empty;

            if (_symbols == null || _symbols.Count == 0)
            {
                return canvasBounds;
            }

            var symbolBounds = new List<RectangleF>();
            foreach (var symbol in _symbols)
            {
                symbolBounds.Add(new RectangleF(symbol.Position, symbol.Size));
                foreach (var label in symbol.Labels.OfType<LabelBase>())
                {
                    var size = label.EstimateSize();
                    // For ports above zero and below SymbolBoundingBoxOffset, the label rectangle
                    // is widened by the symbol's own size. Other ports count only the label's
                    // estimated size at the symbol position plus the label offset.
                    if (label.Port > 0 && label.Port < AttributeDisplayPort.SymbolBoundingBoxOffset)
                    {
                        symbolBounds.Add(new RectangleF(symbol.Position.X + label.Offset.X, symbol.Position.Y + label.Offset.Y,
                            size.Width + symbol.Size.Width, size.Height + symbol.Size.Height));
                    }
                    else
                    {
                        symbolBounds.Add(new RectangleF(symbol.Position.X + label.Offset.X, symbol.Position.Y + label.Offset.Y,
                            size.Width, size.Height));
                    }
                }
            }

            canvasBounds.Width = symbolBounds.Max(r => r.Left + r.Width);
            canvasBounds.Height = symbolBounds.Max(r => r.Top + r.Height + 20);

            return canvasBounds;
        }
        /// <summary>
        /// Creates the list for a type name on first use, then appends. Adding the same symbol
        /// twice would list it twice.
        /// </summary>
        private void RememberTypedSymbol(TypedSymbol symbol)
        {
            if (!SymbolsByType.ContainsKey(symbol.Type))
            {
                SymbolsByType[symbol.Type] = new List<TypedSymbol>();
            }
            SymbolsByType[symbol.Type].Add(symbol);
        }

        #endregion

        #region Internal Methods

        internal abstract LabelBase CreateLabel();

        internal abstract ShapeElementBase CreateShapeEllipseElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY);

        internal abstract ShapeElementBase CreateShapeLineElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY);

        internal abstract ShapeElementBase CreateShapePathElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY);

        internal abstract ShapeElementBase CreateShapePolygonElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY);

        internal abstract ShapeElementBase CreateShapePolylineElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY);

        internal abstract ShapeElementBase CreateShapeRectangleElement(string geometryDefinition, float positionX, float positionY, float tailX, float tailY);

        #endregion
    }
}
