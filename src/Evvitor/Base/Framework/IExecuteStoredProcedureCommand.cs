using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Execute a stored procedure in data base.
    /// </summary>
    public interface IExecuteStoredProcedureCommand : IDbStorageCommand
    {
        /// <summary>
        /// Named stored procedure parameters with object values.
        /// </summary>
        IDictionary<string, object> Parameters { get; }

        /// <summary>
        /// Name of stored procedure to be called.
        /// </summary>
        string StoredProcedureName { get; }
    }
}
