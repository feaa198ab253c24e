/*
 * Names a stored procedure to run and gathers its parameters by name, with a settable count of
 * changed entities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class ExecuteStoredProcedureCommand : IExecuteStoredProcedureCommand
    {
        public ExecuteStoredProcedureCommand(string storedProcedureName) => StoredProcedureName = storedProcedureName;

        /// <summary>
        /// A new empty dictionary is created for each instance, and the property has no setter, so
        /// callers add name and value pairs to it. Calling Add twice with the same name throws
        /// ArgumentException.
        /// </summary>
        public IDictionary<string, object> Parameters { get; } =
            new Dictionary<string, object>();

        public int ChangedEntitiesCount { get; set; }

        public Type CommandType => typeof(IExecuteStoredProcedureCommand);

        public string StoredProcedureName { get; }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
