using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Base interface for all command arguments.
    /// </summary>
    public interface ICommandArgs
    {
        /// <summary>
        /// Set of command types accepted is write-only; CommandType names this command.
        /// </summary>
        Type CommandType { get; }

        IEnumerable<Type> SupportedCommandTypes { set; }
    }
}
