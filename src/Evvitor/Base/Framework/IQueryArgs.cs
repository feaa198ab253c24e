/*
 * Command arguments whose result is a settable sequence of found entities.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    public interface IQueryArgs : ICommandArgs
    {
        IEnumerable<IEntity> SearchResult { get; set; }
    }
}
