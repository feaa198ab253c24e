/*
 * Arguments for finding items connected through shapes to a set of starting items. It takes a
 * direction, type filters that may name item or shape types, and optional paging; SearchResult is
 * the output slot.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class ViaShapesConnectedItemsQuery : IViaShapesConnectedItemsArgs
    {
        /// <summary>
        /// Unlike the other queries, nothing is normalized: null items, filters or paging stay
        /// null. The parameters named connectedItemOrShapeTypes and connectionItemOrShapeTypes fill
        /// the properties named ConnectedShapeOrItemTypes and ConnectionShapeOrItemTypes.
        /// </summary>
        public ViaShapesConnectedItemsQuery(IEnumerable<IItem> items, Direction direction, IEnumerable<string> connectedItemOrShapeTypes, IEnumerable<string> connectionItemOrShapeTypes, Paging paging = null)
        {
            Items = items;
            ConnectionShapeOrItemTypes = connectionItemOrShapeTypes;
            ConnectedShapeOrItemTypes = connectedItemOrShapeTypes;
            Direction = direction;
            Paging = paging;
        }

        public Type CommandType { get { return typeof(IViaShapesConnectedItemsArgs); } }

        public IEnumerable<string> ConnectedShapeOrItemTypes { get; private set; }

        public IEnumerable<string> ConnectionShapeOrItemTypes { get; private set; }

        public Direction Direction { get; private set; }

        public IEnumerable<IItem> Items { get; private set; }

        public Paging Paging { get; private set; }

        public IEnumerable<IItem> SearchResult { get; set; }

        /// <summary>
        /// Publicly write-only; nothing in this class reads it.
        /// </summary>
        public IEnumerable<Type> SupportedCommandTypes { private get; set; }
    }
}
