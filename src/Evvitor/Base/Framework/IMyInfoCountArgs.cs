using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Number of recently changed info objects assigned to <see cref="AssignedTo"/>.
    /// </summary>
    public interface IMyInfoCountArgs : ICommandArgs
    {
        /// <summary>
        /// Inputs for counting recent info objects assigned to a user within a day span.
        /// </summary>
        IUser AssignedTo { get; set; }

        int Count { get; set; }

        int DaySpan { get; set; }

        IEnumerable<string> TypeStringFilter { get; set; }
    }
}
