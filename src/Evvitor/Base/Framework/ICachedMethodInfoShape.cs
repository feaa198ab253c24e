using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// A shape that keeps what the method says about it, so shape utilities answer from it
    /// instead of looking the method up again.
    /// </summary>
    public interface ICachedMethodInfoShape
    {
        bool IsCoronaEdge { get; }

        bool IsCoronaObject { get; }

        bool IsStructureBuildingShape { get; }

        ShapeRefType ShapeRefType { get; }
    }
}
