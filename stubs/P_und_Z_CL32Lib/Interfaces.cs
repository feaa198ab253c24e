// Stands in for the COM interop library P_und_Z_CL32Lib of the native licensed layouter P_und_Z_CL32.dll (no package
// serves it): the interfaces that 009 calls. Plain stand-in: the objects come only from the native library
// (EvvitorProcessLayouter's P/Invoke calls, its licence check included), which is not on this machine.
namespace P_und_Z_CL32Lib
{
    public interface Corona
    {
    }

    public interface CoronaCfg
    {
    }

    public interface CoronaCfgHalf
    {
    }

    public interface CoronaCfgLane
    {
    }

    public interface CoronaList
    {
    }

    public interface CoronaPosition
    {
    }

    public interface CoronaPositionList
    {
    }

    public interface Dimension
    {
    }

    public interface Extent
    {
    }

    public interface Flow
    {
    }

    public interface FlowCfg
    {
    }

    public interface FlowEdge
    {
    }

    public interface FlowEdgeList
    {
    }

    public interface FlowNode
    {
    }

    public interface FlowPoolList
    {
    }

    public interface ILayouter
    {
    }

    public interface Layouter
    {
    }

    public interface PointList
    {
    }
}
