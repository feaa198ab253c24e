/*
 * Command arguments naming two items, connection types and a direction. SearchResult is settable,
 * so the found items can be handed back.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework
{
    public interface IConnectionItemsArgs : ICommandArgs
    {
        IEnumerable<string> ConnectionTypes { get; }

        Direction Direction { get; }

        IItem Item1 { get; }

        IItem Item2 { get; }

        IEnumerable<IItem> SearchResult { get; set; }
    }
}
