/*
 * Named symbol type built from a shape type, an attribute symbol, or explicit values. On creation
 * it gets a renderer from the canvas, parses the geometry into shapes, and merges its default pens
 * and brushes with the canvas defaults. If the renderer reports a geometry error, construction
 * throws InvalidGeometryException. DrawSymbol fills gaps in a TypedSymbol's pens and brushes from
 * the type defaults, then renders an optional shadow before the symbol itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Canvas.Base
{
    [DebuggerDisplay("Name = {Name}")]
    public class SymbolType : ISymbolType
    {
        #region Explicit Interface Methods

        #region ISymbolType Member

        public IEnumerable<BrushInfo> DefaultBrushes => _defaultBrushes;

        public IEnumerable<PenInfo> DefaultPens => _defaultPens;

        public SizeF DefaultSize => _defaultSize;

        public string Geometry { get; private set; }

        public string Name => _name;

        #endregion

        #endregion

        #region Static Methods

        /// <summary>
        /// Walks the brushes by position. An empty brush takes the default at that position. A
        /// brush without a color keeps its type and hatch but takes that default's color, or White
        /// if there is none. The first empty brush with no default left stops the walk and drops
        /// the rest. Example: [Red, Empty, hatch with no color] with defaults [A,B,C] becomes [Red,
        /// B, hatch with C's color].
        /// </summary>
        private static BrushInfo[] SanitizeBrushes(BrushInfo[] brushes, List<BrushInfo> defaultBrushes)
        {
            if (brushes == null)
            {
                throw new ArgumentNullException();
            }

            var sanitizedBrushes = new List<BrushInfo>();
            foreach (var brush in brushes)
            {
                if (brush.IsEmpty)
                {
                    if (defaultBrushes == null || defaultBrushes.Count <= sanitizedBrushes.Count)
                    {
                        break;
                    }

                    sanitizedBrushes.Add(defaultBrushes[sanitizedBrushes.Count]);
                }
                else if (brush.Color.IsEmpty)
                {
                    var defaultColor = (defaultBrushes == null || defaultBrushes.Count <= sanitizedBrushes.Count) ?
                        Color.White : defaultBrushes[sanitizedBrushes.Count].Color;
                    sanitizedBrushes.Add(
                        new BrushInfo(brush.Type, brush.Hatch, defaultColor));
                }
                else
                {
                    sanitizedBrushes.Add(brush);
                }
            }

            // With no defaults list at all, an empty result becomes one brush with every value
            // null. DrawSymbol always passes a list, so there an empty input yields an empty
            // array.
            if (sanitizedBrushes.Count == 0 && defaultBrushes == null)
            {
                sanitizedBrushes.Add(new BrushInfo(null, null, null));
            }

            return sanitizedBrushes.ToArray();
        }
        /// <summary>
        /// Same rules as SanitizeBrushes, with Black instead of White as the color used when no
        /// default exists at a position.
        /// </summary>
        private static PenInfo[] SanitizePens(PenInfo[] pens, List<PenInfo> defaultPens)
        {
            if (pens == null)
            {
                throw new ArgumentNullException();
            }

            var sanitizedPens = new List<PenInfo>();
            foreach (var pen in pens)
            {
                if (pen.IsEmpty)
                {
                    if (defaultPens == null || defaultPens.Count <= sanitizedPens.Count)
                    {
                        break;
                    }

                    sanitizedPens.Add(defaultPens[sanitizedPens.Count]);
                }
                else if (pen.Color.IsEmpty)
                {
                    var defaultColor = (defaultPens == null || defaultPens.Count <= sanitizedPens.Count) ?
                        Color.Black : defaultPens[sanitizedPens.Count].Color;
                    sanitizedPens.Add(
                        new PenInfo(pen.Style, pen.Width, defaultColor));
                }
                else
                {
                    sanitizedPens.Add(pen);
                }
            }

            if (sanitizedPens.Count == 0 && defaultPens == null)
            {
                sanitizedPens.Add(new PenInfo(null, null, null));
            }

            return sanitizedPens.ToArray();
        }
        #endregion

        #region Methods

        /// <summary>
        /// The shadow is drawn first, offset by 10 in X and Y, with three shadow-colored brushes
        /// and three width-1 pens, and true as the last argument. The symbol is then drawn over it
        /// at its own rectangle with its sanitized pens and brushes.
        /// </summary>
        internal void DrawSymbol(TypedSymbol symbol)
        {
            #region Body

            var position = symbol.Position;
            var size = symbol.Size;
            // The defaults are turned into lists so the sanitizers can index them by position.
            var pens = SanitizePens(symbol.Pens, ((IEnumerable<PenInfo>)DefaultPens).ToList());
            var brushes = SanitizeBrushes(symbol.Brushes, ((IEnumerable<BrushInfo>)DefaultBrushes).ToList());

            if (symbol.HasShadow)
            {
                _shapeTypeRenderer.Draw(
                    symbol,
                    new RectangleF(new PointF(position.X + 10, position.Y + 10), size),
                    symbol.IsActive,
                    new BrushInfo[] { new BrushInfo(null, null, CanvasBase.ShadowBrush.Color), new BrushInfo(null, null, CanvasBase.ShadowBrush.Color), new BrushInfo(null, null, CanvasBase.ShadowBrush.Color) },
                    new PenInfo[] { new PenInfo(null, 1, CanvasBase.ShadowPen.Color), new PenInfo(null, 1, CanvasBase.ShadowPen.Color), new PenInfo(null, 1, CanvasBase.ShadowPen.Color) },
                    true);
            }

            _shapeTypeRenderer.Draw(symbol, new RectangleF(position, size), symbol.IsActive, brushes, pens, false);

            #endregion
        }

        /// <summary>
        /// A null name throws. A null geometry becomes empty. The renderer must exist before
        /// CreateShapesFromGeometry runs. A null defaultPens or defaultBrushes throws from the LINQ
        /// ToArray call.
        /// </summary>
        private void Initialize(string name, string geometry, SizeF defaultSize, IEnumerable<PenInfo> defaultPens, IEnumerable<BrushInfo> defaultBrushes)
        {
            #region Require

            if (name == null)
            {
                throw new ArgumentNullException();
            }

            #endregion

            _name = name;
            Geometry = geometry ?? string.Empty;
            _defaultSize = defaultSize;

            _shapeTypeRenderer = _canvas.CreateShapeTypeRenderer(Name);

            _defaultPens = PenInfoTriple.Merge(defaultPens.ToArray(), _canvas.GetDefaultPens());
            _defaultBrushes = BrushInfoTriple.Merge(defaultBrushes.ToArray(), _canvas.GetDefaultBrushs());

            var errorMessageForGeometryCommands = _shapeTypeRenderer.CreateShapesFromGeometry(Geometry);
            // A non-empty error message aborts construction, so a SymbolType never exists with
            // geometry the renderer rejected.
            if (!string.IsNullOrEmpty(errorMessageForGeometryCommands))
            {
                throw new InvalidGeometryException(errorMessageForGeometryCommands);
            }
        }
        #endregion

        #region Constructors and Destructors

        internal SymbolType(CanvasBase canvas, IShapeType shapeType)
        {
            #region Require

            if (shapeType == null)
            {
                throw new ArgumentNullException();
            }

            #endregion

            // _canvas must be set before Initialize, because Initialize asks the canvas for the
            // renderer and its default pens and brushes.
            _canvas = canvas;
            Initialize(shapeType.Name, shapeType.Geometry, shapeType.DefaultSize, shapeType.DefaultPens, shapeType.DefaultBrushes);
        }
        internal SymbolType(CanvasBase canvas, IAttributeSymbol attributeSymbolType)
        {
            #region Require

            if (attributeSymbolType == null)
            {
                throw new ArgumentNullException();
            }

            #endregion

            _canvas = canvas;
            // The prefix separates attribute symbol types from shape types that share a name in
            // the canvas's SymbolTypes dictionary.
            Initialize("##ATS##_" + attributeSymbolType.Name, attributeSymbolType.Geometry, attributeSymbolType.DefaultSize, attributeSymbolType.DefaultPens, attributeSymbolType.DefaultBrushes);
        }
        internal SymbolType(CanvasBase canvas, string name, string geometry, SizeF defaultSize, IEnumerable<PenInfo> defaultPens, IEnumerable<BrushInfo> defaultBrushes)
        {
            _canvas = canvas;
            Initialize(name, geometry, defaultSize, defaultPens, defaultBrushes);
        }

        #endregion

        #region Fields

        private CanvasBase _canvas;
        private BrushInfoTriple _defaultBrushes;
        private PenInfoTriple _defaultPens;
        private SizeF _defaultSize;
        private string _name;
        private ShapeTypeRenderer _shapeTypeRenderer;

        #endregion
    }
}
