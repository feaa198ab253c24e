// Stands in for the COM interop library P_und_Z_CL32Lib of the native licensed layouter P_und_Z_CL32.dll (no package
// serves it): the interfaces and members that Evvitor.Base.Rendering calls, each I-interface with its coclass interface as the type
// library import makes them. Plain stand-in: the objects come only from the native library (EvvitorProcessLayouter's
// P/Invoke calls, its licence check included), which is not on this machine; the members are late-bound (dynamic),
// as the values are the native engine's.
namespace P_und_Z_CL32Lib
{
    public interface ICorona
    {
        dynamic Calculate(object arg1, object arg2, object arg3);

        dynamic CenterHeight { get; set; }

        dynamic CenterWidth { get; set; }

        dynamic CenterX { get; set; }

        dynamic CenterY { get; set; }

        dynamic CoronaPositionList();

        dynamic PushCenterObject(object arg1);

        dynamic TotalBoundings();
    }

    public interface Corona : ICorona
    {
    }

    public interface ICoronaCfg
    {
        dynamic CoronaCfgLeft();

        dynamic CoronaCfgRight();

        dynamic MaxObjectsInCoronaLane { get; set; }

        dynamic MinimumHorzDistance { get; set; }

        dynamic MinimumVertDistance { get; set; }

        dynamic OptimizationStrategy { get; set; }
    }

    public interface CoronaCfg : ICoronaCfg
    {
    }

    public interface ICoronaCfgHalf
    {
        dynamic CoronaCfgLane(object arg1);

        dynamic OrientationBottomQuadrant { get; set; }

        dynamic OrientationHorizontal { get; set; }

        dynamic OrientationTopQuadrant { get; set; }

        dynamic OrientationVertical { get; set; }
    }

    public interface CoronaCfgHalf : ICoronaCfgHalf
    {
    }

    public interface ICoronaCfgLane
    {
        dynamic AddObjectClass(object arg1);
    }

    public interface CoronaCfgLane : ICoronaCfgLane
    {
    }

    public interface ICoronaList
    {
        dynamic AddCorona();

        dynamic ClearCoronas();
    }

    public interface CoronaList : ICoronaList
    {
    }

    public interface ICoronaPosition
    {
        dynamic CenterX { get; set; }

        dynamic CenterY { get; set; }

        dynamic CxnAnchor1 { get; set; }

        dynamic CxnAnchor2 { get; set; }

        dynamic CxnRatio { get; set; }

        dynamic ObjClass { get; set; }
    }

    public interface CoronaPosition : ICoronaPosition
    {
    }

    public interface ICoronaPositionList
    {
        dynamic AddCoronaPosition();
    }

    public interface CoronaPositionList : ICoronaPositionList
    {
    }

    public interface IDimension
    {
        dynamic Bottom { get; set; }

        dynamic Height();

        dynamic Left { get; set; }

        dynamic Right { get; set; }

        dynamic Top { get; set; }

        dynamic Width();
    }

    public interface Dimension : IDimension
    {
    }

    public interface IExtent
    {
        dynamic Height { get; set; }

        dynamic Width { get; set; }
    }

    public interface Extent : IExtent
    {
    }

    public interface IFlow
    {
        dynamic AddAutomaticFlowEdges(object flowCfg, object lEntryOrientationMask = null);

        dynamic AddFlowNode(object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7);

        dynamic AddFlowNodePooled(object x, object y, object width, object height, object nodeClass, object preList, object postList, object columnIDs, object rowIDs);

        dynamic CalculateBasicLayout(object flowCfg);

        dynamic CalculateRealWorldCoordinates(object flowCfg);

        dynamic CalculateSubPathDepth();

        dynamic CalculateSubPathDepthEx();

        dynamic CompressHeight(object flowCfg);

        dynamic CompressWidth(object flowCfg);

        dynamic CountFlowColumnPools();

        dynamic CountFlowRowPools();

        dynamic EvolveNodeSuccsFromPredecs();

        dynamic FlowColumnPool(object arg1);

        dynamic FlowColumnPoolList();

        dynamic FlowEdgeList();

        dynamic FlowRowPool(object arg1);

        dynamic FlowRowPoolList();

        dynamic SortFlowNodeSuccessors(object flowCfg, object lAscendingLaneconform);

        dynamic get_ColumnPoolRealWorldPosition(object arg1);

        dynamic get_ColumnPoolRealWorldSpacing(object arg1);

        dynamic get_ColumnPoolRealWorldWidth(object arg1);

        dynamic get_ColumnWidth(object arg1);

        dynamic get_ColumnWidthPart(object arg1, object arg2);

        dynamic get_RowHeight(object arg1);

        dynamic get_RowHeightPart(object arg1, object arg2);

        dynamic get_RowPoolRealWorldHeight(object arg1);

        dynamic get_RowPoolRealWorldPosition(object arg1);

        dynamic get_RowPoolRealWorldSpacing(object arg1);

        dynamic set_ColumnPoolRealWorldSpacing(object arg1, object arg2);

        dynamic set_ColumnWidth(object arg1, object arg2);

        dynamic set_ColumnWidthPart(object arg1, object arg2, object arg3);

        dynamic set_RowHeight(object arg1, object arg2);

        dynamic set_RowHeightPart(object arg1, object arg2, object arg3);

        dynamic set_RowPoolRealWorldSpacing(object arg1, object arg2);
    }

    public interface Flow : IFlow
    {
    }

    public interface IFlowCfg
    {
        dynamic EdgeSeparationSpace { get; set; }

        dynamic HorizontalCompressionLevels { get; set; }

        dynamic LaneSpacing { get; set; }

        dynamic PathSplitCoordinateIncrement { get; set; }

        dynamic PathSplitCoordinateIncrementEx(object arg1);

        dynamic PoolSpacing { get; set; }

        dynamic RenewEdgesDuringCompression { get; set; }

        dynamic ReturnEdgeDetection { get; set; }

        dynamic RoutePassingEdgesLaneExcepting { get; set; }

        dynamic ShrinkEdgeOnlyLanes { get; set; }

        dynamic UseSingleAnchorForPathSplit { get; set; }

        dynamic UseVerticalLayout { get; set; }

        dynamic VerticalCompressionLevels { get; set; }
    }

    public interface FlowCfg : IFlowCfg
    {
    }

    public interface IFlowEdge
    {
        dynamic RealWorldCoordinateList(object arg1);

        dynamic RealWorldCoordinateList2(object arg1, object arg2);

        dynamic Source { get; set; }

        dynamic Target { get; set; }
    }

    public interface FlowEdge : IFlowEdge
    {
    }

    public interface IFlowEdgeList
    {
        dynamic Count();

        dynamic FlowEdge(object arg1);
    }

    public interface FlowEdgeList : IFlowEdgeList
    {
    }

    public interface IFlowNode
    {
        dynamic Column { get; set; }

        dynamic NodeName { get; set; }

        dynamic RealWorldX(object flow);

        dynamic RealWorldY(object flow);

        dynamic Row { get; set; }
    }

    public interface FlowNode : IFlowNode
    {
    }

    public interface IFlowPoolList
    {
        dynamic Count();

        dynamic Pool(object arg1);

        dynamic SetOrder(object arg1, object arg2);
    }

    public interface FlowPoolList : IFlowPoolList
    {
    }

    public interface ILayouter
    {
        dynamic CalculateCxnPath(object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8);

        dynamic Cl1 { get; set; }

        dynamic Cl2 { get; set; }

        dynamic Cl3 { get; set; }

        dynamic Cl4 { get; set; }

        dynamic Cl5 { get; set; }

        dynamic Cl6 { get; set; }

        dynamic CoronaCfg();

        dynamic CoronaList();

        dynamic Flow();

        dynamic FlowCfg();

        dynamic NcConnector { get; set; }

        dynamic NcOther { get; set; }

        dynamic NcState { get; set; }

        dynamic NcTask { get; set; }

        dynamic NcValueChain { get; set; }

        dynamic OcNone { get; set; }

        dynamic ReturnEdgeDetectionReverseMainDirectionSideEntrance { get; set; }

        dynamic SortAscendingLaneconform { get; set; }

        dynamic Version { get; set; }
    }

    public interface Layouter : ILayouter
    {
    }

    public interface IPointList
    {
        dynamic Count();

        dynamic get_x(object arg1);

        dynamic get_y(object arg1);
    }

    public interface PointList : IPointList
    {
    }
}
