/*
 * Command arguments for finding shapes connected to a start shape. Direction, edge and shape type
 * filters and a result limit go in, and SearchResult, the only settable member, carries the
 * matches back.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework
{
    public interface IConnectedShapesArgs : ICommandArgs
    {
        Direction Direction { get; }

        string[] EdgeTypes { get; }
        /// <summary>
        /// Limit for search results.
        /// </summary>
        int Limit { get; }

        /// <summary>
        /// Search result
        /// </summary>
        IEnumerable<IShape> SearchResult { get; set; }

        IShape Shape { get; }

        string[] ShapeTypes { get; }
    }
}
