/*
 * Lays out process diagrams through a licensed COM layout library: structure shapes become flow
 * nodes, and each of them also gets a corona of its other neighbours, for which the flow grid must
 * make room. The constructor creates the layouter and the corona configuration once from the
 * settings. LayoutProcessDiagram adds nodes in Z order, maps node-index pairs to connection
 * shapes, runs the flow calculation and compression passes, widens cells for coronas, and writes
 * positions and edge paths back to the shapes. The nested LaneManager names lanes for pooled nodes
 * and later sizes the lanes from the calculated pools. Dispose releases the layouter.
 */
namespace Evvitor.Base.Rendering
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Method;

    using P_und_Z_CL32Lib;

    /// <summary>
    /// One instance holds one licensed layouter and its corona configuration for its whole
    /// lifetime, so several layouts can run on it; these COM objects are released only in Dispose.
    /// </summary>
    internal sealed class EvvitorProcessLayouter : ILayouter, IDisposable
    {
        #region Fields.

        /// <summary>
        /// The corona is calculated around this fixed centre point, together with CoronaCenterY.
        /// Results are made relative to the centre by subtracting it again, so a neighbour centred
        /// at 10120 gets an offset of 120.
        /// </summary>
        private const int CoronaCenterX = 10000;

        private const int CoronaCenterY = 10000;

        /// <summary>
        /// Key for edgeMap built from a source and a target node index, so nodes 2 and 5 give
        /// "2--&gt;5". The building loop writes the same format as a literal, so both must stay
        /// identical for flow edges to find their connection shapes.
        /// </summary>
        private const string EdgeMappingKeyFormat = "{0}-->{1}";

        private const short HorizontalOffset = 0;

        /// <summary>
        /// Written into the flow configuration first; the version-dependent sub-path depth
        /// calculation later replaces it or is passed alongside it.
        /// </summary>
        private const int PathSplitCoordinateIncrement = 1024;

        /// <summary>
        /// Booleans go to the COM library as shorts in the VARIANT_BOOL convention, where true is
        /// -1 and false is 0.
        /// </summary>
        private const short VBA_FALSE = 0;

        private const short VBA_TRUE = -1;

        private const short VerticalOffset = 0;

        /// <summary>
        /// Built once in the constructor from the settings and passed to every corona calculation;
        /// released in Dispose.
        /// </summary>
        private CoronaCfg _coronaCfg;

        private short _edgeSeparationSpace;

        /// <summary>
        /// Besides the flow lane spacing, this value sets the corona offsets (a quarter of it) and
        /// the margin added around corona cells (half of it on each side).
        /// </summary>
        private short _flowLaneSpacing;

        /// <summary>
        /// When null, LayoutProcessDiagram creates no LaneManager and adds nodes without pool
        /// names.
        /// </summary>
        private ContainingLanesGetter _getContainingLanes;

        /// <summary>
        /// Never null after construction, because the constructor falls back to a getter that
        /// returns the library's OcNone value.
        /// </summary>
        private CoronaLayoutClassGetter _getCoronaLayoutClass;

        /// <summary>
        /// When set, this getter decides node classes, which shapes count as structure objects and
        /// which are header objects; when null, three fixed item types are used instead.
        /// </summary>
        private FlowLayoutClassGetter _getFlowLayoutClass;

        /// <summary>
        /// The licensed library entry point; every list, configuration and version check goes
        /// through it.
        /// </summary>
        private Layouter _layouter;

        private string _licenseKey;

        private CoronaLayoutSettings _settings;

        private short _swimLaneSpacing;

        /// <summary>
        /// These factors scale the corona centre's width (parallel) and height (orthogonal) once a
        /// neighbour turns out to have a second shape beyond it; a centre width of 200 becomes 340
        /// and the height stays the same.
        /// </summary>
        private float SipocCoronaFactorOrthogonal = 1f;

        private float SipocCoronaFactorParallel = 1.7f;

        #endregion Fields.

        #region Life Cycle.

        /// <summary>
        /// Null spacings fall back to 100 for flow lanes and 0 for swim lanes and edge separation.
        /// Because the layouter is created here, a license failure surfaces at construction as a
        /// LicenseException, not later during a layout.
        /// </summary>
        internal EvvitorProcessLayouter(
            CoronaLayoutSettings settings,
            string licenseKey,
            short? flowLaneSpacing,
            short? swimLaneSpacing,
            short? edgeSeparationSpace)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            _settings = settings;
            _licenseKey = licenseKey;
            // The ?? operator replaces only null, so an explicit spacing of 0 is kept as 0.
            _flowLaneSpacing = flowLaneSpacing ?? 100;
            _swimLaneSpacing = swimLaneSpacing ?? 0;
            _edgeSeparationSpace = edgeSeparationSpace ?? 0;
            __CreateLayouterAndApplySettings();
        }

        #endregion Life Cycle.

        #region Methods.

        /// <summary>
        /// Uses the as operator, so an object that does not support T yields null instead of an
        /// exception.
        /// </summary>
        internal static T CastComObject<T>(object comObject)
            where T : class
        {
            return comObject as T;
        }

        /// <summary>
        /// Creates the object through the plain create export and wraps it as the typed interface
        /// through the query export. The finally block releases the raw pointer's reference even
        /// when the query throws, so the returned wrapper is what keeps the object alive.
        /// </summary>
        internal static P_und_Z_CL32Lib.Dimension CreateDimension()
        {
            IntPtr dispatchPointer = __CreateObject("CL.Dimension");
            try
            {
                return QueryInterfaceForDimension(dispatchPointer, "CL.Dimension");
            }
            finally
            {
                Marshal.Release(dispatchPointer);
                dispatchPointer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The same native export is declared once per return type, so the marshaller wraps the
        /// returned interface as the type each caller needs.
        /// </summary>
        [DllImport("P_und_Z_CL32.dll", EntryPoint = "QueryInterfaceA")]
        private static extern P_und_Z_CL32Lib.Dimension QueryInterfaceForDimension(
            IntPtr dispatchPointer,
            string className);

        internal static P_und_Z_CL32Lib.Extent CreateExtent()
        {
            IntPtr dispatchPointer = __CreateObject("CL.Extent");
            try
            {
                return QueryInterfaceForExtent(dispatchPointer, "CL.Extent");
            }
            finally
            {
                Marshal.Release(dispatchPointer);
                dispatchPointer = IntPtr.Zero;
            }
        }

        [DllImport("P_und_Z_CL32.dll", EntryPoint = "QueryInterfaceA")]
        private static extern P_und_Z_CL32Lib.Extent QueryInterfaceForExtent(
            IntPtr dispatchPointer,
            string className);

        /// <summary>
        /// Follows the same pattern as CreateDimension but goes through the licensed create export;
        /// the constructor treats a null result as a failed license.
        /// </summary>
        internal static P_und_Z_CL32Lib.Layouter CreateLicensedLayouter(string licenseKey)
        {
            IntPtr dispatchPointer = __CreateLicensedObject("CL.Layouter", licenseKey);
            try
            {
                return QueryInterfaceForLayouter(dispatchPointer, "CL.Layouter");
            }
            finally
            {
                Marshal.Release(dispatchPointer);
                dispatchPointer = IntPtr.Zero;
            }
        }

        [DllImport("P_und_Z_CL32.dll", EntryPoint = "QueryInterfaceA")]
        private static extern P_und_Z_CL32Lib.Layouter QueryInterfaceForLayouter(
            IntPtr dispatchPointer,
            string className);

        [DllImport("P_und_Z_CL32.dll", EntryPoint = "CreateLicensedObjectA")]
        private static extern IntPtr __CreateLicensedObject(
            string className,
            string licenseKey);

        [DllImport("P_und_Z_CL32.dll", EntryPoint = "CreateObjectA")]
        private static extern IntPtr __CreateObject(
            string className);

        [DllImport("P_und_Z_CL32.dll", EntryPoint = "VerifyLicenseA")]
        private static extern bool __VerifyLicense(string licenseKey);

        /// <summary>
        /// Converts a library point list into drawing points. The flow is always calculated
        /// vertically, so for horizontal layouts x and y are swapped: library point (40, 300)
        /// becomes (300, 40). A null list gives an empty array.
        /// </summary>
        internal static PointF[] FromPointList(PointList cxnPath, bool isVertical)
        {
            if (cxnPath == null)
            {
                return new PointF[0];
            }

            // The count is read once to size the array; the loop index is a short to match the
            // accessor calls.
            PointF[] points = new PointF[cxnPath.Count()];
            for (short i = 0; i < points.Length; i++)
            {
                if (isVertical)
                {
                    points[i] = new PointF(cxnPath.get_x(i), cxnPath.get_y(i));
                }
                else
                {
                    points[i] = new PointF(cxnPath.get_y(i), cxnPath.get_x(i));
                }
            }

            return points;
        }

        /// <summary>
        /// Structure objects become flow nodes, and with ignoresStructure they are kept out of
        /// coronas. With a flow class getter, only its out flag decides and the returned class is
        /// ignored; without a getter, only the three fixed item types count. A null shape is never
        /// a structure object.
        /// </summary>
        internal bool IsStructureObject(IShape objectShape)
        {
            if (objectShape == null)
            {
                return false;
            }

            if (_getFlowLayoutClass != null)
            {
                bool ignoreIfEmpty;
                _ = _getFlowLayoutClass(objectShape, out ignoreIfEmpty);
                return ignoreIfEmpty;
            }
            else
            {
                switch (objectShape.Item.Type)
                {
                    case "OT_FUNC":
                    case "OT_EVT":
                    case "OT_RULE":
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Builds a single corona around centerShape, calculates it and returns offsets for each
        /// neighbour relative to the centre, together with the corona bounds. With
        /// ignoresStructure, neighbours that are structure objects are left out. Every COM object
        /// created here is released before returning.
        /// </summary>
        public ICoronaLayout LayoutCoronaDiagram(IShape centerShape, bool ignoresStructure)
        {
            bool isVertical = true;
            _ = _settings.CellExtentX;
            // The offsets are a quarter of the flow lane spacing, so a spacing of 100 gives 25.
            var layout = new CoronaLayout(_layouter, _settings, isVertical)
            {
                CenterShape = centerShape,
                HorizontalOffset = (short)(_flowLaneSpacing / 4),
                VerticalOffset = (short)(_flowLaneSpacing / 4)
            };

            // Maps each neighbour's primary key to its corona position object; AddNodesAndEdges
            // fills it, and the results are read back from it after Calculate.
            var shapePositionMap = new SortedDictionary<IPrimaryKey, CoronaPosition>();
            CoronaList coronaList = CastComObject<P_und_Z_CL32Lib.CoronaList>(_layouter.CoronaList());
            Corona corona = CastComObject<P_und_Z_CL32Lib.Corona>(coronaList.AddCorona());
            // Only the centre is pushed as an object; neighbours get bare position objects, and
            // shapePositionMap ties each position back to its shape.
            corona.PushCenterObject(centerShape);

            // For a horizontal orientation the centre's width and height swap, matching how the
            // results are mapped back below.
            if (isVertical)
            {
                corona.CenterX = CoronaCenterX;
                corona.CenterY = CoronaCenterY;
                corona.CenterWidth = _settings.CoronaCenterWidth;
                corona.CenterHeight = _settings.CoronaCenterHeight;
            }
            else
            {
                corona.CenterX = CoronaCenterX;
                corona.CenterY = CoronaCenterY;
                corona.CenterWidth = _settings.CoronaCenterHeight;
                corona.CenterHeight = _settings.CoronaCenterWidth;
            }

            CoronaPositionList positionList = CastComObject<P_und_Z_CL32Lib.CoronaPositionList>(corona.CoronaPositionList());

            // The neighbours must be added before Calculate, because the position objects are read
            // only after the calculation.
            AddNodesAndEdges(centerShape, ignoresStructure, layout, shapePositionMap, corona, positionList);

            corona.Calculate(_coronaCfg, _settings.SuppressesUnassignedObjectClasses ? VBA_TRUE : VBA_FALSE, _settings.UsesMaximumCompression ? VBA_TRUE : VBA_FALSE);

            // Bounds come back in absolute corona coordinates; the wrapper is released right after
            // its four values are read.
            Dimension totalBoundings = CastComObject<P_und_Z_CL32Lib.Dimension>(corona.TotalBoundings());
            float left = totalBoundings.Left;
            float top = totalBoundings.Top;
            float width = totalBoundings.Width();
            float height = totalBoundings.Height();
            Marshal.ReleaseComObject(totalBoundings);

            if (isVertical)
            {
                // Moves the bounds so that the centre becomes the origin and grows them by
                // MinOrthoDist on every side. Left 9880, top 9950, width 300, height 120 and
                // MinOrthoDist 10 give (-130, -60, 320, 140).
                layout.CoronaBounds = new RectangleF(left - CoronaCenterX - _settings.MinOrthoDist, top - CoronaCenterY - _settings.MinOrthoDist, width + _settings.MinOrthoDist * 2, height + _settings.MinOrthoDist * 2);
            }
            else
            {
                layout.CoronaBounds = new RectangleF(top - CoronaCenterX - _settings.MinOrthoDist, left - CoronaCenterY - _settings.MinOrthoDist, height + _settings.MinOrthoDist * 2, width + _settings.MinOrthoDist * 2);
            }

            // Only neighbours that AddNodesAndEdges registered in CoronaOffsets get results. The
            // offset is the position's centre minus the corona centre, with axes swapped for
            // horizontal layouts.
            foreach (var item in shapePositionMap)
            {
                if (layout.CoronaOffsets.ContainsKey(item.Key))
                {
                    if (isVertical)
                    {
                        layout.CoronaOffsets[item.Key].Offset = new PointF(item.Value.CenterX - CoronaCenterX, item.Value.CenterY - CoronaCenterY);
                    }
                    else
                    {
                        layout.CoronaOffsets[item.Key].Offset = new PointF(item.Value.CenterY - CoronaCenterX, item.Value.CenterX - CoronaCenterY);
                    }

                    // Anchors and ratio are copied exactly as the library reports them.
                    layout.CoronaOffsets[item.Key].Anchor1 = item.Value.CxnAnchor1;
                    layout.CoronaOffsets[item.Key].Anchor2 = item.Value.CxnAnchor2;
                    layout.CoronaOffsets[item.Key].Ratio = item.Value.CxnRatio;
                }
            }

            // Release runs innermost first: each position wrapper, then the position list, the
            // corona and the corona list.
            foreach (var item in shapePositionMap.Values)
            {
                if (item != null)
                {
                    Marshal.ReleaseComObject(item);
                }
            }

            shapePositionMap.Clear();

            if (positionList != null)
            {
                Marshal.ReleaseComObject(positionList);
            }

            positionList = null;

            if (corona != null)
            {
                Marshal.ReleaseComObject(corona);
            }

            corona = null;

            // Empties the layouter's corona list before its wrapper is released, so a later call
            // does not still find this corona in it.
            if (coronaList != null)
            {
                coronaList.ClearCoronas();
            }

            if (coronaList != null)
            {
                Marshal.ReleaseComObject(coronaList);
            }

            coronaList = null;

            return layout;
        }

        /// <summary>
        /// Lays out every shape of the diagram through the overload below.
        /// </summary>
        public void LayoutProcessDiagram(
            Evvitor.Base.Framework.IDiagram diagram,
            bool isVertical,
            short horizontalCompressionLevels,
            short verticalCompressionLevels)
        {
            LayoutProcessDiagram(diagram.GetShapes(), isVertical, horizontalCompressionLevels, verticalCompressionLevels);
        }

        /// <summary>
        /// Runs the whole flow layout: it builds nodes and the edge map, configures and calculates
        /// the flow, compresses it, enlarges cells for coronas, sizes lanes, and then writes shape
        /// positions, applies coronas and sets connection paths. The flow is always calculated
        /// vertically; for horizontal layouts, sizes and coordinates are swapped on the way in and
        /// out. With no structure shapes, the flow configuration steps are skipped and the later
        /// loops run over empty maps.
        /// </summary>
        public void LayoutProcessDiagram(
            IEnumerable<Evvitor.Base.Framework.IShape> shapes,
            bool isVertical,
            short horizontalCompressionLevels,
            short verticalCompressionLevels)
        {
            // Maps the primary key of each structure shape to its flow node; the Add call below
            // throws if two structure shapes share a primary key.
            var shapeNodeMap = new SortedDictionary<IPrimaryKey, FlowNode>();
            // Maps an edge key of the form "source-->target", made of node indices, to the
            // connection shape drawn for that edge.
            var edgeMap = new SortedDictionary<string, Evvitor.Base.Framework.IShape>();
            // Holds the coronas that found at least one neighbour; they are applied and disposed
            // only after node positions are set.
            var sipocLayouts = new List<ICoronaLayout>();

            // The version is read once here for the path call at the end; the checks in the middle
            // read it again from the layouter.
            float version = _layouter.Version;
            var flowLayout = CastComObject<P_und_Z_CL32Lib.Flow>(_layouter.Flow());

            // Lanes are handled only when the settings supply a containing-lanes getter.
            EvvitorProcessLayouter.LaneManager laneManager = null;
            if (_getContainingLanes != null)
            {
                laneManager = new LaneManager(_getContainingLanes);
            }

            // Build.
            List<Evvitor.Base.Framework.IShape> structureShapes = new List<Evvitor.Base.Framework.IShape>(shapes).FindAll(new System.Predicate<Evvitor.Base.Framework.IShape>((shape) =>
            {
                return this.IsStructureObject(shape);
            }));

            // After the filter above keeps only structure objects, they are sorted by Z index. A
            // shape's index in this list is its flow node index, used in predecessor strings and
            // edge keys, so it must match the order of the AddFlowNode calls below.
            structureShapes.Sort(new System.Comparison<Evvitor.Base.Framework.IShape>((left, right) =>
            {
                return left.ZIndex - right.ZIndex;
            }));

            for (short structureShapeIndex = 0; structureShapeIndex < structureShapes.Count; structureShapeIndex++)
            {
                Evvitor.Base.Framework.IShape informationShape = structureShapes[(int)structureShapeIndex];
                short nodeClass = GetNodeClass(informationShape);

                // Neighbours that are structure objects are excluded from the corona, because they
                // are flow nodes themselves; only coronas with at least one neighbour are kept.
                CoronaLayout coronaLayout = LayoutCoronaDiagram(informationShape, true) as CoronaLayout;
                if (coronaLayout.CoronaOffsets.Count > 0)
                {
                    sipocLayouts.Add(coronaLayout);
                }

                // Collects the node indices of structure predecessors. Predecessors at indices 0
                // and 2 give "0 2 ", which becomes "0,2" after Trim and Replace and is passed to
                // the node as its predecessor string.
                StringBuilder roleBarSB = new StringBuilder();
                foreach (Evvitor.Base.Framework.IShape connectionShape in informationShape.GetSourceShapes())
                {
                    Evvitor.Base.Framework.IShape input = null;
                    // Only the first source of each incoming connection counts as the predecessor;
                    // input stays null when the connection has none, and IsStructureObject reports
                    // false for null.
                    foreach (Evvitor.Base.Framework.IShape sourceShape in connectionShape.GetSourceShapes())
                    {
                        input = sourceShape;
                        break;
                    }

                    if (IsStructureObject(input))
                    {
                        // A structure predecessor that is not among the passed shapes has index -1
                        // and is skipped.
                        int inIndex = structureShapes.IndexOf(input);

                        if (inIndex >= 0)
                        {
                            roleBarSB.AppendFormat("{0} ", inIndex);
                            // This is an indexer assignment, so a second connection between the
                            // same two nodes replaces the first, and only the last one receives a
                            // path.
                            edgeMap[string.Format("{0}-->{1}", inIndex, structureShapeIndex)] = connectionShape;
                        }
                    }
                }

                FlowNode flowNode;
                // Without lanes, nodes are added directly, with width and height swapped for
                // horizontal layouts.
                if (laneManager == null)
                {
                    flowNode = CastComObject<P_und_Z_CL32Lib.FlowNode>(
                        isVertical ?
                        flowLayout.AddFlowNode(-1, -1, (short)informationShape.Size.Width, (short)informationShape.Size.Height, nodeClass, roleBarSB.ToString().Trim().Replace(' ', ','), "") :
                        flowLayout.AddFlowNode(-1, -1, (short)informationShape.Size.Height, (short)informationShape.Size.Width, nodeClass, roleBarSB.ToString().Trim().Replace(' ', ','), ""));
                }
                else
                {
                    string primaryLaneName;
                    string secondaryLaneName;

                    // CalculateLaneNames(...) than AddFlowNodePooled(...)

                    if (isVertical)
                    {
                        // Lane names are requested in primary-then-secondary order for vertical
                        // layouts and swapped for horizontal ones, so that they follow the swapped
                        // axes.
                        laneManager.CalculateLaneNames(informationShape, out primaryLaneName, out secondaryLaneName);
                    }
                    else
                    {
                        laneManager.CalculateLaneNames(informationShape, out secondaryLaneName, out primaryLaneName);
                    }

                    flowNode = CastComObject<P_und_Z_CL32Lib.FlowNode>(
                        flowLayout.AddFlowNodePooled(-1, -1, (short)(isVertical ? informationShape.Size.Width : informationShape.Size.Height), (short)(isVertical ? informationShape.Size.Height : informationShape.Size.Width), nodeClass, roleBarSB.ToString().Trim().Replace(' ', ','), "", primaryLaneName, secondaryLaneName));

                    // Only pooled nodes get a debugging name.
                    flowNode.NodeName = StorageUtility.GetDebuggingName(informationShape, true);
                }

                shapeNodeMap.Add(informationShape.PrimaryKey, flowNode);
            }

            // The flow configuration is fetched even when there are no nodes, so that the release
            // at the end covers every case.
            FlowCfg flowConfig = CastComObject<P_und_Z_CL32Lib.FlowCfg>(_layouter.FlowCfg());
            if (shapeNodeMap.Count > 0)
            {
                flowConfig.PathSplitCoordinateIncrement = PathSplitCoordinateIncrement;
                flowConfig.UseSingleAnchorForPathSplit = VBA_FALSE;
                flowConfig.UseVerticalLayout = VBA_TRUE;
                flowConfig.LaneSpacing = _flowLaneSpacing;
                flowConfig.PoolSpacing = _swimLaneSpacing;
                flowConfig.ShrinkEdgeOnlyLanes = VBA_FALSE;
                flowConfig.EdgeSeparationSpace = _edgeSeparationSpace;
                // For more than 150 nodes, the 0x30 bits of both levels are cleared: 0x35 (53)
                // becomes 0x05 (5). Because bit 32 is then clear, the extra 32-level compression
                // pass below never runs for such diagrams.
                if (shapeNodeMap.Count > 150)
                {
                    horizontalCompressionLevels ^= (short)(horizontalCompressionLevels & 0x30);
                    verticalCompressionLevels ^= (short)(verticalCompressionLevels & 0x30);
                }

                flowConfig.HorizontalCompressionLevels = horizontalCompressionLevels;
                flowConfig.VerticalCompressionLevels = verticalCompressionLevels;

                flowConfig.RoutePassingEdgesLaneExcepting = VBA_TRUE;
                flowConfig.RenewEdgesDuringCompression = VBA_TRUE;

                // Runs once all nodes and their predecessor strings are in place, before
                // successors are sorted and the basic layout is calculated.
                flowLayout.EvolveNodeSuccsFromPredecs();
                // Version checks here allow for a 0.005 tolerance: successors are sorted for
                // versions above 3.955. The 4.1 and 4.2 checks below compare without a tolerance.
                if (_layouter.Version - 0.005f > 3.95f)
                {
                    flowLayout.SortFlowNodeSuccessors(flowConfig, _layouter.SortAscendingLaneconform);
                }

                // Newer versions return the increment, which is assigned; older versions receive
                // the sub-path depth through a method call on the configuration.
                if (_layouter.Version >= 4.1f)
                {
                    flowConfig.PathSplitCoordinateIncrement = flowLayout.CalculateSubPathDepthEx();
                }
                else
                {
                    flowConfig.PathSplitCoordinateIncrementEx(flowLayout.CalculateSubPathDepth());
                }

                // Pools are ordered before the basic layout is calculated.
                if (laneManager != null)
                {
                    laneManager.ReOrderLanes(flowLayout, isVertical);
                }

                if (_layouter.Version >= 4.2f)
                {
                    flowConfig.ReturnEdgeDetection = _layouter.ReturnEdgeDetectionReverseMainDirectionSideEntrance;
                }

                // The order is the basic layout, then automatic edges, then compression.
                flowLayout.CalculateBasicLayout(flowConfig);
                flowLayout.AddAutomaticFlowEdges(flowConfig, VBA_TRUE);

                // Bit 32 requests an extra compression pass at level 32 alone, and it is stripped
                // for the normal passes. Levels of 35 give hasToCompressHorz true and hLevels 3.
                bool hasToCompressHorz = (horizontalCompressionLevels & 32) == 32;
                bool hasToCompressVert = (verticalCompressionLevels & 32) == 32;
                short hLevels = (short)(hasToCompressHorz ? horizontalCompressionLevels - 32 : horizontalCompressionLevels);
                short vLevels = (short)(hasToCompressVert ? verticalCompressionLevels - 32 : verticalCompressionLevels);

                flowConfig.HorizontalCompressionLevels = hLevels;
                flowConfig.VerticalCompressionLevels = vLevels;
                // Vertical layouts compress height and then width, and repeat the pass at level 32
                // on the flagged axis. With both flags, vertical is set to 32 first and horizontal
                // only for the final width pass, so the middle width pass still uses the stripped
                // horizontal level.
                if (isVertical)
                {
                    flowLayout.CompressHeight(flowConfig);
                    flowLayout.CompressWidth(flowConfig);
                    if (hasToCompressVert && hasToCompressHorz)
                    {
                        flowConfig.VerticalCompressionLevels = (short)32;
                        flowLayout.CompressHeight(flowConfig);
                        flowLayout.CompressWidth(flowConfig);
                        flowConfig.HorizontalCompressionLevels = (short)32;
                        flowLayout.CompressWidth(flowConfig);
                    }
                    else if (hasToCompressVert)
                    {
                        flowConfig.VerticalCompressionLevels = (short)32;
                        flowLayout.CompressHeight(flowConfig);
                        flowLayout.CompressWidth(flowConfig);
                    }
                    else if (hasToCompressHorz)
                    {
                        flowConfig.HorizontalCompressionLevels = (short)32;
                        flowLayout.CompressWidth(flowConfig);
                        flowLayout.CompressHeight(flowConfig);
                    }
                    else
                    {
                        flowLayout.CompressWidth(flowConfig);
                        flowLayout.CompressHeight(flowConfig);
                    }
                }
                else
                {
                    // Horizontal layouts mirror the vertical case, with the roles of the width and
                    // height passes swapped.
                    flowLayout.CompressWidth(flowConfig);
                    flowLayout.CompressHeight(flowConfig);
                    if (hasToCompressHorz && hasToCompressVert)
                    {
                        flowConfig.HorizontalCompressionLevels = (short)32;
                        flowLayout.CompressWidth(flowConfig);
                        flowLayout.CompressHeight(flowConfig);
                        flowConfig.VerticalCompressionLevels = (short)32;
                        flowLayout.CompressHeight(flowConfig);
                    }
                    else if (hasToCompressHorz)
                    {
                        flowConfig.HorizontalCompressionLevels = (short)32;
                        flowLayout.CompressWidth(flowConfig);
                        flowLayout.CompressHeight(flowConfig);
                    }
                    else if (hasToCompressVert)
                    {
                        flowConfig.VerticalCompressionLevels = (short)32;
                        flowLayout.CompressHeight(flowConfig);
                        flowLayout.CompressWidth(flowConfig);
                    }
                    else
                    {
                        flowLayout.CompressHeight(flowConfig);
                        flowLayout.CompressWidth(flowConfig);
                    }
                }

                // Restores the levels as they were before bit 32 was stripped, including the
                // clearing done above for large diagrams.
                flowConfig.HorizontalCompressionLevels = horizontalCompressionLevels;
                flowConfig.VerticalCompressionLevels = verticalCompressionLevels;

                // Cells are enlarged for coronas only after this call, and node positions are read
                // only after both.
                flowLayout.CalculateRealWorldCoordinates(flowConfig);

                foreach (CoronaLayout layout in sipocLayouts)
                {
                    // Each cell that holds a corona center grows so that the whole corona plus
                    // half a lane spacing fits on each side of the center. The bounds are
                    // relative to the center, so bounds left -120 and lane spacing 100 give
                    // widthLeft = 120 + 50 = 170.
                    if (shapeNodeMap.ContainsKey(layout.CenterShape.PrimaryKey))
                    {
                        float widthLeft = -layout.CoronaBounds.Left + (_flowLaneSpacing / 2f);
                        float widthRight = layout.CoronaBounds.Right + (_flowLaneSpacing / 2f);
                        float heightTop = -layout.CoronaBounds.Top + (_flowLaneSpacing / 2f);
                        float heightBottom = layout.CoronaBounds.Bottom + (_flowLaneSpacing / 2f);

                        if (isVertical)
                        {
                            // The larger side is doubled and used for the whole cell. A widthLeft
                            // of 170 and a widthRight of 140 give a width of 340.
                            float width = (widthLeft > widthRight ? widthLeft : widthRight) * 2;
                            float height = (heightTop > heightBottom ? heightTop : heightBottom) * 2;

                            // Cells only grow: a column or row that is already wider or taller
                            // keeps its size. The int cast truncates, so 340.5 becomes 340.
                            if (width > flowLayout.get_ColumnWidth(shapeNodeMap[layout.CenterShape.PrimaryKey].Column))
                            {
                                flowLayout.set_ColumnWidth(shapeNodeMap[layout.CenterShape.PrimaryKey].Column, (int)width);
                            }

                            if (height > flowLayout.get_RowHeight(shapeNodeMap[layout.CenterShape.PrimaryKey].Row))
                            {
                                flowLayout.set_RowHeight(shapeNodeMap[layout.CenterShape.PrimaryKey].Row, (int)height);
                            }
                        }
                        else
                        {
                            // Horizontal layouts set the parts before and behind the node
                            // separately, so each side of an asymmetric corona gets only the space
                            // it needs.
                            short PART_BEFORE = 0;
                            short PART_BEHIND = 1;
                            int column = shapeNodeMap[layout.CenterShape.PrimaryKey].Column;
                            if (widthLeft > flowLayout.get_ColumnWidthPart(column, PART_BEFORE))
                            {
                                flowLayout.set_ColumnWidthPart(column, PART_BEFORE, (int)widthLeft);
                            }

                            if (widthRight > flowLayout.get_ColumnWidthPart(column, PART_BEHIND))
                            {
                                flowLayout.set_ColumnWidthPart(column, PART_BEHIND, (int)widthRight);
                            }

                            int row = shapeNodeMap[layout.CenterShape.PrimaryKey].Row;
                            if (heightTop > flowLayout.get_RowHeightPart(row, PART_BEFORE))
                            {
                                flowLayout.set_RowHeightPart(row, PART_BEFORE, (int)heightTop);
                            }

                            if (heightBottom > flowLayout.get_RowHeightPart(row, PART_BEHIND))
                            {
                                flowLayout.set_RowHeightPart(row, PART_BEHIND, (int)heightBottom);
                            }
                        }
                    }
                }
            }

            // Header shapes are object items to which the flow class getter gives no class;
            // UpdateLaneLayout places them at the start of their pools instead of in the flow.
            if (laneManager != null)
            {
                var headerShapes = new List<Evvitor.Base.Framework.IShape>(shapes).FindAll(new System.Predicate<Evvitor.Base.Framework.IShape>((shape) =>
                {
                    return StorageUtility.IsObjectItem(shape.Item) && IsHeaderObject(shape);
                }));

                // The spacing sum is clamped before the cast, so 30000 + 30000 = 60000 becomes
                // 32767.
                laneManager.UpdateLaneLayout(flowLayout, isVertical, (short)Math.Min(_swimLaneSpacing + _flowLaneSpacing, short.MaxValue), headerShapes);
            }

            // Loads each structure shape again from its primary key and places it at its node's
            // real-world position, swapping x and y for horizontal layouts.
            foreach (var item in shapeNodeMap)
            {
                Evvitor.Base.Framework.IShape shape = item.Key.Load() as Evvitor.Base.Framework.IShape;

                if (isVertical)
                {
                    shape.Position = new PointF(item.Value.RealWorldX(flowLayout), item.Value.RealWorldY(flowLayout));
                }
                else
                {
                    shape.Position = new PointF(item.Value.RealWorldY(flowLayout), item.Value.RealWorldX(flowLayout));
                }
            }

            // Coronas are applied only now, once their centre shapes have their final positions,
            // because their offsets are relative to the centre; each one is disposed right after.
            foreach (CoronaLayout layout in sipocLayouts)
            {
                layout.Apply(false);
                layout.Dispose();
            }

            // Only flow edges whose source and target indices match an edgeMap key update a
            // connection shape; any other edge is ignored.
            FlowEdgeList pathEdges = CastComObject<P_und_Z_CL32Lib.FlowEdgeList>(flowLayout.FlowEdgeList());
            for (short edgeIndex = 0; edgeIndex < pathEdges.Count(); edgeIndex++)
            {
                P_und_Z_CL32Lib.FlowEdge edge = CastComObject<P_und_Z_CL32Lib.FlowEdge>(pathEdges.FlowEdge(edgeIndex));
                Evvitor.Base.Framework.IShape connectionShape = null;

                if (edgeMap.TryGetValue(string.Format(EdgeMappingKeyFormat, edge.Source, edge.Target), out connectionShape))
                {
                    PointList path = null;
                    // Below version 3.495, the older coordinate call without the configuration is
                    // used.
                    if (version + 0.005f < 3.5f)
                    {
                        path = CastComObject<P_und_Z_CL32Lib.PointList>(edge.RealWorldCoordinateList(flowLayout));
                    }
                    else
                    {
                        path = CastComObject<P_und_Z_CL32Lib.PointList>(edge.RealWorldCoordinateList2(flowLayout, flowConfig));
                    }

                    // Uses the same conversion as FromPointList, including the axis swap for
                    // horizontal layouts.
                    PointF[] points = new PointF[path.Count()];
                    for (short pathIndex = 0; pathIndex < path.Count(); pathIndex++)
                    {
                        if (isVertical)
                        {
                            points[pathIndex] = new PointF(path.get_x(pathIndex), path.get_y(pathIndex));
                        }
                        else
                        {
                            points[pathIndex] = new PointF(path.get_y(pathIndex), path.get_x(pathIndex));
                        }
                    }

                    connectionShape.Points = points;
                }
            }

            // Node wrappers are released only after every position has been read from them.
            foreach (FlowNode node in shapeNodeMap.Values)
            {
                Marshal.ReleaseComObject(node);
            }

            if (flowConfig != null)
            {
                Marshal.ReleaseComObject(flowConfig);
            }

            flowConfig = null;
        }

        /// <summary>
        /// Releases the corona configuration and then the layouter. The layouter's wrapper count is
        /// decremented until it reaches zero, so every reference the runtime wrapper holds is
        /// dropped. Both fields are nulled, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_coronaCfg != null)
            {
                Marshal.ReleaseComObject(_coronaCfg);
            }

            _coronaCfg = null;

            if (_layouter != null)
            {
                while (Marshal.ReleaseComObject(_layouter) > 0);
            }

            _layouter = null;
        }

        /// <summary>
        /// Fills the corona around centerShape. It collects visible predecessors and successors
        /// with their corona classes, lets HandleMaxCoronaPerLane hide surplus ones and add
        /// placeholders, sorts them by Z index, registers each in CoronaOffsets and adds one corona
        /// position per neighbour. Neighbours that lead on to a further shape are marked as SIPOC
        /// and enlarge the corona centre.
        /// </summary>
        private void AddNodesAndEdges(IShape centerShape, bool ignoresStructure, CoronaLayout coronaLayout, SortedDictionary<IPrimaryKey, P_und_Z_CL32Lib.CoronaPosition> shapePositionMap, P_und_Z_CL32Lib.Corona corona, P_und_Z_CL32Lib.CoronaPositionList positionList)
        {
            var predecessors = new List<Tuple<IShape, int>>();
            var successors = new List<Tuple<IShape, int>>();
            // A predecessor is the first source of each connection that ends at the centre; its
            // corona class comes from the connection shape, not from the neighbour itself.
            foreach (IShape connectionShape in centerShape.GetSourceShapes())
            {
                IShape predecessorShape = connectionShape.GetSourceShapes().FirstOrDefault();
                if (predecessorShape != null && predecessorShape.IsVisible)
                {
                    // With ignoresStructure, structure neighbours are skipped.
                    if (!ignoresStructure || !IsStructureObject(predecessorShape))
                    {
                        predecessors.Add(Tuple.Create(
                            predecessorShape,
                            GetObjectClass(connectionShape)));
                    }
                }
            }

            foreach (IShape connectionShape in centerShape.GetTargetShapes())
            {
                IShape successorShape = connectionShape.GetTargetShapes().FirstOrDefault();
                if (successorShape != null && successorShape.IsVisible)
                {
                    if (!ignoresStructure || !IsStructureObject(successorShape))
                    {
                        successors.Add(Tuple.Create(
                            successorShape,
                            GetObjectClass(connectionShape)));
                    }
                }
            }

            // HandleMaxCoronaPerLane works on a copy of both lists while the callbacks edit the
            // originals. Tuple uses value equality, so Remove takes out the entry with the same
            // shape and class from whichever list holds it.
            HandleMaxCoronaPerLane(
                centerShape,
                new List<Tuple<IShape, int>>(predecessors.Concat(successors)),
                (shape, lane) =>
                {
                    predecessors.Remove(Tuple.Create(shape, lane));
                    successors.Remove(Tuple.Create(shape, lane));
                },
                (shape, lane) =>
                {
                    predecessors.Add(Tuple.Create(shape, lane));
                },
                (shape, lane) =>
                {
                    successors.Add(Tuple.Create(shape, lane));
                });

            // Sorting by Z index fixes the order in which corona positions are added.
            predecessors.Sort((left, right) => left.Item1.ZIndex - right.Item1.ZIndex);
            successors.Sort((left, right) => left.Item1.ZIndex - right.Item1.ZIndex);

            foreach (var kvp in predecessors)
            {
                var shape = kvp.Item1;
                // Offset entries are keyed by primary key, so a shape reached over two connections
                // gets a single entry, and its later corona position replaces the earlier one in
                // shapePositionMap.
                if (!coronaLayout.CoronaOffsets.ContainsKey(shape.PrimaryKey))
                {
                    coronaLayout.CoronaOffsets.Add(shape.PrimaryKey, new CoronaOffsetInfo());
                    coronaLayout.CoronaOffsets[shape.PrimaryKey].FullShapeSize = shape.Size;
                }

                // For inputs, the SIPOC check follows the neighbour's first incoming connection to
                // that connection's first source; when such a shape exists, the neighbour is drawn
                // together with it.
                if (shape.GetSourceShapes().IsNotEmpty())
                {
                    IShape secondPreShape = null;
                    IShape firstPreShape = shape.GetSourceShapes().FirstOrDefault();
                    if (firstPreShape != null)
                    {
                        secondPreShape = firstPreShape.GetSourceShapes().FirstOrDefault();
                    }

                    if (secondPreShape != null)
                    {
                        coronaLayout.CoronaOffsets[shape.PrimaryKey].IsSipoc = true;
                        coronaLayout.CoronaOffsets[shape.PrimaryKey].IsSipocInput = true;
                        coronaLayout.CoronaOffsets[shape.PrimaryKey].SipocShape = secondPreShape;
                        // The widening is set on the corona itself, so one SIPOC neighbour
                        // enlarges the centre for the whole corona, for example from a width of
                        // 200 to 340.
                        corona.CenterWidth = (int)(_settings.CoronaCenterWidth * SipocCoronaFactorParallel);
                        corona.CenterHeight = (int)(_settings.CoronaCenterHeight * SipocCoronaFactorOrthogonal);

                        // The combined size places both shapes side by side: widths of 120 and 80
                        // with a CoronaMinHorzDist of 20 give 220, and the height is the larger of
                        // the two.
                        float width = shape.Size.Width + secondPreShape.Size.Width + _settings.CoronaMinHorzDist;
                        float height = Math.Max(shape.Size.Height, secondPreShape.Size.Height);
                        coronaLayout.CoronaOffsets[shape.PrimaryKey].FullShapeSize = new SizeF(width, height);
                    }
                }

                // Each neighbour gets its own position object carrying the corona class, which the
                // calculation uses to place it in a lane.
                CoronaPosition shapePosition = CastComObject<P_und_Z_CL32Lib.CoronaPosition>(positionList.AddCoronaPosition());
                shapePosition.ObjClass = kvp.Item2;
                shapePositionMap[shape.PrimaryKey] = shapePosition;
            }

            foreach (var kvp in successors)
            {
                var shape = kvp.Item1;
                if (!coronaLayout.CoronaOffsets.ContainsKey(shape.PrimaryKey))
                {
                    coronaLayout.CoronaOffsets.Add(shape.PrimaryKey, new CoronaOffsetInfo());
                    coronaLayout.CoronaOffsets[shape.PrimaryKey].FullShapeSize = shape.Size;
                }

                // Outputs use the same check in the target direction.
                if (shape.GetTargetShapes().IsNotEmpty())
                {
                    IShape secondPreShape = null;
                    IShape firstPreShape = shape.GetTargetShapes().FirstOrDefault();
                    if (firstPreShape != null)
                    {
                        secondPreShape = firstPreShape.GetTargetShapes().FirstOrDefault();
                    }

                    if (secondPreShape != null)
                    {
                        // The further shape takes over the connection's visibility. When it is
                        // hidden, the successor is skipped before a corona position is created, so
                        // it keeps its offset entry but never receives a calculated offset.
                        secondPreShape.IsVisible = firstPreShape.IsVisible;

                        if (!secondPreShape.IsVisible)
                        {
                            continue;
                        }

                        coronaLayout.CoronaOffsets[shape.PrimaryKey].IsSipoc = true;
                        coronaLayout.CoronaOffsets[shape.PrimaryKey].IsSipocInput = false;
                        coronaLayout.CoronaOffsets[shape.PrimaryKey].SipocShape = secondPreShape;
                        corona.CenterWidth = (int)(_settings.CoronaCenterWidth * SipocCoronaFactorParallel);
                        corona.CenterHeight = (int)(_settings.CoronaCenterHeight * SipocCoronaFactorOrthogonal);

                        float width = shape.Size.Width + secondPreShape.Size.Width + _settings.CoronaMinHorzDist;
                        float height = Math.Max(shape.Size.Height, secondPreShape.Size.Height);
                        coronaLayout.CoronaOffsets[shape.PrimaryKey].FullShapeSize = new SizeF(width, height);
                    }
                }

                CoronaPosition shapePosition = CastComObject<P_und_Z_CL32Lib.CoronaPosition>(positionList.AddCoronaPosition());
                shapePosition.ObjClass = kvp.Item2;
                shapePositionMap[shape.PrimaryKey] = shapePosition;
            }
        }

        /// <summary>
        /// Finds the connection shape linking shape and otherShape: first an outgoing one whose
        /// targets contain otherShape, otherwise an incoming one whose sources contain it, and null
        /// if neither exists.
        /// </summary>
        private IShape GetConnectionShape(Evvitor.Base.Framework.IShape shape, Evvitor.Base.Framework.IShape otherShape)
        {
            return shape.GetTargetShapes().FirstOrDefault(c => c.GetTargetShapes().Contains(otherShape)) ??
                shape.GetSourceShapes().FirstOrDefault(c => c.GetSourceShapes().Contains(otherShape));
        }

        /// <summary>
        /// Builds the localized text for a placeholder that stands in for hidden corona shapes,
        /// combining the count with the display name of the matching connected-items entry. Returns
        /// null when the detail content has no connected-items entry for the item type and
        /// connection type.
        /// </summary>
        private static string GetMoreHint(
            Evvitor.Base.Framework.IShape shape,
            VirtualStorage storage,
            string itemType,
            string connectionType,
            int count,
            CultureInfo culture)
        {
            IItem item = shape.Item;
            var context = storage.Token.Context;
            var releaseCycleElementType = context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(item);
            // The filter candidates are the item type plus the release cycle element's container,
            // version container and version types, any of which may be null.
            IEnumerable<string> filters = StorageUtility.Yield(
                item.Type,
                releaseCycleElementType?.ElementContainerType,
                new string[] { releaseCycleElementType?.VersionContainerType, releaseCycleElementType?.VersionType });

            ViewDefinition detailView;
            context.Views.ViewDefinitions.TryGetValue("Detail", out detailView);
            ContentDefinition detailContent;
            detailView.ContentDefinitions.TryGetValue("Detail", out detailContent);

            // Takes the first connected-items entry, in group order, from groups that match a
            // filter candidate and have a group definition; an empty related or relation filter
            // accepts any type.
            ConnectedItemsContext connectedItemsContext = detailContent.OrderedGroups
                .Where(g => g.Filters.Any(f => CommonUtility.In(f.Key, filters)) && context.Views.GroupDefinitions.ContainsKey(g.Key))
                .SelectMany(g => context.Views.GroupDefinitions[g.Key].OrderedItems.OfType<ConnectedItemsContext>())
                .Where(c => (c.RelatedFilters.IsEmpty() || c.RelatedFilters.ContainsKey(itemType))
                    && (c.RelationFilters.IsEmpty() || c.RelationFilters.ContainsKey(connectionType)))
                .FirstOrDefault();
            if (connectedItemsContext == null)
            {
                return null;
            }

            // The callback looks up the connection item type's display name, and returns null when
            // the method does not know that type.
            string displayName = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                connectedItemsContext,
                storage,
                () =>
                {
                    IItemType connectionItemType = context.Method.ItemTypes[connectionType];
                    if (connectionItemType == null)
                    {
                        return null;
                    }

                    return FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(connectionItemType, storage, (CultureInfo)null, default(CultureVariant), (string)null);
                },
                (CultureInfo)null,
                default(CultureVariant));

            // The format comes from the localized strings with an English default; {0} receives
            // the count and {1} the display name.
            return string.Format(context.GetStrings(culture).Localize("DetailedLayout.MoreCoronaHint", "There are {0} {1}"), count, displayName);
        }

        /// <summary>
        /// Maps a structure shape to a flow node class. With a getter, a null class means NcOther;
        /// without one, the three fixed item types map to task, state and connector. Any other
        /// type, and a null shape, give NcOther.
        /// </summary>
        private short GetNodeClass(Evvitor.Base.Framework.IShape objectShape)
        {
            if (objectShape == null)
            {
                return _layouter.NcOther;
            }

            if (_getFlowLayoutClass != null)
            {
                bool ignoreIfEmpty;
                short? configuredClass = _getFlowLayoutClass(objectShape, out ignoreIfEmpty);
                if (!configuredClass.HasValue)
                {
                    return _layouter.NcOther;
                }

                return configuredClass.Value;
            }
            else
            {
                short lngNc = _layouter.NcOther;
                switch (objectShape.Item.Type)
                {
                    case "OT_FUNC":
                        lngNc = _layouter.NcTask;
                        break;

                    case "OT_EVT":
                        lngNc = _layouter.NcState;
                        break;

                    case "OT_RULE":
                        lngNc = _layouter.NcConnector;
                        break;
                }

                return lngNc;
            }
        }

        /// <summary>
        /// Returns the corona class of a connection shape. The getter is never null after
        /// construction, so OcNone here comes only from a null connection.
        /// </summary>
        private int GetObjectClass(Evvitor.Base.Framework.IShape connectionShape)
        {
            if (_getCoronaLayoutClass != null && connectionShape != null)
            {
                return _getCoronaLayoutClass(connectionShape);
            }

            return _layouter.OcNone;
        }

        /// <summary>
        /// Analyzes the given lane configuration and removes shapes that are too much that they fit into the corona diagram.
        /// </summary>
        /// <param name="centerShape">The shape in the center of the corona.</param>
        /// <param name="shapeLaneList">List of shapes with their corona layout classes.
        /// Some of the lanes can be defined as one big corona block to handle them all at once with the same config.</param>
        /// <param name="removeAction">The action that needs to be executed when a shape must be removed.</param>
        /// <param name="addPredecessorAction">The action that needs to be executed when the corona layout added a predecessor shape.</param>
        /// <param name="addSuccessorAction">The action that needs to be executed when the corona layout added a successor shape.</param>
        private void HandleMaxCoronaPerLane(
            IShape centerShape,
            List<Tuple<IShape, int>> shapeLaneList,
            Action<IShape, int> removeAction,
            Action<IShape, int> addPredecessorAction,
            Action<IShape, int> addSuccessorAction)
        {
            // Groups neighbours by the set of corona lanes their class is configured in: left-half
            // lanes as 1..n, right-half lanes as -1..-n, and -9 when the class is in no lane. The
            // set comparer treats sets with equal members as the same key, so a class in left lane
            // 2 and right lane 1 gets {2, -1}.
            ILookup<HashSet<int>, (IShape, int)> laneGroups = shapeLaneList.ToLookup(kvp =>
            {
                var lanes = new HashSet<int>();
                for (int lane = 1; lane <= _settings.LeftHalfCoronaLayoutClasses.Length; ++lane)
                {
                    // A null class array for a lane holds no classes.
                    if (_settings.LeftHalfCoronaLayoutClasses[lane - 1]?.Contains(kvp.Item2) == true)
                    {
                        lanes.Add(lane);
                    }
                }

                for (int lane = 1; lane <= _settings.RightHalfCoronaLayoutClasses.Length; ++lane)
                {
                    if (_settings.RightHalfCoronaLayoutClasses[lane - 1]?.Contains(kvp.Item2) == true)
                    {
                        lanes.Add(-1 * lane);
                    }
                }

                if (lanes.IsEmpty())
                {
                    lanes.Add(-9);
                }

                return lanes;
            },
            kvp => (kvp.Item1, kvp.Item2),
            HashSet<int>.CreateSetComparer());

            foreach (var laneGroup in laneGroups)
            {
                // Capacity scales with the number of lanes in the key: a MaxObjectsInCoronaLane of
                // 4 and the key {2, -1} allow 8 shapes. The unassigned key {-9} counts as one
                // lane.
                var maxObjectsPerCoronaLane = _settings.MaxObjectsInCoronaLane * laneGroup.Key.Count;
                if (laneGroup.Count() > maxObjectsPerCoronaLane)
                {
                    // An overfull lane group is thinned by subgroup, where a subgroup holds shapes
                    // of the same shape type whose connections to the centre have the same item
                    // type.
                    foreach (var group in laneGroup.ToLookup(s => (s.Item1?.Type, GetConnectionShape(s.Item1, centerShape).Item.Type)))
                    {
                        // Every subgroup with more than one shape is hidden entirely and replaced
                        // by one placeholder, while single shapes stay. Nine shapes split into
                        // subgroups of six and three are all hidden, leaving two placeholders.
                        if (group.Count() > 1)
                        {
                            var foundShape = group.First().Item1;

                            // Finds the connection between the first shape and the centre,
                            // searched in both directions; its types and direction shape the
                            // placeholder connection.
                            var directConnectionWithCenterShape = foundShape.GetSourceShapes().Concat(foundShape.GetTargetShapes()).FirstOrDefault(c => c.GetTargetShapes().Concat(c.GetSourceShapes()).Contains(centerShape));

                            // Collects the origin keys of the hidden items, which are joined with
                            // ';' into a placeholder attribute.
                            var shapeKeys = new HashSet<string>();
                            foreach (var (shape, value) in group)
                            {
                                if (shape.Item != null)
                                {
                                    shapeKeys.Add(shape.Item.OriginKey);
                                }

                                // Shapes are hidden and removed from the neighbour lists before it
                                // is known whether a placeholder type exists, so without one they
                                // stay hidden and only a warning is logged.
                                shape.IsVisible = false;
                                if (removeAction != null)
                                {
                                    removeAction(shape, value);
                                }
                            }

                            var storage = foundShape.Storage as VirtualStorage;
                            // The placeholder's shape type is the hidden shapes' type with "_MORE"
                            // appended, and it must be defined in the method.
                            var shapeTypeMoreKey = group.Key.Item1 + "_MORE";

                            if (!storage.Token.Context.Method.ShapeTypes.ContainsKey(shapeTypeMoreKey))
                            {
                                LoggingUtility.LogWarning(StorageUtility.GetEventLog(centerShape, null), 0, "To many corona shapes of type '{ShapeType}' with missing _MORE shape type.", group.Key.Item1);
                                continue;
                            }

                            // The placeholder and its connection are transient shapes styled from
                            // their shape types; the placeholder carries the centre's item.
                            var placeholder = storage.CreateTransientShape();
                            placeholder.Type = shapeTypeMoreKey;
                            MethodHelper.SetShapeFromShapeType(storage.Token.Context.Method, placeholder, null);
                            placeholder.Item = centerShape.Item;
                            // The hint is stored as a function of the culture, so its text is
                            // built when read; the function captures the subgroup and uses its
                            // count.
                            StorageUtility.SetAttributeValue(placeholder, "ATX_MORE_HINT", new Func<CultureInfo, object>((c) => GetMoreHint(placeholder, storage, foundShape.Item.Type, group.Key.Item2, group.Count(), c)));
                            StorageUtility.SetAttributeValue(placeholder, "application/x-attribute.connection-type", directConnectionWithCenterShape.Item.Type);
                            StorageUtility.SetAttributeValue(placeholder, "application/x-attribute.original-item-type", foundShape.Item.Type);
                            StorageUtility.SetAttributeValue(placeholder, "application/x-attribute.shape-item-origin-keys", string.Join(";", shapeKeys));

                            // If the found shape is a source of its connection to the centre, the
                            // placeholder becomes a predecessor and the new connection runs from
                            // the placeholder to the centre; otherwise the connection runs from
                            // the centre to the placeholder, which becomes a successor.
                            var placeholderIsTarget = directConnectionWithCenterShape.GetSourceShapes().Contains(foundShape);
                            var placeholderConnection = storage.CreateTransientShape();
                            placeholderConnection.Type = directConnectionWithCenterShape.Type;
                            MethodHelper.SetShapeFromShapeType(storage.Token.Context.Method, placeholderConnection, null);
                            placeholderConnection.AddSourceShape(placeholderIsTarget ? placeholder : centerShape);
                            placeholderConnection.AddTargetShape(placeholderIsTarget ? centerShape : placeholder);
                            // The connection gets a new transient item with the original
                            // connection's item type.
                            var placeholderItem = storage.CreateTransientItem(ItemKind.OBJ);
                            placeholderItem.Type = directConnectionWithCenterShape.Item.Type;
                            placeholderConnection.Item = placeholderItem;

                            if (placeholderIsTarget)
                            {
                                // The placeholder takes the corona class of the subgroup's first
                                // shape, so it is assigned to the same lanes.
                                addPredecessorAction?.Invoke(placeholder, group.First().Item2);
                            }
                            else
                            {
                                addSuccessorAction?.Invoke(placeholder, group.First().Item2);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A header object is a shape to which the flow class getter gives no class; without a
        /// getter, no shape is a header.
        /// </summary>
        private bool IsHeaderObject(Evvitor.Base.Framework.IShape objectShape)
        {
            if (objectShape != null && _getFlowLayoutClass != null)
            {
                bool ignoreIfEmpty;
                return !_getFlowLayoutClass(objectShape, out ignoreIfEmpty).HasValue;
            }

            return false;
        }

        /// <summary>
        /// Creates the licensed layouter and copies the settings into the corona configuration and
        /// its two halves, then caches the class and lane getters. Intermediate wrappers are
        /// released here, while _coronaCfg and _layouter stay for the instance's lifetime.
        /// </summary>
        private void __CreateLayouterAndApplySettings()
        {
            _layouter = CreateLicensedLayouter(_licenseKey);
            if (_layouter == null)
            {
                // A null layouter is treated as a failed license.
                throw new System.ComponentModel.LicenseException(this.GetType(), this);
            }

            _coronaCfg = CastComObject<P_und_Z_CL32Lib.CoronaCfg>(_layouter.CoronaCfg());
            _coronaCfg.OptimizationStrategy = _settings.OptimizationStrategy;
            _coronaCfg.MinimumHorzDistance = _settings.CoronaMinHorzDist;
            _coronaCfg.MinimumVertDistance = _settings.CoronaMinVertDist;
            _coronaCfg.MaxObjectsInCoronaLane = _settings.MaxObjectsInCoronaLane;

            CoronaCfgHalf leftHalf = CastComObject<P_und_Z_CL32Lib.CoronaCfgHalf>(_coronaCfg.CoronaCfgLeft());

            // An orientation setting of 0 selects horizontal, and any other value selects
            // vertical.
            leftHalf.OrientationTopQuadrant = _settings.LeftHalfOrientationTop == 0 ? leftHalf.OrientationHorizontal : leftHalf.OrientationVertical;
            leftHalf.OrientationBottomQuadrant = _settings.LeftHalfOrientationBottom == 0 ? leftHalf.OrientationHorizontal : leftHalf.OrientationVertical;

            CoronaCfgHalf rightHalf = CastComObject<P_und_Z_CL32Lib.CoronaCfgHalf>(_coronaCfg.CoronaCfgRight());
            rightHalf.OrientationTopQuadrant = _settings.RightHalfOrientationTop == 0 ? rightHalf.OrientationHorizontal : rightHalf.OrientationVertical;
            rightHalf.OrientationBottomQuadrant = _settings.RightHalfOrientationBottom == 0 ? rightHalf.OrientationHorizontal : rightHalf.OrientationVertical;

            // Only the first nine lanes of each half are passed to the library.
            for (short i = 0; i < _settings.LeftHalfCoronaLayoutClasses.Length && i < 9; i++)
            {
                CoronaCfgLane lane = CastComObject<P_und_Z_CL32Lib.CoronaCfgLane>(leftHalf.CoronaCfgLane(i));
                // A null class array configures the lane with no classes.
                foreach (int objClass in _settings.LeftHalfCoronaLayoutClasses[i] ?? new int[0])
                {
                    lane.AddObjectClass(objClass);
                }

                if (lane != null)
                {
                    Marshal.ReleaseComObject(lane);
                }

                lane = null;
            }

            for (short i = 0; i < _settings.RightHalfCoronaLayoutClasses.Length && i < 9; i++)
            {
                CoronaCfgLane lane = CastComObject<P_und_Z_CL32Lib.CoronaCfgLane>(rightHalf.CoronaCfgLane(i));
                foreach (int objClass in _settings.RightHalfCoronaLayoutClasses[i] ?? new int[0])
                {
                    lane.AddObjectClass(objClass);
                }

                if (lane != null)
                {
                    Marshal.ReleaseComObject(lane);
                }

                lane = null;
            }

            if (leftHalf != null)
            {
                Marshal.ReleaseComObject(leftHalf);
            }

            leftHalf = null;

            if (rightHalf != null)
            {
                Marshal.ReleaseComObject(rightHalf);
            }

            rightHalf = null;

            _getFlowLayoutClass = _settings.GetFlowLayoutClass;
            _getCoronaLayoutClass = _settings.GetCoronaLayoutClass;
            // The default getter makes every connection report OcNone, so later callers need no
            // null check.
            if (_getCoronaLayoutClass == null)
            {
                _getCoronaLayoutClass = connectionShape => _layouter.OcNone;
            }

            // May stay null, which turns off lane handling in LayoutProcessDiagram.
            _getContainingLanes = _settings.GetContainingLanes;
        }

        #endregion Methods.

        /// <summary>
        /// Gives lanes short pool names for the flow library and maps those names back to lanes.
        /// One instance serves one LayoutProcessDiagram call: CalculateLaneNames fills the maps
        /// while nodes are added, ReOrderLanes orders the secondary pools, and UpdateLaneLayout
        /// sizes the lanes and places header shapes from the calculated pools.
        /// </summary>
        private class LaneManager
        {
            #region Fields

            private ContainingLanesGetter _containingLanesGetter;

            /// <summary>
            /// Maps a pool name to its lane; a secondary lane appears under its plain name and
            /// under its :entry and :exit variants.
            /// </summary>
            private SortedDictionary<string, Evvitor.Base.Framework.ILane> _laneByLaneName;

            /// <summary>
            /// Maps a lane's primary key to its plain pool name; the map's size also numbers every
            /// new name.
            /// </summary>
            private SortedDictionary<Evvitor.Base.Framework.IPrimaryKey, string> _laneNameByPrimaryKey;

            /// <summary>
            /// Holds secondary lanes in the order they were first seen; ReOrderLanes sorts them by
            /// position.
            /// </summary>
            private List<Evvitor.Base.Framework.ILane> _secondaryLanes;

            #endregion Fields.

            #region Life Cycle

            internal LaneManager(ContainingLanesGetter containingLanesGetter)
            {
                _containingLanesGetter = containingLanesGetter;
                _laneNameByPrimaryKey = new SortedDictionary<Evvitor.Base.Framework.IPrimaryKey, string>();
                _laneByLaneName = new SortedDictionary<string, Evvitor.Base.Framework.ILane>();
                _secondaryLanes = new List<Evvitor.Base.Framework.ILane>();
            }

            #endregion Life Cycle

            #region Methods

            /// <summary>
            /// A name is "p" or "s" plus the map size when the lane is first seen, so primary and
            /// secondary lanes share one numbering: a primary seen first gets p0, a secondary then
            /// s1, and another primary p2. Shapes without lanes get empty names.
            /// </summary>
            internal void CalculateLaneNames(
                Evvitor.Base.Framework.IShape shape,
                out string primaryLaneName,
                out string secondaryLaneName)
            {
                primaryLaneName = string.Empty;
                secondaryLaneName = string.Empty;

                if (_containingLanesGetter == null || shape == null)
                {
                    return;
                }

                Evvitor.Base.Framework.ILane primaryLane;
                Evvitor.Base.Framework.ILane secondaryLane;
                int flowDirection;
                // The getter also reports the flow direction, which selects the secondary
                // sub-pool.
                _containingLanesGetter(shape, out primaryLane, out secondaryLane, out flowDirection);

                if (primaryLane != null)
                {
                    if (!_laneNameByPrimaryKey.ContainsKey(primaryLane.PrimaryKey))
                    {
                        _laneNameByPrimaryKey[primaryLane.PrimaryKey] = "p" + _laneNameByPrimaryKey.Count.ToString();
                    }

                    primaryLaneName = _laneNameByPrimaryKey[primaryLane.PrimaryKey];
                    _laneByLaneName[primaryLaneName] = primaryLane;
                }

                if (secondaryLane != null)
                {
                    if (!_laneNameByPrimaryKey.ContainsKey(secondaryLane.PrimaryKey))
                    {
                        _laneNameByPrimaryKey[secondaryLane.PrimaryKey] = "s" + _laneNameByPrimaryKey.Count.ToString();
                        _secondaryLanes.Add(secondaryLane);
                    }

                    secondaryLaneName = _laneNameByPrimaryKey[secondaryLane.PrimaryKey];
                    // A negative direction selects the lane's :entry pool, a positive one its
                    // :exit pool, and zero the plain name, so s1 with direction -1 gives
                    // "s1:entry".
                    if (flowDirection < 0)
                    {
                        secondaryLaneName += ":entry";
                    }

                    if (flowDirection > 0)
                    {
                        secondaryLaneName += ":exit";
                    }

                    _laneByLaneName[secondaryLaneName] = secondaryLane;
                }
            }

            /// <summary>
            /// Orders the pools of secondary lanes by lane position, with each lane contributing
            /// its entry, body and exit pools; these are row pools for vertical layouts and column
            /// pools for horizontal ones. Returns without change when flow or the pool list is
            /// null.
            /// </summary>
            internal void ReOrderLanes(P_und_Z_CL32Lib.Flow flow, bool isVerticalLayout)
            {
                if (flow == null)
                {
                    return;
                }

                FlowPoolList pools = CastComObject<P_und_Z_CL32Lib.FlowPoolList>(isVerticalLayout ? flow.FlowRowPoolList() : flow.FlowColumnPoolList());
                if (pools == null)
                {
                    return;
                }

                // Sorts by X + Y. The difference is cast to int, so lanes less than one unit apart
                // compare as equal.
                _secondaryLanes.Sort((left, right) => (int)((left.Position.X + left.Position.Y) - (right.Position.X + right.Position.Y)));

                string orderString = string.Empty;
                foreach (Evvitor.Base.Framework.ILane lane in _secondaryLanes)
                {
                    // Lanes s1 and then s3 give "s1:entry;s1;s1:exit;s3:entry;s3;s3:exit;".
                    orderString += _laneNameByPrimaryKey[lane.PrimaryKey] + ":entry;" + _laneNameByPrimaryKey[lane.PrimaryKey] + ";" + _laneNameByPrimaryKey[lane.PrimaryKey] + ":exit;";
                }

                pools.SetOrder(orderString, VBA_FALSE);

                pools.SetOrder("s" + _laneNameByPrimaryKey.Count.ToString(), VBA_TRUE);
                if (pools != null)
                {
                    Marshal.ReleaseComObject(pools);
                }

                pools = null;
            }

            /// <summary>
            /// Runs after real-world coordinates exist. It resets every known lane, names and
            /// groups header shapes by lane, and names diagram lanes not seen yet. It then walks
            /// column pools and row pools: headers go to the start of their pool, pools grow when
            /// headers need more room, and each lane's position and size are built from its pools.
            /// Finally, the lane at 0 on each axis is stretched to reach the next lane.
            /// </summary>
            internal void UpdateLaneLayout(P_und_Z_CL32Lib.Flow flow, bool isVerticalLayout, short swimLaneSpacing, List<Evvitor.Base.Framework.IShape> headerShapes)
            {
                Evvitor.Base.Framework.IDiagram diagram = null;

                // resets position and size of all lanes. Otherwise calculation will gather false results
                foreach (Evvitor.Base.Framework.IPrimaryKey primaryKey in _laneNameByPrimaryKey.Keys)
                {
                    Evvitor.Base.Framework.ILane lane = primaryKey.Load() as Evvitor.Base.Framework.ILane;
                    if (lane != null)
                    {
                        // The diagram comes from the last lane that loads; without a loadable
                        // lane, unnamed diagram lanes are not added and the final stretch is
                        // skipped.
                        diagram = lane.Diagram;
                        lane.Position = new PointF(0, 0);
                        lane.Size = new SizeF(0, 0);
                    }
                }

                if (flow == null)
                {
                    return;
                }

                // A negative spacing is treated as 0, which gives a zero margin.
                if (swimLaneSpacing < 0)
                {
                    swimLaneSpacing = 0;
                }

                // get lane shapes
                var columnLaneNames = new SortedDictionary<string, List<Evvitor.Base.Framework.IShape>>();
                var rowLaneNames = new SortedDictionary<string, List<Evvitor.Base.Framework.IShape>>();

                // CalculateLaneNames may give new names here; headers outside any lane are grouped
                // under the empty name.
                foreach (Evvitor.Base.Framework.IShape shape in headerShapes)
                {
                    string columnLaneName, rowLaneName;
                    if (isVerticalLayout)
                    {
                        CalculateLaneNames(shape, out columnLaneName, out rowLaneName);
                    }
                    else
                    {
                        CalculateLaneNames(shape, out rowLaneName, out columnLaneName);
                    }

                    if (!columnLaneNames.ContainsKey(columnLaneName))
                    {
                        columnLaneNames[columnLaneName] = new List<Evvitor.Base.Framework.IShape>();
                    }

                    columnLaneNames[columnLaneName].Add(shape);
                    if (!rowLaneNames.ContainsKey(rowLaneName))
                    {
                        rowLaneNames[rowLaneName] = new List<Evvitor.Base.Framework.IShape>();
                    }

                    rowLaneNames[rowLaneName].Add(shape);
                }

                if (diagram != null)
                {
                    Evvitor.Base.Framework.LaneOrientation primaryLaneOrientation = Evvitor.Base.Framework.LaneOrientation.ColumnLike;
                    Evvitor.Base.Framework.LaneOrientation secondaryLaneOrientation = Evvitor.Base.Framework.LaneOrientation.RowLike;
                    if (!isVerticalLayout)
                    {
                        primaryLaneOrientation = Evvitor.Base.Framework.LaneOrientation.RowLike;
                        secondaryLaneOrientation = Evvitor.Base.Framework.LaneOrientation.ColumnLike;
                    }

                    foreach (Evvitor.Base.Framework.ILane lane in diagram.GetLanes())
                    {
                        // Lanes without nodes or headers are named now as well, with the same
                        // shared numbering, so that pools with those names can be matched below;
                        // lanes of any other orientation are skipped.
                        if (!_laneNameByPrimaryKey.ContainsKey(lane.PrimaryKey))
                        {
                            if (lane.Orientation == primaryLaneOrientation)
                            {
                                var laneName = "p" + _laneNameByPrimaryKey.Count.ToString();
                                _laneNameByPrimaryKey[lane.PrimaryKey] = laneName;
                                _laneByLaneName[laneName] = lane;
                            }

                            if (lane.Orientation == secondaryLaneOrientation)
                            {
                                var laneName = "s" + _laneNameByPrimaryKey.Count.ToString();
                                _laneNameByPrimaryKey[lane.PrimaryKey] = laneName;
                                _secondaryLanes.Add(lane);
                                _laneByLaneName[laneName] = lane;
                            }
                        }
                    }
                }

                // change lane size and position
                float laneMargin = swimLaneSpacing / 2f;
                int secondaryLanesOffset = 0;

                // primaryLanesOffset and primaryRowOffset shift every lane whose first pool comes
                // after a zero-size pool.
                int primaryLanesOffset = 0;
                FlowPoolList columnPoolList = CastComObject<P_und_Z_CL32Lib.FlowPoolList>(flow.FlowColumnPoolList());
                if (columnPoolList != null)
                {
                    for (short i = 0; i < columnPoolList.Count(); i++)
                    {
                        string lane = columnPoolList.Pool(i);
                        // The position and width are the pool's real-world values as calculated by
                        // the flow library.
                        int position = flow.get_ColumnPoolRealWorldPosition(i);
                        int width = flow.get_ColumnPoolRealWorldWidth(i);

                        // first move lane pools to have one before the other without margin
                        if (columnLaneNames.ContainsKey(lane))
                        {
                            float shapesOffset = 0;
                            if (isVerticalLayout)
                            {
                                // lane is side by side with other lanes
                                foreach (Evvitor.Base.Framework.IShape shape in columnLaneNames[lane])
                                {
                                    // A margin of 50 with header widths of 200 and 150 places them
                                    // at position + 50 and position + 300; after the closing
                                    // margin the total is 500.
                                    shape.Position = new PointF(position + shapesOffset + laneMargin, shape.Position.Y);
                                    shapesOffset += shape.Size.Width + laneMargin;
                                }

                                if (shapesOffset > 0)
                                {
                                    shapesOffset += laneMargin;
                                }
                            }
                            else
                            {
                                // lane is one above the other on the same position
                                foreach (Evvitor.Base.Framework.IShape shape in columnLaneNames[lane])
                                {
                                    // Stacked headers need the widest one plus a margin on both
                                    // sides: 200 + 2 × 50 = 300.
                                    shape.Position = new PointF(position + laneMargin, shape.Position.Y);
                                    if (shape.Size.Width > shapesOffset)
                                    {
                                        shapesOffset = shape.Size.Width;
                                    }
                                }

                                if (shapesOffset > 0)
                                {
                                    shapesOffset += 2 * laneMargin;
                                }
                            }

                            // pool needs to be bigger if shapes are taking up more space
                            if (shapesOffset > width)
                            {
                                // The shortfall is added to the pool's spacing, so 500 needed
                                // against a width of 420 adds 80; the width is then read back from
                                // the flow.
                                int spaceBefore = flow.get_ColumnPoolRealWorldSpacing(i);
                                spaceBefore += (int)shapesOffset - width;
                                flow.set_ColumnPoolRealWorldSpacing(i, spaceBefore);
                                width = flow.get_ColumnPoolRealWorldWidth(i);
                            }
                        }

                        // calculate the layout pools per lane
                        if (width >= 0 && _laneByLaneName.TryGetValue(lane, out Evvitor.Base.Framework.ILane columnLane))
                        {
                            // A lane's first pool, whose size is still 0 from the reset, fixes the
                            // lane's position; later pools mapped to the same lane, such as its
                            // :entry and :exit variants, only add their width.
                            if (columnLane.Size.Width == 0)
                            {
                                columnLane.Position = new PointF(position + primaryLanesOffset, 0);
                                // A zero-width pool counts as 1 and shifts every later lane's
                                // first position by one more unit, so after two such pools the
                                // next lanes start two units to the right of their pool position.
                                if (width == 0)
                                {
                                    width = 1;
                                    ++primaryLanesOffset;
                                }
                            }

                            columnLane.Size = new SizeF(columnLane.Size.Width + width, secondaryLanesOffset);
                        }
                    }
                }

                if (columnPoolList != null)
                {
                    Marshal.ReleaseComObject(columnPoolList);
                }

                columnPoolList = null;

                // do same stuff for rows as done before for columns
                int primaryRowOffset = 0;
                // Row pools mirror the column pass with the axes swapped: vertical layouts stack
                // row headers at one y, with the height being the tallest header plus two margins,
                // and horizontal layouts place them one below another.
                FlowPoolList rowPoolList = CastComObject<P_und_Z_CL32Lib.FlowPoolList>(flow.FlowRowPoolList());
                if (rowPoolList != null)
                {
                    for (short i = 0; i < rowPoolList.Count(); i++)
                    {
                        string lane = rowPoolList.Pool(i);
                        int position = flow.get_RowPoolRealWorldPosition(i);
                        int height = flow.get_RowPoolRealWorldHeight(i);

                        if (rowLaneNames.ContainsKey(lane))
                        {
                            float shapesOffset = 0;
                            if (isVerticalLayout)
                            {
                                foreach (Evvitor.Base.Framework.IShape shape in rowLaneNames[lane])
                                {
                                    shape.Position = new PointF(shape.Position.X, position + laneMargin);
                                    if (shape.Size.Height > shapesOffset)
                                    {
                                        shapesOffset = shape.Size.Height;
                                    }
                                }

                                if (shapesOffset > 0)
                                {
                                    shapesOffset += 2 * laneMargin;
                                }
                            }
                            else
                            {
                                foreach (Evvitor.Base.Framework.IShape shape in rowLaneNames[lane])
                                {
                                    shape.Position = new PointF(shape.Position.X, position + shapesOffset + laneMargin);
                                    shapesOffset += shape.Size.Height + laneMargin;
                                }

                                if (shapesOffset > 0)
                                {
                                    shapesOffset += laneMargin;
                                }
                            }

                            if (shapesOffset > height)
                            {
                                int spaceBefore = flow.get_RowPoolRealWorldSpacing(i);
                                spaceBefore += (int)shapesOffset - height;
                                flow.set_RowPoolRealWorldSpacing(i, spaceBefore);
                                height = flow.get_RowPoolRealWorldHeight(i);
                            }
                        }

                        if (height >= 0 && _laneByLaneName.TryGetValue(lane, out Evvitor.Base.Framework.ILane rowLane))
                        {
                            if (rowLane.Size.Height == 0)
                            {
                                // The first row pool fixes the lane's y; zero-height pools count
                                // as 1 and push later rows down by one unit each.
                                rowLane.Position = new PointF(0, position + primaryRowOffset);
                                if (height == 0)
                                {
                                    height = 1;
                                    ++primaryRowOffset;
                                }
                            }

                            rowLane.Size = new SizeF(secondaryLanesOffset, rowLane.Size.Height + height);
                        }
                    }
                }

                if (rowPoolList != null)
                {
                    Marshal.ReleaseComObject(rowPoolList);
                }

                rowPoolList = null;

                if (diagram != null)
                {
                    Evvitor.Base.Framework.ILane column = null;
                    Evvitor.Base.Framework.ILane emptyColumn = null;
                    Evvitor.Base.Framework.ILane row = null;
                    Evvitor.Base.Framework.ILane emptyRow = null;

                    // swim lane can have no height or width and must be changed to the size from the other swim lane
                    foreach (Evvitor.Base.Framework.ILane lane in diagram.GetLanes())
                    {
                        // Finds the column-like lane at x 0 and the nearest one to its right, and
                        // likewise for rows on y; if several lanes sit at 0, the last one visited
                        // is used.
                        switch (lane.Orientation)
                        {
                            case Evvitor.Base.Framework.LaneOrientation.ColumnLike:
                                if (lane.Position.X == 0.0f)
                                {
                                    column = lane;
                                }
                                else if (lane.Position.X > 0.0f)
                                {
                                    if (emptyColumn == null)
                                    {
                                        emptyColumn = lane;
                                    }
                                    else if (emptyColumn.Position.X > lane.Position.X)
                                    {
                                        emptyColumn = lane;
                                    }
                                }

                                break;

                            case Evvitor.Base.Framework.LaneOrientation.RowLike:
                                if (lane.Position.Y == 0.0f)
                                {
                                    row = lane;
                                }
                                else if (lane.Position.Y > 0)
                                {
                                    if (emptyRow == null)
                                    {
                                        emptyRow = lane;
                                    }
                                    else if (emptyRow.Position.Y > lane.Position.Y)
                                    {
                                        emptyRow = lane;
                                    }
                                }

                                break;
                        }
                    }

                    // Stretches the lane at 0 to reach the next lane, so a width of 300 with the
                    // next lane at x 340 becomes 340; the lane is never shrunk.
                    if (column != null && emptyColumn != null)
                    {
                        if (column.Size.Width < emptyColumn.Position.X)
                        {
                            column.Size = new SizeF(emptyColumn.Position.X, column.Size.Height);
                        }
                    }

                    if (row != null && emptyRow != null)
                    {
                        if (row.Size.Height < emptyRow.Position.Y)
                        {
                            row.Size = new SizeF(row.Size.Width, emptyRow.Position.Y);
                        }
                    }
                }
            }

            #endregion Methods
        }
    }
}
