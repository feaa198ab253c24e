/*
 * Lays out a diagram as a bar chart. It builds a render diagram from the incoming one and removes
 * structure shapes whose type is not allowed, rejoining their neighbours. Each clustered shape is
 * then sized by how many clusters it spans and placed by its start cluster and by an integer
 * attribute that gives its step along the lane. Shapes in the same lane are pushed apart until
 * none overlap, lanes are packed side by side, and transient shapes are added for lane headers,
 * lane backgrounds and primary-cluster bands. Connections between clustered shapes are routed
 * orthogonally, and other non-structure shapes are hidden.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Evvitor.Base.Rendering.Layouters
{
    /// <summary>
    /// Layouter whose spacing, offset attribute and allowed types come from settings read once in
    /// the constructor and are not changed afterwards.
    /// </summary>
    internal class BarChartLayouter : IDiagramLayouter
    {
        /// <summary>
        /// Type names that FilterAllowedShapes keeps. It stays null when the AllowedShapeTypes
        /// setting is absent.
        /// </summary>
        private readonly HashSet<string> _allowedShapeTypes;
        /// <summary>
        /// Serves two purposes: it is the clearance kept around connection end points and bends,
        /// and it is the extra space added for each start or end marker when cluster rows and bands
        /// are sized.
        /// </summary>
        private readonly int _connectionMinimumOrthogonalDistance;
        /// <summary>
        /// Gap between neighbouring shapes along the lane axis. Half of it is left before the first
        /// step of a lane and added after the furthest shape when the lane width is computed.
        /// </summary>
        private readonly int _laneOrthogonalDistance;
        private readonly SettingsBase _settings;
        /// <summary>
        /// Name of the attribute whose integer value gives a shape's step within its lane. No
        /// fallback exists, so it can stay null or empty.
        /// </summary>
        private readonly string _shapeIntralaneOffsetAttribute;
        private bool _layoutForEvvitorDocument;

        /// <summary>
        /// Reads each setting once. A missing value is logged as an error and does not throw, and
        /// the two distances fall back to 10 and 100 so that layout can still run. Only a null
        /// settings object throws.
        /// </summary>
        public BarChartLayouter(SettingsBase settings)
        {
            if (settings == null)
            {
                throw new ParameterException(nameof(settings), $".ctor");
            }

            _settings = settings;

            // The same out variable is reused for every later lookup, so each branch reads only
            // the value of its own key.
            if (_settings.TryGetValue("ShapeIntralaneOffsetAttribute", out var value))
            {
                _shapeIntralaneOffsetAttribute = value.Value;
            }

            // Unlike the two distances, this setting gets no fallback value. Only the error is
            // logged, and Layout still reads the attribute by this name.
            if (string.IsNullOrEmpty(_shapeIntralaneOffsetAttribute))
            {
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "The {Name} requires a ShapeIntralaneOffsetAttribute to be configured.", "BarChartLayouter");
            }

            if (_settings.TryGetValue("ConnectionMinimumOrthogonalDistance", out value))
            {
                _connectionMinimumOrthogonalDistance = value.GetValue<int>();
            }
            else
            {
                _connectionMinimumOrthogonalDistance = 10;
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "The {Name} requires a ConnectionMinimumOrthogonalDistance to be configured.", "BarChartLayouter");
            }

            // When the setting is absent the set stays null, not empty.
            _allowedShapeTypes = _settings.TryGetValue("AllowedShapeTypes", out value) ? value.SplitValueToHashSet() : null;

            if (_settings.TryGetValue("LaneOrthogonalDistance", out value))
            {
                _laneOrthogonalDistance = value.GetValue<int>();
            }
            else
            {
                _laneOrthogonalDistance = 100;
                LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "The {Name} requires a LaneOrthogonalDistance to be configured.", "BarChartLayouter");
            }
        }
        /// <summary>
        /// Uses the built-in defaults and marks the layout as being for a Evvitor document.
        /// </summary>
        public BarChartLayouter()
            : this(CreateFallbackSettings())
        {
            // Assigned after the chained constructor has finished, so the settings parsing runs
            // with the flag still false.
            _layoutForEvvitorDocument = true;
        }
        /// <summary>
        /// Routes one connection from its first source shape to its first target shape as an
        /// orthogonal polyline of two or four points. It first chooses the sides the line leaves
        /// and enters by. A side is chosen only when the shapes are separated by at least twice the
        /// minimum distance on that axis, and the choices are tried in a fixed order. It then adds
        /// one jog if the ends do not line up. Example, horizontal orientation: the source has Y 0
        /// and height 50, the target has Y 120, and the distance is 30. Since 0+50+30+30=110 is not
        /// more than 120, the line runs from the bottom centre to the top centre.
        /// </summary>
        private static void CalculateInterpolationPoints(IShape cxn, Orientation orientation, int connectionMinimumOrthogonalDistance)
        {
            // Tolerance for treating the two ends as aligned, so float rounding does not produce a
            // jog of near-zero length.
            const float Threshold = 0.001f;
            // Enumerable.First throws when the connection has no source or no target shape.
            // Callers only pass connections that have both.
            var sourceShape = cxn.GetSourceShapes().First();
            var targetShape = cxn.GetTargetShapes().First();
            // True when the target already feeds into the source, meaning this connection runs
            // back against an existing one. Only the leftward and upward cases read it.
            var loopConnection = sourceShape.GetConnectedSourceShapes().Contains(targetShape);
            PointF startPoint, endPoint;
            var isVertical = true;
            // In horizontal orientation a target clearly below the source is preferred, and the
            // line runs straight down from centre to centre.
            if (orientation == Orientation.Horizontal)
            {
                if (sourceShape.Position.Y + sourceShape.Size.Height + connectionMinimumOrthogonalDistance + connectionMinimumOrthogonalDistance <= targetShape.Position.Y)
                {
                    startPoint = new PointF(sourceShape.Position.X + sourceShape.Size.Width / 2, sourceShape.Position.Y + sourceShape.Size.Height);
                    endPoint = new PointF(targetShape.Position.X + targetShape.Size.Width / 2, targetShape.Position.Y);
                    isVertical = true;
                }
                else if (sourceShape.Position.X + sourceShape.Size.Width + connectionMinimumOrthogonalDistance + connectionMinimumOrthogonalDistance <= targetShape.Position.X)
                {
                    var Yb = 0f;
                    var Yc = 0f;
                    Yb = targetShape.Position.Y - connectionMinimumOrthogonalDistance;
                    if (Yb < sourceShape.Position.Y + connectionMinimumOrthogonalDistance)
                    {
                        Yb = sourceShape.Position.Y + connectionMinimumOrthogonalDistance;
                    }

                    if (Yb > sourceShape.Position.Y + sourceShape.Size.Height - connectionMinimumOrthogonalDistance)
                    {
                        Yb = sourceShape.Position.Y + sourceShape.Size.Height - connectionMinimumOrthogonalDistance;
                    }

                    Yc = targetShape.Position.Y + connectionMinimumOrthogonalDistance;
                    // When the entry point would lie above the exit, the entry reuses the exit
                    // height if that height still fits within the target's inset range. This gives
                    // a straight horizontal line with no jog.
                    if (Yc < Yb)
                    {
                        if (targetShape.Position.Y + targetShape.Size.Height - connectionMinimumOrthogonalDistance >= Yb)
                        {
                            Yc = Yb;
                        }
                    }

                    startPoint = new PointF(sourceShape.Position.X + sourceShape.Size.Width, Yb);
                    endPoint = new PointF(targetShape.Position.X, Yc);
                    isVertical = false;
                }
                else if (sourceShape.Position.X - connectionMinimumOrthogonalDistance - connectionMinimumOrthogonalDistance >= targetShape.Position.X + targetShape.Size.Width)
                {
                    var Yb = 0f;
                    var Yc = 0f;
                    // An ordinary backward edge aims one distance below the target's top, clamped
                    // to the source's inset range like the rightward case.
                    if (!loopConnection)
                    {
                        Yb = targetShape.Position.Y + connectionMinimumOrthogonalDistance;
                        if (Yb < sourceShape.Position.Y + connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.Y + connectionMinimumOrthogonalDistance;
                        }

                        if (Yb > sourceShape.Position.Y + sourceShape.Size.Height - connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.Y + sourceShape.Size.Height - connectionMinimumOrthogonalDistance;
                        }

                        Yc = targetShape.Position.Y + connectionMinimumOrthogonalDistance;
                        if (Yc < Yb)
                        {
                            if (targetShape.Position.Y + targetShape.Size.Height - connectionMinimumOrthogonalDistance >= Yb)
                            {
                                Yc = Yb;
                            }
                        }
                    }
                    else
                    {
                        // A loop connection aims one distance above the target's bottom instead,
                        // which moves it away from the top-aimed heights used by the other cases.
                        Yb = targetShape.Position.Y + targetShape.Size.Height - connectionMinimumOrthogonalDistance;
                        if (Yb < sourceShape.Position.Y + connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.Y + connectionMinimumOrthogonalDistance;
                        }

                        if (Yb > sourceShape.Position.Y + sourceShape.Size.Height - connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.Y + sourceShape.Size.Height - connectionMinimumOrthogonalDistance;
                        }

                        Yc = targetShape.Position.Y + targetShape.Size.Height - connectionMinimumOrthogonalDistance;
                        // The entry height is capped at one distance below the exit when the
                        // target's top inset allows it, so the entry stays close to the exit
                        // height.
                        if (Yc > Yb + connectionMinimumOrthogonalDistance)
                        {
                            if (targetShape.Position.Y + connectionMinimumOrthogonalDistance <= Yb + connectionMinimumOrthogonalDistance)
                            {
                                Yc = Yb + connectionMinimumOrthogonalDistance;
                            }
                        }
                    }

                    startPoint = new PointF(sourceShape.Position.X, Yb);
                    endPoint = new PointF(targetShape.Position.X + targetShape.Size.Width, Yc);
                    isVertical = false;
                }
                else
                {
                    // The shapes overlap on both axes. The line falls back to the bottom-centre to
                    // top-centre route.
                    startPoint = new PointF(sourceShape.Position.X + sourceShape.Size.Width / 2, sourceShape.Position.Y + sourceShape.Size.Height);
                    endPoint = new PointF(targetShape.Position.X + targetShape.Size.Width / 2, targetShape.Position.Y);
                    isVertical = true;
                }
            }
            else
            {
                // Vertical orientation mirrors the rules with the axes swapped. A target clearly
                // to the right is preferred and joined from centre right to centre left. In the
                // later branches Yb and Yc hold X coordinates.
                if (sourceShape.Position.X + sourceShape.Size.Width + connectionMinimumOrthogonalDistance + connectionMinimumOrthogonalDistance <= targetShape.Position.X)
                {
                    startPoint = new PointF(sourceShape.Position.X + sourceShape.Size.Width, sourceShape.Position.Y + sourceShape.Size.Height / 2);
                    endPoint = new PointF(targetShape.Position.X, targetShape.Position.Y + targetShape.Size.Height / 2);
                    isVertical = false;
                }
                else if (sourceShape.Position.Y + sourceShape.Size.Height + connectionMinimumOrthogonalDistance + connectionMinimumOrthogonalDistance <= targetShape.Position.Y)
                {
                    var Yb = 0f;
                    var Yc = 0f;
                    Yb = targetShape.Position.X + connectionMinimumOrthogonalDistance;
                    if (Yb < sourceShape.Position.X + connectionMinimumOrthogonalDistance)
                    {
                        Yb = sourceShape.Position.X + connectionMinimumOrthogonalDistance;
                    }

                    if (Yb > sourceShape.Position.X + sourceShape.Size.Width - connectionMinimumOrthogonalDistance)
                    {
                        Yb = sourceShape.Position.X + sourceShape.Size.Width - connectionMinimumOrthogonalDistance;
                    }

                    Yc = targetShape.Position.X + connectionMinimumOrthogonalDistance;
                    if (Yc < Yb)
                    {
                        if (targetShape.Position.X + targetShape.Size.Width - connectionMinimumOrthogonalDistance >= Yb)
                        {
                            Yc = Yb;
                        }
                    }

                    startPoint = new PointF(Yb, sourceShape.Position.Y + sourceShape.Size.Height);
                    endPoint = new PointF(Yc, targetShape.Position.Y);
                    isVertical = true;
                }
                else if (sourceShape.Position.Y - connectionMinimumOrthogonalDistance - connectionMinimumOrthogonalDistance >= targetShape.Position.Y + targetShape.Size.Height)
                {
                    var Yb = 0f;
                    var Yc = 0f;
                    if (!loopConnection)
                    {
                        Yb = targetShape.Position.X + connectionMinimumOrthogonalDistance;
                        if (Yb < sourceShape.Position.X + connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.X + connectionMinimumOrthogonalDistance;
                        }

                        if (Yb > sourceShape.Position.X + sourceShape.Size.Width - connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.X + sourceShape.Size.Width - connectionMinimumOrthogonalDistance;
                        }

                        Yc = targetShape.Position.X + connectionMinimumOrthogonalDistance;
                        if (Yc < Yb)
                        {
                            if (targetShape.Position.X + targetShape.Size.Width - connectionMinimumOrthogonalDistance >= Yb)
                            {
                                Yc = Yb;
                            }
                        }
                    }
                    else
                    {
                        Yb = targetShape.Position.X + targetShape.Size.Width - connectionMinimumOrthogonalDistance;
                        if (Yb < sourceShape.Position.X + connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.X + connectionMinimumOrthogonalDistance;
                        }

                        if (Yb > sourceShape.Position.X + sourceShape.Size.Width - connectionMinimumOrthogonalDistance)
                        {
                            Yb = sourceShape.Position.X + sourceShape.Size.Width - connectionMinimumOrthogonalDistance;
                        }

                        Yc = targetShape.Position.X + targetShape.Size.Width - connectionMinimumOrthogonalDistance;
                        if (Yc > Yb + connectionMinimumOrthogonalDistance)
                        {
                            if (targetShape.Position.X + connectionMinimumOrthogonalDistance <= Yb + connectionMinimumOrthogonalDistance)
                            {
                                Yc = Yb + connectionMinimumOrthogonalDistance;
                            }
                        }
                    }

                    startPoint = new PointF(Yb, sourceShape.Position.Y);
                    endPoint = new PointF(Yc, targetShape.Position.Y + targetShape.Size.Height);
                    isVertical = true;
                }
                else
                {
                    // Uses the same end points as the horizontal fallback, but with isVertical
                    // false the jog below is placed along X.
                    startPoint = new PointF(sourceShape.Position.X + sourceShape.Size.Width / 2, sourceShape.Position.Y + sourceShape.Size.Height);
                    endPoint = new PointF(targetShape.Position.X + targetShape.Size.Width / 2, targetShape.Position.Y);
                    isVertical = false;
                }
            }

            // Aligned ends give a straight two-point line. Otherwise the line gets two extra
            // points at a shared coordinate named spacing, which forms one jog.
            if (isVertical)
            {
                if (Math.Abs(startPoint.X - endPoint.X) < Threshold)
                {
                    cxn.Points = new PointF[] { startPoint, endPoint };
                }
                else
                {
                    // The jog sits one distance before the end point when there is room for it,
                    // and halfway between the ends otherwise. Example with distance 30: start Y 50
                    // and end Y 200 give 50 <= 170, so the points are (sx,50), (sx,170), (ex,170),
                    // (ex,200). Start Y 190 and end Y 200 fit neither test, so the jog is at 195.
                    var spacing = startPoint.Y <= endPoint.Y - connectionMinimumOrthogonalDistance ? endPoint.Y - connectionMinimumOrthogonalDistance : startPoint.Y >= endPoint.Y + connectionMinimumOrthogonalDistance ? endPoint.Y + connectionMinimumOrthogonalDistance : startPoint.Y + (endPoint.Y - startPoint.Y) / 2;
                    var pA = new PointF(startPoint.X, spacing);
                    var pB = new PointF(endPoint.X, spacing);
                    cxn.Points = new PointF[] { startPoint, pA, pB, endPoint };
                }
            }
            else
            {
                if (Math.Abs(startPoint.Y - endPoint.Y) < Threshold)
                {
                    cxn.Points = new PointF[] { startPoint, endPoint };
                }
                else
                {
                    // Same rule along X. The jog sits one distance before the end X when there is
                    // room, and at the midpoint otherwise.
                    var spacing = startPoint.X <= endPoint.X - connectionMinimumOrthogonalDistance ? endPoint.X - connectionMinimumOrthogonalDistance : startPoint.X >= endPoint.X + connectionMinimumOrthogonalDistance ? endPoint.X + connectionMinimumOrthogonalDistance : startPoint.X + (endPoint.X - startPoint.X) / 2;
                    var pA = new PointF(spacing, startPoint.Y);
                    var pB = new PointF(spacing, endPoint.Y);
                    cxn.Points = new PointF[] { startPoint, pA, pB, endPoint };
                }
            }
        }

        /// <summary>
        /// Default settings for the parameterless constructor. They pass through the same parsing
        /// as configured ones, giving a connection distance of 30, a lane distance of 150 and four
        /// allowed types.
        /// </summary>
        private static SettingsBase CreateFallbackSettings() => new SettingsBase
        {
            Settings =
            {
                new Evvitor.Base.Framework.Configuration.KeyValueSetting
                {
                    Name = "ShapeIntralaneOffsetAttribute",
                    Value = "ATX_BARCHART_INTRALANEOFFSET"
                },
                new Evvitor.Base.Framework.Configuration.KeyValueSetting
                {
                    Name = "ConnectionMinimumOrthogonalDistance",
                    Value = "30"
                },
                new Evvitor.Base.Framework.Configuration.KeyValueSetting
                {
                    Name = "AllowedShapeTypes",
                    Value = "ST_FUNC STX_EV_START STX_EV_END STX_EV_INTERMEDIATE"
                },
                new Evvitor.Base.Framework.Configuration.KeyValueSetting
                {
                    Name = "LaneOrthogonalDistance",
                    Value = "150"
                }
        }
        };

        /// <summary>
        /// Does all work on the RenderDiagram built from the primary diagram and returns it.
        /// Filtering runs before any provider is asked, so lanes and clusters are computed on the
        /// reduced shape set. Clustered shapes are sized first, then positioned, then separated per
        /// lane. Lanes are shifted only after that. Connections are routed last, because routing
        /// reads the final positions.
        /// </summary>
        public IDiagram Layout(IDiagram primaryDiagram, ContextToken contextToken, LayouterProviders providers)
        {
            var renderDiagram = new RenderDiagram(primaryDiagram, primaryDiagram.Storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method), primaryDiagram.Type, contextToken, null, null, false, false);
            FilterAllowedShapes(renderDiagram);
            // Every provider is optional. An absent provider yields null, and orientation then
            // defaults to Horizontal.
            var laneInfo = providers.LaneDetectionProvider?.GetLaneInfo(renderDiagram, contextToken);
            var orientation = providers.OrientationProvider?.GetOrientation(renderDiagram) ?? Orientation.Horizontal;
            var clusterInformation = providers.ClusterProvider?.GetClusterInformation(renderDiagram);
            var shapeClusterInfos = clusterInformation?.ShapeClusterInfos();
            // The order of this sequence fixes the placement order. Earlier shapes keep their spot
            // when the later per-lane overlap check moves shapes.
            var sortGraphicalShapes = renderDiagram.GetSortedShapes();
            var shapes = sortGraphicalShapes.Where(s => ShapeUtility.IsStructureBuilding(s));
            // The largest width and height among clustered shapes. This is the unit one cluster
            // row takes before scaling.
            var maxSize = new SizeF(0, 0);
            foreach (var shape in shapes)
            {
                if (shapeClusterInfos?.ContainsKey(shape.PrimaryKey) == true)
                {
                    maxSize.Height = Math.Max(maxSize.Height, shape.Size.Height);
                    maxSize.Width = Math.Max(maxSize.Width, shape.Size.Width);
                }
            }

            // Keyed by the index of a secondary cluster in SecondaryClusterMapping, in ascending
            // order. Bit 0b01 is set when some shape starts in that row and bit 0b10 when some
            // shape ends there. Each set bit later adds one connection distance of space to
            // positions, lane length and band sizes.
            var secondaryMarkups = new SortedList<int, int>();
            double? minimumLength = null;
            foreach (var shape in shapes)
            {
                if (shapeClusterInfos?.ContainsKey(shape.PrimaryKey) == true)
                {
                    var info = shapeClusterInfos[shape.PrimaryKey];
                    // IndexOf is -1 when the start cluster is not in the mapping or there is no
                    // cluster information. Such a shape keeps its size and sets no markers.
                    var startIndex = clusterInformation?.SecondaryClusterMapping.Keys.ToList().IndexOf(info.StartCluster) ?? -1;
                    // A shape spans its start cluster plus every cluster listed in info.Clusters.
                    // Example: a start cluster and two more give 3, so in horizontal orientation
                    // the height becomes 3 × maxSize.Height.
                    var siblings = 1.0 + info.Clusters.Count();
                    if (startIndex != -1)
                    {
                        if (secondaryMarkups.ContainsKey(startIndex))
                        {
                            secondaryMarkups[startIndex] = secondaryMarkups[startIndex] | 0b01;
                        }
                        else
                        {
                            secondaryMarkups[startIndex] = 0b01;
                        }

                        // The end row is the last listed cluster, or the start cluster itself when
                        // no further clusters are listed.
                        var endpointIndex = clusterInformation?.SecondaryClusterMapping.Keys.ToList().IndexOf(info.Clusters.LastOrDefault() ?? info.StartCluster) ?? -1;
                        if (endpointIndex != -1)
                        {
                            if (secondaryMarkups.ContainsKey(endpointIndex))
                            {
                                secondaryMarkups[endpointIndex] = secondaryMarkups[endpointIndex] | 0b10;
                            }
                            else
                            {
                                secondaryMarkups[endpointIndex] = 0b10;
                            }

                            if (siblings < 1)
                            {
                                siblings = 1;
                            }

                            // Tracks the smallest span of any sized shape. It stays null when no
                            // shape was sized.
                            if (minimumLength == null)
                            {
                                minimumLength = siblings;
                            }
                            else
                            {
                                minimumLength = Math.Min((double)minimumLength, siblings);
                            }

                            if (orientation == Orientation.Horizontal)
                            {
                                shape.Size = new SizeF(shape.Size.Width, (float)(siblings * maxSize.Height));
                            }
                            else
                            {
                                shape.Size = new SizeF((float)(siblings * maxSize.Width), shape.Size.Height);
                            }
                        }
                    }
                }
            }

            var resizeFactor = 1f;
            // When every span is at least 2, all sizes and row offsets are scaled so that the
            // smallest span becomes one row. Example: spans 2 and 4 give a factor of 0.5, so the
            // shapes take 1 and 2 rows. A null minimum fails the comparison and keeps the factor
            // at 1.
            if (minimumLength >= 2.0)
            {
                resizeFactor = 1f / (float)minimumLength.Value;
            }

            // Number of primary clusters times the entry count of the first one. The ?? applies to
            // the whole product, so a null on either side gives 0. Example: 3 × 4 = 12. Adding it
            // lifts clustered shapes and connections above the band z-indices, which start at 5,
            // and the lane shapes at 0 to 2.
            var zIndexOffset = clusterInformation?.PrimaryClusterMapping.Count * clusterInformation?.PrimaryClusterMapping.FirstOrDefault().Value?.Count ?? 0;
            var shapesByLane = new Dictionary<ILaneInfo, List<RectangleF>>();
            var usedLaneInfos = new List<ILaneInfo>();
            var shapeNumber = 0;
            var markers = 0;
            foreach (var graphicalShape in shapes)
            {
                if (shapeClusterInfos?.ContainsKey(graphicalShape.PrimaryKey) == true)
                {
                    if (orientation == Orientation.Horizontal)
                    {
                        graphicalShape.Size = new SizeF(graphicalShape.Size.Width, resizeFactor * graphicalShape.Size.Height);
                        graphicalShape.ZIndex += zIndexOffset;
                    }
                    else
                    {
                        graphicalShape.Size = new SizeF(resizeFactor * graphicalShape.Size.Width, graphicalShape.Size.Height);
                        graphicalShape.ZIndex += zIndexOffset;
                    }

                    var info = shapeClusterInfos[graphicalShape.PrimaryKey];
                    var lanePrimaryCounter = clusterInformation?.SecondaryClusterMapping.Keys.ToList().IndexOf(info.StartCluster) ?? -1;
                    var lanePrimaryOffset = (double)lanePrimaryCounter;
                    // Counts the start and end bits in every row up to and including this shape's
                    // start row. Each bit pushes the shape one distance further along the cluster
                    // axis. Example: row 0 holds 0b11 and row 2 holds 0b01, so a shape in row 2
                    // gets 3 markers and a cluster-axis position of 2 × factor × maxSize.Height +
                    // 3 × distance.
                    markers = 0;
                    shapeNumber = clusterInformation?.PrimaryClusterMapping.Keys.ToList().IndexOf(info.StartCluster.PrimaryCluster) ?? -1;
                    foreach (var markup in secondaryMarkups)
                    {
                        if (markup.Key <= lanePrimaryCounter)
                        {
                            if ((markup.Value & 0b01) == 0b01)
                            {
                                markers++;
                            }

                            if ((markup.Value & 0b10) == 0b10)
                            {
                                markers++;
                            }
                        }
                    }

                    // Integer step along the lane axis, read from the attribute named in settings.
                    var lanePositionalOffset = graphicalShape.Item.GetAttributeValue<int>(_shapeIntralaneOffsetAttribute);
                    if (orientation == Orientation.Horizontal)
                    {
                        // The lane coordinate is half the lane distance plus the step times
                        // (maxSize.Width + distance). The halving is integer division. Example:
                        // distance 150, width 100 and step 2 give 75 + 2 × 250 = 575.
                        graphicalShape.Position = new PointF(_laneOrthogonalDistance / 2 + lanePositionalOffset * (maxSize.Width + _laneOrthogonalDistance), (float)(lanePrimaryOffset * resizeFactor * maxSize.Height + markers * _connectionMinimumOrthogonalDistance));
                    }
                    else
                    {
                        graphicalShape.Position = new PointF((float)(lanePrimaryOffset * resizeFactor * maxSize.Width + markers * _connectionMinimumOrthogonalDistance), _laneOrthogonalDistance / 2 + lanePositionalOffset * (maxSize.Width + _laneOrthogonalDistance));
                    }

                    // Without a lane detection provider, or for a shape in no lane, the shape
                    // keeps its place and takes part in no lane.
                    var shapeLane = laneInfo?.GetLaneInfo(graphicalShape);
                    if (shapeLane == null)
                    {
                        continue;
                    }

                    // Records lanes in first-use order. This order decides lane placement unless
                    // the provider asks for sorting by name.
                    if (!usedLaneInfos.Contains(shapeLane))
                    {
                        usedLaneInfos.Add(shapeLane);
                    }

                    if (!shapesByLane.ContainsKey(shapeLane))
                    {
                        shapesByLane[shapeLane] = new List<RectangleF>();
                    }

                    // Steps the shape along the lane axis by its own size plus the lane distance
                    // until it no longer overlaps any rectangle already placed in this lane. It
                    // then records the final rectangle. Example: with size 100 and distance 150, a
                    // clash at X 575 moves the shape to 825.
                    if (orientation == Orientation.Horizontal)
                    {
                        var rect = new RectangleF(graphicalShape.Position, graphicalShape.Size);
                        while (shapesByLane[shapeLane].Any(r => r.IntersectsWith(rect)))
                        {
                            rect = new RectangleF(rect.X + graphicalShape.Size.Width + _laneOrthogonalDistance, rect.Y, rect.Width, rect.Height);
                        }

                        shapesByLane[shapeLane].Add(rect);
                        graphicalShape.Position = new PointF(rect.X, rect.Y);
                    }
                    else
                    {
                        var rect = new RectangleF(graphicalShape.Position, graphicalShape.Size);
                        while (shapesByLane[shapeLane].Any(r => r.IntersectsWith(rect)))
                        {
                            rect = new RectangleF(rect.X, rect.Y + graphicalShape.Size.Height + _laneOrthogonalDistance, rect.Width, rect.Height);
                        }

                        shapesByLane[shapeLane].Add(rect);
                        graphicalShape.Position = new PointF(rect.X, rect.Y);
                    }
                }
            }

            // Counts the set bits over all rows, for use in the overall lane length.
            markers = 0;
            foreach (var markup in secondaryMarkups)
            {
                if ((markup.Value & 0b01) == 0b01)
                {
                    markers++;
                }

                if ((markup.Value & 0b10) == 0b10)
                {
                    markers++;
                }
            }

            // Lanes are packed one after another along the lane axis, starting at 500.
            var positionalShift = 500f;
            var lanes = new Dictionary<ILaneInfo, RectangleF>();
            // With SortLanesByName every lane key the provider reports is laid out, including
            // lanes without clustered shapes. Otherwise only the lanes that received a clustered
            // shape are laid out.
            var keys = providers.LaneDetectionProvider?.SortLanesByName == true ? laneInfo.LaneInfos.Keys.ToList() : usedLaneInfos;
            // Thickness of the header strip in front of each lane. It is also the amount every
            // lane shape is moved across, which leaves room for that strip.
            var dimension = orientation == Orientation.Horizontal ? 120f : 360f;
            var laneLength = 0f;
            var markersLength = _connectionMinimumOrthogonalDistance * (float)markers;
            var primaryClustersLength = (orientation == Orientation.Horizontal ? maxSize.Height : maxSize.Width) * resizeFactor * (float)(clusterInformation?.PrimaryClusterMapping.Count ?? 0);
            // The lane length is the marker space plus the row space. Example: distance 30 and 3
            // markers give 90. A row height of 50 at factor 1 with 3 primary clusters gives 150,
            // and 4 entries multiply that to 600, for a total of 690.
            laneLength = (float)(markersLength + primaryClustersLength * (clusterInformation?.PrimaryClusterMapping.FirstOrDefault().Value?.Count ?? 0));
            foreach (var key in keys)
            {
                var primaryClusterShapeWidth = 0f;
                if (orientation == Orientation.Horizontal)
                {
                    // Every shape the provider assigns to the lane is shifted, not only the
                    // clustered ones. The lane width is the furthest far edge before the shift
                    // plus half the lane distance. Example: an edge at 675 gives width 750, so the
                    // next lane starts at 500 + 750 = 1250.
                    foreach (var shape in laneInfo.ShapesByLaneInfo[key])
                    {
                        primaryClusterShapeWidth = Math.Max(shape.Position.X + shape.Size.Width, primaryClusterShapeWidth);
                        shape.Position = new PointF(shape.Position.X + positionalShift, shape.Position.Y + dimension);
                    }

                    primaryClusterShapeWidth += _laneOrthogonalDistance / 2f;
                    var lanePosition = new RectangleF(positionalShift, dimension, primaryClusterShapeWidth, laneLength);
                    lanes[key] = lanePosition;
                    positionalShift += primaryClusterShapeWidth;

                }
                else
                {
                    foreach (var shape in laneInfo.ShapesByLaneInfo[key])
                    {
                        primaryClusterShapeWidth = Math.Max(shape.Position.Y + shape.Size.Height, primaryClusterShapeWidth);
                        shape.Position = new PointF(shape.Position.X + dimension, shape.Position.Y + positionalShift);
                    }

                    primaryClusterShapeWidth += _laneOrthogonalDistance / 2f;
                    var lanePosition = new RectangleF(dimension, positionalShift, laneLength, primaryClusterShapeWidth);
                    lanes[key] = lanePosition;
                    positionalShift += primaryClusterShapeWidth;
                }
            }

            // Two fills alternated across lanes.
            var colors = new[]
            {
                ColorTranslator.FromHtml("#f0f0f0"),
                ColorTranslator.FromHtml("#f8f8f8")
            };
            var flipColors = true;
            // Each lane gets three transient shapes: a header strip at z 1, the lane name text at
            // z 2, and the lane body background at z 0.
            foreach (var laneInfoKvp in lanes)
            {
                var baseLane = renderDiagram.Storage.CreateTransientShape();
                baseLane.Item = renderDiagram.Storage.CreateTransientItem(ItemKind.GFX);
                if (orientation == Orientation.Horizontal)
                {
                    // The header is 4 thinner than the strip and sits directly in front of the
                    // lane body, which leaves a small gap between the two.
                    baseLane.Size = new SizeF(laneInfoKvp.Value.Width, dimension - 4);
                }
                else
                {
                    baseLane.Size = new SizeF(dimension - 4, laneInfoKvp.Value.Height);
                }

                if (orientation == Orientation.Horizontal)
                {
                    baseLane.Position = new PointF(laneInfoKvp.Value.X, laneInfoKvp.Value.Y - dimension);
                }
                else
                {
                    baseLane.Position = new PointF(laneInfoKvp.Value.X - dimension, laneInfoKvp.Value.Y);
                }

                baseLane.Pen = new PenInfo(DashStyle.Solid, 5, Color.White);
                baseLane.Brush = new BrushInfo { Color = colors[flipColors ? 0 : 1] };
                baseLane.ZIndex = 1;
                var laneText = renderDiagram.Storage.CreateTransientItem(ItemKind.TXT);
                laneText.Type = "TEXT";
                var laneBaseEntity = laneInfoKvp.Key.Entities.FirstOrDefault();
                // Only a RenderItem exposes the entity and name setters. Any other item type is
                // left without a lane name.
                if (laneText is RenderItem textItem)
                {
                    textItem.BaseEntity = laneBaseEntity;
                    textItem.Name = laneInfoKvp.Key.Name;
                }

                var laneTextShape = renderDiagram.Storage.CreateTransientShape();
                laneTextShape.Diagram = renderDiagram;

                laneTextShape.Item = laneText;
                // The text shape copies the header's size and position, so the name is drawn on
                // the header strip.
                laneTextShape.Size = baseLane.Size;
                laneTextShape.Position = baseLane.Position;
                laneTextShape.ZIndex = 2;
                var laneNameDisplay = renderDiagram.Storage.CreateTransientAttributeDisplay(laneTextShape, "AT_NAME");
                laneNameDisplay.DisplayFlags = AttributeDisplayFlags.SeparatorTop;
                laneNameDisplay.Alignment = AttributeDisplayAlignment.Center;
                laneNameDisplay.Port = AttributeDisplayPort.Header;
                laneNameDisplay.FontStyle = MethodHelper.GetPersistentFontStyle(renderDiagram.Storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method), renderDiagram.Storage, "DarkOnLight");
                var laneBackground = renderDiagram.Storage.CreateTransientShape();
                laneBackground.Item = renderDiagram.Storage.CreateTransientItem(ItemKind.GFX);
                laneBackground.Size = new SizeF(laneInfoKvp.Value.Size);
                laneBackground.Position = new PointF(laneInfoKvp.Value.X, laneInfoKvp.Value.Y);
                laneBackground.Pen = new PenInfo(DashStyle.Solid, 5, Color.White);
                var laneBackgroundBrush = new BrushInfo
                {
                    Color = colors[flipColors ? 0 : 1]
                };
                laneBackground.Brush = laneBackgroundBrush;
                // Flipped once per lane, so neighbouring lanes alternate fills. Header and body of
                // the same lane share one fill.
                flipColors = !flipColors;
                laneBackground.ZIndex = 0;
            }

            // The far corner over all lanes. Bands use it as their full extent across the lanes.
            var updateSize = new SizeF(0, 0);
            foreach (var laneInfoKvp in lanes)
            {
                updateSize.Width = Math.Max(updateSize.Width, laneInfoKvp.Value.Width + laneInfoKvp.Value.X);
                updateSize.Height = Math.Max(updateSize.Height, laneInfoKvp.Value.Height + laneInfoKvp.Value.Y);
            }

            shapeNumber = 0;
            var primaryClusterZIndex = 5;
            var primaryClusterPosition = dimension;
            // One band per primary cluster, with z-index 5 plus its index. OrEmpty makes the loop
            // run zero times without cluster information.
            foreach (var primaryClusterKvp in OrEmpty(clusterInformation?.PrimaryClusterMapping))
            {
                var primaryCluster = primaryClusterKvp.Key;

                markers = 0;
                foreach (var markup in secondaryMarkups)
                {
                    // The rows of this band are indices shapeNumber × n up to (shapeNumber + 1) ×
                    // n − 1, where n is this cluster's entry count. This relies on each primary
                    // cluster's rows being contiguous in SecondaryClusterMapping. Example: with n
                    // = 4, the second band counts rows 4 to 7.
                    if (markup.Key >= shapeNumber * primaryClusterKvp.Value.Values.Count && markup.Key <= ((shapeNumber + 1) * primaryClusterKvp.Value.Values.Count) - 1)
                    {
                        if ((markup.Value & 0b01) == 0b01)
                        {
                            markers++;
                        }

                        if ((markup.Value & 0b10) == 0b10)
                        {
                            markers++;
                        }
                    }
                }

                var primaryClusterShape = renderDiagram.Storage.CreateTransientShape();
                primaryClusterShape.Item = renderDiagram.Storage.CreateTransientItem(ItemKind.GFX);
                primaryClusterShape.ZIndex = primaryClusterZIndex + shapeNumber;
                if (orientation == Orientation.Horizontal)
                {
                    // The band height is this band's marker space plus its rows at the scaled row
                    // height, matching how shapes in these rows were offset.
                    primaryClusterShape.Size = new SizeF(updateSize.Width, (float)(markers * _connectionMinimumOrthogonalDistance + (maxSize.Height * resizeFactor * primaryClusterKvp.Value.Count)));
                    // Bands are stacked along the cluster axis starting at 'dimension'. The
                    // running total is stored in primaryClusterPosition.
                    primaryClusterShape.Position = new PointF(0, primaryClusterPosition);
                    // The numeric label is 1-based, and only horizontal orientation adds it.
                    CreateLabel(primaryClusterShape, renderDiagram, (shapeNumber + 1).ToString(), primaryClusterZIndex + shapeNumber);

                    primaryClusterPosition += primaryClusterShape.Size.Height;
                }
                else
                {
                    primaryClusterShape.Size = new SizeF((float)(markers * _connectionMinimumOrthogonalDistance + (maxSize.Width * resizeFactor * primaryClusterKvp.Value.Count)), updateSize.Height);
                    primaryClusterShape.Position = new PointF(primaryClusterPosition, 0);
                    primaryClusterPosition += primaryClusterShape.Size.Width;
                }

                // Only the first band also gets the overall PrimaryClusterText label. It is placed
                // 20 in from the band's start and one strip thickness before it, inside the header
                // area.
                if (primaryCluster == clusterInformation.PrimaryClusterMapping.ElementAt(0).Key)
                {
                    CreateLabel(primaryClusterShape, renderDiagram, clusterInformation.PrimaryClusterText, primaryClusterZIndex + shapeNumber, new PointF(primaryClusterShape.Position.X + 20, primaryClusterShape.Position.Y - dimension));
                }

                // Even bands get a white border and odd ones a transparent border. The fill is
                // always transparent, so the lane colours show through.
                var primaryClusterPenColor = shapeNumber % 2 != 0 ? Color.Transparent : Color.White;
                primaryClusterShape.Pen = new PenInfo(DashStyle.Solid, 6, primaryClusterPenColor);
                var primaryClusterBrush = new BrushInfo
                {
                    Color = Color.Transparent
                };
                primaryClusterShape.Brush = primaryClusterBrush;
                shapeNumber++;
            }

            var usedConnections = new List<IShape>();
            // Keeps connections that have any clustered source and any clustered target. The Where
            // is lazy and is evaluated in the loop below.
            var connections = sortGraphicalShapes.Where(x =>
            {
                if (x.Item.Kind == ItemKind.CXN)
                {
                    if (x.GetSourceShapes().Any(y => shapeClusterInfos?.ContainsKey(y.PrimaryKey) == true))
                    {
                        return x.GetTargetShapes().Any(y => shapeClusterInfos?.ContainsKey(y.PrimaryKey) == true);
                    }
                }

                return false;
            });
            foreach (var connection in connections)
            {
                // Runs after every shape has its final position, including the lane shift, because
                // routing reads those positions.
                CalculateInterpolationPoints(connection, orientation, _connectionMinimumOrthogonalDistance);
                connection.ZIndex += zIndexOffset;
                usedConnections.Add(connection);
            }

            // Hides every non-structure shape except the routed connections, including connections
            // that touch unclustered shapes.
            foreach (var shape in sortGraphicalShapes.Where(s => !ShapeUtility.IsStructureBuilding(s) && !s.In(usedConnections)))
            {
                shape.IsVisible = false;
            }

            renderDiagram.IsLayouted = true;

            return renderDiagram;
        }

        /// <summary>
        /// Adds a transient 100 × 100 text shape named by text, or "text" when text is null, linked
        /// to the band's item. Without a position it sits at the band's start, centred on the
        /// band's height. Example: a band at Y 120 with height 300 places the label at Y 120 + 150
        /// − 50 = 220. A null band adds nothing.
        /// </summary>
        private void CreateLabel(IShape primaryClusterShape, IDiagram diagram, string text, int zIndex, PointF? position = null)
        {
            if (primaryClusterShape == null)
            {
                return;
            }

            var PrimaryClusterText = primaryClusterShape.Storage.CreateTransientItem(ItemKind.TXT);
            PrimaryClusterText.Type = "TEXT";
            if (PrimaryClusterText is RenderItem TextItem)
            {
                TextItem.BaseEntity = primaryClusterShape.Item;
                TextItem.Name = text ?? "text";
            }

            var PrimaryClusterLabelShape = primaryClusterShape.Storage.CreateTransientShape();
            PrimaryClusterLabelShape.Diagram = diagram;
            PrimaryClusterLabelShape.Item = PrimaryClusterText;
            PrimaryClusterLabelShape.Size = new SizeF(100, 100);
            PrimaryClusterLabelShape.Position = position ?? new PointF(primaryClusterShape.Position.X, primaryClusterShape.Position.Y + (primaryClusterShape.Size.Height / 2) - (PrimaryClusterLabelShape.Size.Height / 2));
            PrimaryClusterLabelShape.ZIndex = zIndex;
            var PrimaryClusterLabelDisplay = primaryClusterShape.Storage.CreateTransientAttributeDisplay(PrimaryClusterLabelShape, "AT_NAME");
            PrimaryClusterLabelDisplay.DisplayFlags = AttributeDisplayFlags.SeparatorTop;
            PrimaryClusterLabelDisplay.Alignment = AttributeDisplayAlignment.Center;
            PrimaryClusterLabelDisplay.Port = AttributeDisplayPort.Header;
            PrimaryClusterLabelDisplay.FontStyle = MethodHelper.GetPersistentFontStyle(primaryClusterShape.Storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method), primaryClusterShape.Storage, "DarkOnLight");
        }

        /// <summary>
        /// Removes each structure shape that IsAllowed rejects and keeps the flow connected. Its
        /// connections to other structure shapes are deleted, and each structure predecessor is
        /// linked to each structure successor. Successors and later predecessors are then
        /// renumbered in z order starting from the removed shape's z-index. The list is copied with
        /// ToList first, so the deletions do not change the sequence being looped over.
        /// </summary>
        private void FilterAllowedShapes(IDiagram diagram)
        {
            var shapes = diagram.GetShapes().Where(s => ShapeUtility.IsStructureBuilding(s)).ToList();

            foreach (var shape in shapes)
            {
                if (!IsAllowed(shape))
                {
                    // Both lists are sorted by z-index, so renumbering keeps their relative order.
                    var predecessors = shape.GetConnectedSourceShapes().Where(s => ShapeUtility.IsStructureBuilding(s)).ToList();
                    predecessors.Sort((x, y) => x.ZIndex.CompareTo(y.ZIndex));
                    var successors = shape.GetConnectedTargetShapes().Where(s => ShapeUtility.IsStructureBuilding(s)).ToList();
                    successors.Sort((x, y) => x.ZIndex.CompareTo(y.ZIndex));
                    // The items iterated here are connection shapes, not successors. This loop
                    // deletes incoming connections whose source is a structure shape, and the next
                    // loop deletes outgoing ones whose target is one.
                    foreach (var successor in shape.GetSourceShapes().Where(c => c.GetSourceShapes().Any(s => ShapeUtility.IsStructureBuilding(s))))
                    {
                        successor.Storage.Delete(successor.PrimaryKey);
                    }

                    foreach (var successor in shape.GetTargetShapes().Where(c => c.GetTargetShapes().Any(s => ShapeUtility.IsStructureBuilding(s))))
                    {
                        successor.Storage.Delete(successor.PrimaryKey);
                    }

                    var zIndexPredecessors = shape.ZIndex;
                    foreach (var successor in successors)
                    {
                        successor.ZIndex = zIndexPredecessors++;

                        foreach (var predecessor in predecessors)
                        {
                            // Skips self-links and pairs that are already connected, so removing a
                            // chain of shapes does not add duplicate connections.
                            if (!predecessor.Equals(successor) && !predecessor.GetConnectedTargetShapes().Contains(successor))
                            {
                                var newConnection = predecessor.CreateConnection(successor);
                                if (newConnection.Type == "ETX_INVALID")
                                {
                                    // A new connection typed ETX_INVALID is kept but drawn with a
                                    // grey pen.
                                    newConnection.Pen = new PenInfo(newConnection.Pen.Style, newConnection.Pen.Width, ColorTranslator.FromHtml("#878787"));
                                }
                            }
                        }
                    }

                    // Predecessors that came after the removed shape in z order are moved after
                    // the renumbered successors.
                    foreach (var shape2 in predecessors.Where(s => s.ZIndex > shape.ZIndex))
                    {
                        shape2.ZIndex = zIndexPredecessors++;
                    }

                    shape.Storage.Delete(shape.PrimaryKey);
                    // Z-indices are recomputed after every removal, so the next rejected shape
                    // starts from updated values.
                    diagram.UpdateStructureZIndices();
                }
            }
        }

        /// <summary>
        /// Lets a foreach over a possibly null sequence run zero times.
        /// </summary>
        private static IEnumerable<T> OrEmpty<T>(IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        /// <summary>
        /// Corona shapes are always allowed. A structure connection is allowed when any of its
        /// source shapes is rejected. Any other shape is allowed when the allowed set is empty or
        /// contains its type.
        /// </summary>
        private bool IsAllowed(IShape shape)
        {
            if (ShapeUtility.IsCoronaShape(shape))
            {
                return true;
            }

            if (ShapeUtility.IsStructureConnection(shape) && shape.GetSourceShapes().Any(s => !IsAllowed(s)) && shape.GetSourceShapes().Any(s => !IsAllowed(s)))
            {
                return true;
            }

            if (_allowedShapeTypes.IsEmpty() || ((IEntity)shape).Type.In(_allowedShapeTypes))
            {
                return true;
            }

            return false;
        }
    }
}
