using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Method to search for connected items, e.g. Used for a textmate to find senders and receivers.
    /// </summary>
    public interface IConnectionAndConnectedItemsArgs : ICommandArgs
    {
        /// <summary>
        /// Like connected item search but also returns the connection with each result.
        /// </summary>
        IEnumerable<string> ConnectedTypes { get; }

        IEnumerable<string> ConnectionTypes { get; }

        Direction Direction { get; }

        IItem Item { get; }

        /// <summary>
        /// Limit for search results.
        /// </summary>
        int Limit { get; }

        /// <summary>
        /// Search result
        /// </summary>
        IEnumerable<IItem> SearchResult { get; }

        /// <summary>
        /// Search result
        /// </summary>
        IEnumerable<ConnectionAndConnected<IItem>> SearchResultWithConnections { get; set; }
    }
}
