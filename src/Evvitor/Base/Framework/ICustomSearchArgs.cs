using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Custom search by stored procedure in data base.
    /// </summary>
    public interface ICustomSearchArgs : IQueryArgs
    {
        /// <summary>
        /// Named stored procedure parameters as string values.
        /// </summary>
        IReadOnlyDictionary<string, string> Parameters { get; }

        /// <summary>
        /// Name of stored procedure to be called.
        /// </summary>
        string StoredProcedureName { get; }
    }
}
