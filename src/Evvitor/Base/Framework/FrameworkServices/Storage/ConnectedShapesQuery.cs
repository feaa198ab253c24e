/*
 * Arguments for a storage command that looks up shapes connected to one shape in a given
 * direction, filtered by shape types and edge types, with a limit. The filters are frozen into
 * arrays at construction, and SearchResult is the only public output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class ConnectedShapesQuery : IConnectedShapesArgs
    {
        #region Constructors

        public ConnectedShapesQuery(
            IShape shape,
            Method.Direction direction,
            IEnumerable<string> shapeTypes,
            IEnumerable<string> edgeTypes,
            int limit = 0)
        {
            Shape = shape;
            // Null filters become empty arrays; other sequences are copied once, so a lazy query
            // is evaluated here and later changes to the caller's collection do not reach this
            // query.
            EdgeTypes = edgeTypes?.ToArray() ?? new string[] {};
            ShapeTypes = shapeTypes?.ToArray() ?? new string[] {};
            Direction = direction;
            Limit = limit;
        }

        #endregion Constructors

        #region Properties

        public Type CommandType
        {
            get { return typeof(IConnectedShapesArgs); }
        }

        public Method.Direction Direction { get; private set; }

        public string[] EdgeTypes { get; private set; }

        public int Limit { get; private set; }

        public IEnumerable<IShape> SearchResult { get; set; }

        public IShape Shape { get; private set; }

        public string[] ShapeTypes { get; private set; }

        /// <summary>
        /// Publicly write-only; nothing in this class reads it.
        /// </summary>
        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        #endregion Properties
    }
}
