/*
 * Turns a geometry string made of angle-bracketed tags into a list of canvas shape elements, then
 * draws them with brush and pen settings merged from the caller and from defaults.
 * CreateShapesFromGeometry stores the string and passes it to ParseGeometry. ParseGeometry asks
 * the canvas to build one element for each recognised tag, and the results fill ShapeElements.
 * Draw merges the caller's brushes and pens with the defaults read from the canvas at
 * construction, and passes them to each element in list order. The default origin and size are
 * read at parse time, so set them before calling CreateShapesFromGeometry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

using Evvitor.Base.Canvas.Utilities;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;

namespace Evvitor.Base.Canvas.Base
{
    [Serializable]
    internal class ShapeTypeRenderer
    {
        #region Variables
        /// <summary>
        /// The canvas builds every shape element and supplies the default brushes and pens.
        /// </summary>
        private CanvasBase _canvas;
        /// <summary>
        /// Replaced in the constructor by the canvas defaults. Merge in PrepareMarkupParameters and
        /// StandardFillColor read it.
        /// </summary>
        private BrushInfoTriple _defaultBrushInfos = new BrushInfoTriple();
        private float _defaultOriginY;
        /// <summary>
        /// Replaced in the constructor by the canvas defaults. Merge and
        /// StandardLineColor/StandardPenWidth read it.
        /// </summary>
        private PenInfoTriple _defaultPenInfos = new PenInfoTriple();
        /// <summary>
        /// Holds the last string given to CreateShapesFromGeometry, with null stored as empty.
        /// </summary>
        private string _geometry = string.Empty;
        #endregion Variables

        #region Construction
        internal ShapeTypeRenderer(CanvasBase canvas, string symbolName)
        {
            _canvas = canvas;

            Name = symbolName;
            DefaultOriginX = 0;
            _defaultOriginY = 0;
            DefaultWidth = 0;
            DefaultHeight = 0;
            _defaultBrushInfos = new BrushInfoTriple(canvas.GetDefaultBrushs());
            _defaultPenInfos = new PenInfoTriple(canvas.GetDefaultPens());
            ShapeElements = new List<ShapeElementBase>();
        }
        #endregion Construction

        #region Properties
        /// <summary>
        /// Only CreateShapesFromGeometry fills this list, and it clears the list first. Draw walks
        /// it in order, which is the order of the tags in the geometry.
        /// </summary>
        public List<ShapeElementBase> ShapeElements { get; }

        internal float DefaultHeight { get; set; }

        internal float DefaultOriginX { get; set; }

        internal float DefaultOriginY
        {
            get => _defaultOriginY;

            set => _defaultOriginY = value;
        }

        internal float DefaultWidth { get; set; }

        /// <summary>
        /// Browsable(false) keeps this read-only value out of property grids.
        /// </summary>
        [Browsable(false)]
        internal string Geometry => _geometry;

        internal string Name { get; }
        #endregion Properties

        /// <summary>
        /// Returns null on success, or the exception message on failure. The list is cleared first
        /// and AddRange only runs after the whole parse returns, so one bad tag leaves
        /// ShapeElements empty rather than partly filled. Null input becomes an empty string, which
        /// yields no elements and a null result.
        /// </summary>
        public string CreateShapesFromGeometry(string geometry)
        {
            ShapeElements.Clear();

            _geometry = geometry ?? string.Empty;

            try
            {
                ShapeElements.AddRange(ParseGeometry(Geometry, DefaultOriginX, DefaultOriginY, DefaultWidth, DefaultHeight));
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        #region Drawing
        /// <summary>
        /// Every element gets the same bounds, shadow flag and merged triples. Any per-element
        /// differences come from the elements themselves.
        /// </summary>
        internal virtual void Draw(TypedSymbol symbol, RectangleF shapeDimension, bool isActive, BrushInfo[] brushInfos, PenInfo[] penInfos, bool isShadow)
        {
            PrepareMarkupParameters(true, brushInfos, penInfos, out BrushInfoTriple mergedBrushInfoTriple, out PenInfoTriple mergedPenInfoTriple);
            foreach (ShapeElementBase currentShapeElement in ShapeElements)
            {
                currentShapeElement.Draw(shapeDimension, mergedBrushInfoTriple, mergedPenInfoTriple, isShadow, symbol);
            }
        }
        #endregion Drawing

        #region Markup Parameters
        /// <summary>
        /// Reads the canvas defaults captured at construction, not the merged values used while
        /// drawing.
        /// </summary>
        internal Color StandardFillColor(int index)
        {
            return _defaultBrushInfos[index].Color;
        }

        internal Color StandardLineColor(int index)
        {
            return _defaultPenInfos[index].Color;
        }

        internal float StandardPenWidth(int index)
        {
            return _defaultPenInfos[index].Width;
        }
        #endregion Markup Parameters

        #region Internal Functions
        /// <summary>
        /// Builds one element per tag. The first unrecognised tag throws, which discards any
        /// elements already built.
        /// </summary>
        private List<ShapeElementBase> ParseGeometry(string geometry, float defaultOriginX, float defaultOriginY, float defaultWidth, float defaultHeight)
        {
            var shapeElements = new List<ShapeElementBase>();
            string[] geometryParts = geometry.Split(Convert.ToChar("<"));
            if (geometryParts != null)
            {
                for (int i = 0; i < geometryParts.Length; i++)
                {
                    int position = geometryParts[i].IndexOf(Convert.ToChar(">"));
                    // A part with no '>' is skipped, and so is one where '>' comes first, as in
                    // "<>". This also drops the leading empty part. Anything after the '>' is
                    // discarded.
                    if (position > 0)
                    {
                        geometryParts[i] = geometryParts[i].Substring(0, position);
                        // Each kind needs more than eight characters, so a short tag such as "rect
                        // a" falls through every test and is reported as unknown. The prefix test
                        // ignores case. "polyline" and "polygon" do not start with "line" or
                        // "rect", so the order of the tests does not mix them up.
                        if ((geometryParts[i].Length > 8 && geometryParts[i].Substring(0, 4).ToLower().Equals("line")))
                        {
                            // When both origin values are zero, the bounds start at 100,100. For
                            // example, width 50 and height 30 give 100,100 to 150,130. Otherwise,
                            // origin 10,20 with the same size gives 10,20 to 60,50.
                            if (defaultOriginX == 0 & defaultOriginY == 0)
                            {
                                shapeElements.Add(_canvas.CreateShapeLineElement(geometryParts[i], 100, 100, 100 + defaultWidth, 100 + defaultHeight));
                            }
                            else
                            {
                                shapeElements.Add(_canvas.CreateShapeLineElement(geometryParts[i], defaultOriginX, defaultOriginY, defaultOriginX + defaultWidth, defaultOriginY + defaultHeight));
                            }
                        }
                        else if (geometryParts[i].Length > 8 && geometryParts[i].Substring(0, 8).ToLower().Equals("polyline"))
                        {
                            if (defaultOriginX == 0 & defaultOriginY == 0)
                            {
                                shapeElements.Add(_canvas.CreateShapePolylineElement(geometryParts[i], 100, 100, 100 + defaultWidth, 100 + defaultHeight));
                            }
                            else
                            {
                                shapeElements.Add(_canvas.CreateShapePolylineElement(geometryParts[i], defaultOriginX, defaultOriginY, defaultOriginX + defaultWidth, defaultOriginY + defaultHeight));
                            }
                        }
                        else if (geometryParts[i].Length > 8 && geometryParts[i].Substring(0, 7).ToLower().Equals("polygon"))
                        {
                            if (defaultOriginX == 0 & defaultOriginY == 0)
                            {
                                shapeElements.Add(_canvas.CreateShapePolygonElement(geometryParts[i], 100, 100, 100 + defaultWidth, 100 + defaultHeight));
                            }
                            else
                            {
                                shapeElements.Add(_canvas.CreateShapePolygonElement(geometryParts[i], defaultOriginX, defaultOriginY, defaultOriginX + defaultWidth, defaultOriginY + defaultHeight));
                            }
                        }
                        else if (geometryParts[i].Length > 8 && geometryParts[i].Substring(0, 4).ToLower().Equals("rect"))
                        {
                            if (defaultOriginX == 0 & defaultOriginY == 0)
                            {
                                shapeElements.Add(_canvas.CreateShapeRectangleElement(geometryParts[i], 100, 100, 100 + defaultWidth, 100 + defaultHeight));
                            }
                            else
                            {
                                shapeElements.Add(_canvas.CreateShapeRectangleElement(geometryParts[i], defaultOriginX, defaultOriginY, defaultOriginX + defaultWidth, defaultOriginY + defaultHeight));
                            }
                        }
                        else if (geometryParts[i].Length > 8 && geometryParts[i].Substring(0, 7).ToLower().Equals("ellipse"))
                        {
                            if (defaultOriginX == 0 & defaultOriginY == 0)
                            {
                                shapeElements.Add(_canvas.CreateShapeEllipseElement(geometryParts[i], 100, 100, 100 + defaultWidth, 100 + defaultHeight));
                            }
                            else
                            {
                                shapeElements.Add(_canvas.CreateShapeEllipseElement(geometryParts[i], defaultOriginX, defaultOriginY, defaultOriginX + defaultWidth, defaultOriginY + defaultHeight));
                            }
                        }
                        else if (geometryParts[i].Length > 8 && geometryParts[i].Substring(0, 4).ToLower().Equals("path"))
                        {
                            if (defaultOriginX == 0 & defaultOriginY == 0)
                            {
                                shapeElements.Add(_canvas.CreateShapePathElement(geometryParts[i], 100, 100, 100 + defaultWidth, 100 + defaultHeight));
                            }
                            else
                            {
                                shapeElements.Add(_canvas.CreateShapePathElement(geometryParts[i], defaultOriginX, defaultOriginY, defaultOriginX + defaultWidth, defaultOriginY + defaultHeight));
                            }
                        }
                        else
                        {
                            // The message names the rejected tag text, and
                            // CreateShapesFromGeometry returns it to its caller.
                            throw new InvalidGeometryException("Unknown entity: " + geometryParts[i]);
                        }
                    }
                }
            }

            return shapeElements;
        }

        /// <summary>
        /// When active, caller values are merged with the stored defaults. Otherwise all three
        /// slots get a fixed grey fill and a grey pen of width 1, and the caller's values are
        /// ignored.
        /// </summary>
        private void PrepareMarkupParameters(bool active, BrushInfo[] brushInfos, PenInfo[] penInfos, out BrushInfoTriple mergedBrushInfoTriple, out PenInfoTriple mergedPenInfoTriple)
        {
            if (active)
            {
                mergedBrushInfoTriple = BrushInfoTriple.Merge(brushInfos, _defaultBrushInfos);
                mergedPenInfoTriple = PenInfoTriple.Merge(penInfos, _defaultPenInfos);
            }
            else
            {
                mergedBrushInfoTriple = new BrushInfoTriple(new BrushInfo(null, null, Color.FromArgb(187, 187, 187), null),
                    new BrushInfo(null, null, Color.FromArgb(187, 187, 187), null),
                    new BrushInfo(null, null, Color.FromArgb(187, 187, 187), null));
                mergedPenInfoTriple = new PenInfoTriple(new PenInfo(null, 1, Color.FromArgb(136, 136, 136)),
                    new PenInfo(null, 1, Color.FromArgb(136, 136, 136)),
                    new PenInfo(null, 1, Color.FromArgb(136, 136, 136)));
            }
        }
        #endregion Internal Functions
    }
}
