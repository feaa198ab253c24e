/*
 * Describes a search for the connections of one item in a given direction, filtered by connected
 * and connection type names and an optional limit. The matches, as connection and connected-item
 * pairs, are stored back on SearchResultWithConnections, and SearchResult derives plain items from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    internal class ConnectionAndConnectedItemsQuery : IConnectionAndConnectedItemsArgs
    {
        /// <summary>
        /// The limit parameter defaults to 0 when the caller leaves it out.
        /// </summary>
        public ConnectionAndConnectedItemsQuery(IItem item, Direction direction, IEnumerable<string> connectedTypes,
            IEnumerable<string> connectionTypes, int limit = 0)
        {
            Item            = item;
            ConnectionTypes = connectionTypes.CheckNull();
            ConnectedTypes  = connectedTypes.CheckNull();
            Direction       = direction;
            Limit           = limit;
        }

        public Type CommandType => typeof(IConnectionAndConnectedItemsArgs);

        public IEnumerable<string> ConnectedTypes { get; }

        public IEnumerable<string> ConnectionTypes { get; }

        public Direction Direction { get; }

        public IItem Item { get; }

        public int Limit { get; }

        /// <summary>
        /// This is a projection that runs again on each read, taking the Connected item from every
        /// stored pair. Reading it while SearchResultWithConnections is still null makes Select
        /// throw ArgumentNullException.
        /// </summary>
        public IEnumerable<IItem> SearchResult => SearchResultWithConnections.Select(x => x.Connected);

        public IEnumerable<ConnectionAndConnected<IItem>> SearchResultWithConnections { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
