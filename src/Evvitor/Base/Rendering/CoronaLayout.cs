/*
 * Positions a center shape and the shapes arranged around it, then routes the links between them
 * through a COM layouter. Callers set CenterShape, CoronaBounds and the offsets, and fill
 * CoronaOffsets with each surrounding shape's displacement from the center before calling Apply.
 * Apply places the center on a full layout, then each surrounding shape, and asks
 * CalculateConnectionPoints to compute each link's path via Layouter.CalculateCxnPath. X and Y are
 * swapped when the layout is not vertical, both in the cell extent and in the dimensions handed to
 * the layouter. Dispose releases the COM cell extent the constructor created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Evvitor.Base.Framework;
using P_und_Z_CL32Lib;

namespace Evvitor.Base.Rendering
{
    internal sealed class CoronaLayout : ICoronaLayout, IDisposable
    {
        /// <summary>
        /// Must be set before Apply, which reads its position and size for every surrounding shape
        /// and assigns its position on a full layout.
        /// </summary>
        internal IShape CenterShape;

        /// <summary>
        /// Subtracted when the center is placed, so its X and Y shift the whole arrangement; stays
        /// Empty, a zero origin, unless a caller sets it.
        /// </summary>
        internal RectangleF CoronaBounds = RectangleF.Empty;

        /// <summary>
        /// With VerticalOffset, the point the center shape's middle lands on before CoronaBounds is
        /// subtracted.
        /// </summary>
        internal short HorizontalOffset;

        internal short VerticalOffset;
        /// <summary>
        /// Created in the constructor and owned here; passed as both cell extents to every
        /// CalculateCxnPath call and released in Dispose.
        /// </summary>
        private Extent _cellExtent;
        private Flow _flow;

        /// <summary>
        /// When false, X and Y are swapped in the cell extent and in every Dimension, and
        /// FromPointList gets the same flag.
        /// </summary>
        private bool _isVertical;

        private Layouter _layouter;

        /// <summary>
        /// Sorted by key, so Apply visits the surrounding shapes in key order; keys must be
        /// orderable by the default comparer.
        /// </summary>
        private SortedDictionary<IPrimaryKey, CoronaOffsetInfo> _coronaOffsets =
            new SortedDictionary<IPrimaryKey, CoronaOffsetInfo>();

        private short _minOrthoDist;

        /// <summary>
        /// With default settings the cell extent is 380 by 230 in vertical mode and 230 by 380
        /// otherwise.
        /// </summary>
        internal CoronaLayout(Layouter layouter, CoronaLayoutSettings settings, bool isVertical)
        {
            _layouter = layouter;
            _flow = EvvitorProcessLayouter.CastComObject<Flow>(layouter.Flow());
            _isVertical = isVertical;

            _cellExtent = EvvitorProcessLayouter.CreateExtent();
            if (_isVertical)
            {
                _cellExtent.Width = settings.CellExtentX;
                _cellExtent.Height = settings.CellExtentY;
            }
            else
            {
                _cellExtent.Width = settings.CellExtentY;
                _cellExtent.Height = settings.CellExtentX;
            }
            _minOrthoDist = settings.MinOrthoDist;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so entries a caller adds are the ones Apply
        /// lays out.
        /// </summary>
        internal IDictionary<IPrimaryKey, CoronaOffsetInfo> CoronaOffsets
        {
            get { return _coronaOffsets; }
        }

        /// <summary>
        /// Without a full layout the center keeps its current position and only the surrounding
        /// shapes and links are recomputed around it.
        /// </summary>
        public void Apply(bool needsFullLayout)
        {
            if (needsFullLayout)
            {
                // Set the position for the center object
                var left = HorizontalOffset - CoronaBounds.X - CenterShape.Size.Width / 2;
                // Example: HorizontalOffset 500, CoronaBounds.X 100 and a center width 360 give
                // left = 500 - 100 - 180 = 220, putting the center's middle at X 400.
                var top = VerticalOffset - CoronaBounds.Y - CenterShape.Size.Height / 2;
                CenterShape.Position = new PointF(left, top);
            }
            // Now set the position of the surrounding symbols
            foreach (var item in CoronaOffsets)
            {
                var shape = item.Key.Load() as IShape;
                float leftDelta = 0;
                float topDelta = 0;
                // Centers the unit on the center's middle plus its offset: with that middle at
                // 400, Offset.X -300 and FullShapeSize.Width 100, leftDelta is 400 - 300 - 50 =
                // 50.
                leftDelta = CenterShape.Position.X + CenterShape.Size.Width / 2 + item.Value.Offset.X -
                    item.Value.FullShapeSize.Width / 2;
                topDelta = CenterShape.Position.Y + CenterShape.Size.Height / 2 + item.Value.Offset.Y -
                    item.Value.FullShapeSize.Height / 2;
                // A shape that would start left of or above zero is hidden instead of placed, and
                // none of its links are routed; nothing here makes it visible again.
                if ((leftDelta < 0) || (topDelta < 0))
                    shape.IsVisible = false;
                else
                {
                    shape.Position = new PointF(leftDelta, topDelta);
                    // Here FullShapeSize spans SipocShape and the shape together: SipocShape takes
                    // the top-left corner and the shape moves to the right edge.
                    if (item.Value.IsSipoc)
                    {
                        IShape sipocShape = item.Value.SipocShape;
                        sipocShape.Position = new PointF(leftDelta, topDelta);

                        leftDelta = leftDelta + item.Value.FullShapeSize.Width - shape.Size.Width;
                        // Example: leftDelta 50, FullShapeSize.Width 200 and a shape 80 wide move
                        // the shape to X 170; a SipocShape 60 high and a shape 40 high lower it by
                        // 10 so their middles line up.
                        topDelta = topDelta + (sipocShape.Size.Height - shape.Size.Height) / 2;

                        shape.Position = new PointF(leftDelta, topDelta);

                        // The link between SipocShape and the shape uses a fixed anchor pair and
                        // ratio rather than the entry's values, so a fresh info object carries
                        // them.
                        CoronaOffsetInfo offsetInfo = new CoronaOffsetInfo();
                        offsetInfo.Anchor1 = 7;
                        offsetInfo.Anchor2 = 10;
                        offsetInfo.Ratio = 0;
                        this.CalculateConnectionPoints(offsetInfo, sipocShape, shape);
                    }
                    // Runs after any SipocShape move, so the route to the center starts from the
                    // shape's final position.
                    this.CalculateConnectionPoints(item.Value, shape, CenterShape);
                }
            }
        }

        public void Dispose()
        {
            // ReleaseComObject returns the remaining count; if it is above zero,
            // FinalReleaseComObject drops the rest. Nulling the field makes a second Dispose skip
            // the release.
            if ((_cellExtent != null) && (Marshal.ReleaseComObject(_cellExtent) > 0))
            {
                Marshal.FinalReleaseComObject(_cellExtent);
            }
            _cellExtent = null;
            _flow = null;
            _layouter = null;
        }

        /// <summary>
        /// Finds shapes sitting one step between shape and localCenterShape in either direction and
        /// replaces their Points with a path computed from both end rectangles.
        /// </summary>
        private void CalculateConnectionPoints(CoronaOffsetInfo coronaOffset, IShape shape, IShape localCenterShape)
        {
            // First direction: the center feeds the intermediate shape, which feeds shape; the
            // center's rectangle goes first, the anchors in stored order and Ratio negated.
            foreach (IShape targetShape in shape.GetSourceShapes())
            {
                foreach (IShape connectedShape in targetShape.GetSourceShapes())
                {
                    if (connectedShape.Equals(localCenterShape))
                    {
                        Dimension sourceDimension = EvvitorProcessLayouter.CreateDimension();
                        sourceDimension.Top = (int)(_isVertical ? connectedShape.Position.Y : connectedShape.Position.X);
                        sourceDimension.Left = (int)(_isVertical ? connectedShape.Position.X : connectedShape.Position.Y);
                        // Right and Bottom receive width and height, not edge coordinates; with
                        // _isVertical false each pair is swapped, so Top holds X and Left holds Y.
                        sourceDimension.Right = (int)(_isVertical ? connectedShape.Size.Width : connectedShape.Size.Height);
                        sourceDimension.Bottom = (int)(_isVertical ? connectedShape.Size.Height : connectedShape.Size.Width);
                        Dimension targetDimension = EvvitorProcessLayouter.CreateDimension();
                        targetDimension.Top = (int)(_isVertical ? shape.Position.Y : shape.Position.X);
                        targetDimension.Left = (int)(_isVertical ? shape.Position.X : shape.Position.Y);
                        targetDimension.Right = (int)(_isVertical ? shape.Size.Width : shape.Size.Height);
                        targetDimension.Bottom = (int)(_isVertical ? shape.Size.Height : shape.Size.Width);

                        PointList list = EvvitorProcessLayouter.CastComObject<PointList>(
                            _layouter.CalculateCxnPath(
                            sourceDimension,
                            targetDimension,
                            (short)coronaOffset.Anchor1,
                            (short)coronaOffset.Anchor2,
                            (short)(-coronaOffset.Ratio),
                            _cellExtent,
                            _cellExtent,
                            _minOrthoDist));
                        // The path is stored on the intermediate shape, not on shape or the
                        // center.
                        targetShape.Points = EvvitorProcessLayouter.FromPointList(list, _isVertical);

                        // Both Dimension COM objects are created per match and released right
                        // after the call.
                        Marshal.ReleaseComObject(sourceDimension);
                        sourceDimension = null;
                        Marshal.ReleaseComObject(targetDimension);
                        targetDimension = null;
                    }
                }
            }
            // Second direction: shape feeds the intermediate shape, which feeds the center;
            // shape's rectangle goes first, the anchors are reversed and Ratio keeps its sign,
            // mirroring the first pass.
            foreach (IShape sourceShape in shape.GetTargetShapes())
            {
                foreach (IShape connectedShape in sourceShape.GetTargetShapes())
                {
                    if (connectedShape.Equals(localCenterShape))
                    {
                        Dimension sourceDimension = EvvitorProcessLayouter.CreateDimension();
                        sourceDimension.Top = (int)(_isVertical ? shape.Position.Y : shape.Position.X);
                        sourceDimension.Left = (int)(_isVertical ? shape.Position.X : shape.Position.Y);
                        sourceDimension.Right = (int)(_isVertical ? shape.Size.Width : shape.Size.Height);
                        sourceDimension.Bottom = (int)(_isVertical ? shape.Size.Height : shape.Size.Width);
                        Dimension targetDimension = EvvitorProcessLayouter.CreateDimension();
                        targetDimension.Top = (int)(_isVertical ? connectedShape.Position.Y : connectedShape.Position.X);
                        targetDimension.Left = (int)(_isVertical ? connectedShape.Position.X : connectedShape.Position.Y);
                        targetDimension.Right = (int)(_isVertical ? connectedShape.Size.Width : connectedShape.Size.Height);
                        targetDimension.Bottom = (int)(_isVertical ? connectedShape.Size.Height : connectedShape.Size.Width);

                        PointList list = EvvitorProcessLayouter.CastComObject<PointList>(
                            _layouter.CalculateCxnPath(
                            sourceDimension,
                            targetDimension,
                            (short)coronaOffset.Anchor2,
                            (short)coronaOffset.Anchor1,
                            (short)coronaOffset.Ratio,
                            _cellExtent,
                            _cellExtent,
                            _minOrthoDist));
                        sourceShape.Points = EvvitorProcessLayouter.FromPointList(list, _isVertical);

                        Marshal.ReleaseComObject(sourceDimension);
                        sourceDimension = null;
                        Marshal.ReleaseComObject(targetDimension);
                        targetDimension = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// CoronaLayout here reads only CellExtentX, CellExtentY and MinOrthoDist.
    /// </summary>
    internal sealed class CoronaLayoutSettings
    {
        internal ContainingLanesGetter GetContainingLanes;
        internal CoronaLayoutClassGetter GetCoronaLayoutClass;
        internal FlowLayoutClassGetter GetFlowLayoutClass;
        internal QuadrantOrientation LeftHalfOrientationBottom;
        internal QuadrantOrientation LeftHalfOrientationTop;
        internal short OptimizationStrategy;
        internal QuadrantOrientation RightHalfOrientationBottom;
        internal QuadrantOrientation RightHalfOrientationTop;
        internal bool SuppressesUnassignedObjectClasses;

        internal int CellExtentX
        {
            // Center width plus MinOrthoDist on both sides: 360 + 2 * 10 = 380 by default.
            get { return CoronaCenterWidth + MinOrthoDist * 2; }
        }

        internal int CellExtentY
        {
            // Likewise 210 + 2 * 10 = 230 by default.
            get { return CoronaCenterHeight + MinOrthoDist * 2; }
        }

        internal int CoronaCenterHeight = 210;
        internal int CoronaCenterWidth = 360;
        internal int CoronaMinHorzDist = 50;
        internal int CoronaMinVertDist = 50;
        /// <summary>
        /// Nine inner arrays, each null until assigned.
        /// </summary>
        internal int[][] LeftHalfCoronaLayoutClasses = new int[9][];
        internal short MaxObjectsInCoronaLane = 8;
        internal short MinOrthoDist = 10;
        internal int[][] RightHalfCoronaLayoutClasses = new int[9][];
        internal bool UsesMaximumCompression = true;
    }

    internal sealed class CoronaOffsetInfo
    {
        // Associates children in the C.O.R.O.N.A. diagram in forms of their offsets
        // relative to the parent in the CENTER of the diagram.
        internal short Anchor1;

        // Anchor points of the connection
        internal short Anchor2;
        /// <summary>
        /// Size of the whole placed unit, used to center it on its offset point.
        /// </summary>
        internal SizeF FullShapeSize;
        /// <summary>
        /// When set, Apply also places SipocShape and routes a link between it and the shape.
        /// </summary>
        internal bool IsSipoc;
        internal bool IsSipocInput;
        /// <summary>
        /// Displacement of the unit's middle from the center shape's middle.
        /// </summary>
        internal PointF Offset;
        /// <summary>
        /// Negated when the center feeds the shape and passed as is in the other direction.
        /// </summary>
        internal short Ratio;
        internal IShape SipocShape;
    }
}
