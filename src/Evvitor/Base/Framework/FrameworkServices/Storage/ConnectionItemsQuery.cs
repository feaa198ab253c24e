/*
 * Describes a lookup of the connections between two given items, restricted by direction and
 * connection type names. The items found are stored back through the settable SearchResult.
 */
using System;
using System.Collections.Generic;

using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class ConnectionItemsQuery : IConnectionItemsArgs
    {
        public ConnectionItemsQuery(IItem item1, IItem item2, Direction direction, IEnumerable<string> connectionTypes)
        {
            Item1           = item1;
            Item2           = item2;
            ConnectionTypes = connectionTypes.CheckNull();
            Direction       = direction;
        }

        public Type CommandType => typeof(IConnectionItemsArgs);

        /// <summary>
        /// Because of the private setters, these inputs are fixed once the constructor has run;
        /// SearchResult is the only member that can be set from outside.
        /// </summary>
        public IEnumerable<string> ConnectionTypes { get; private set; }

        public Direction Direction { get; private set; }

        public IItem Item1 { get; private set; }

        public IItem Item2 { get; private set; }

        public IEnumerable<IItem> SearchResult { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
