/*
 * Arguments for a storage command that looks up items connected to one item in a given direction,
 * filtered by connected item types and connection types, with a limit. Only SearchResult and
 * SupportedCommandTypes have public setters; the remaining inputs are fixed at construction.
 */
using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class ConnectedItemsQuery : IConnectedItemsArgs
    {
        #region Constructors

        public ConnectedItemsQuery(IItem item, Method.Direction direction, IEnumerable<string> connectedTypes, IEnumerable<string> connectionTypes, int limit = 0)
        {
            Item = item;
            // Both type filters pass through CheckNull, while the item is stored as given.
            ConnectionTypes = connectionTypes.CheckNull();
            ConnectedTypes = connectedTypes.CheckNull();
            Direction = direction;
            Limit = limit;
        }

        #endregion Constructors

        #region Properties

        public Type CommandType { get { return typeof(IConnectedItemsArgs); } }

        public IEnumerable<string> ConnectedTypes { get; }

        public IEnumerable<string> ConnectionTypes { get; }

        public Method.Direction Direction { get; }

        public IItem Item { get; }

        public int Limit { get; }

        public IEnumerable<IItem> SearchResult { get; set; }

        /// <summary>
        /// Publicly write-only: the getter is private and nothing in this class reads it.
        /// </summary>
        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        #endregion Properties
    }
}
