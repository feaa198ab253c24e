/*
 * Wraps one user as an ICacheUserPermissionsCommand, and exposes its members only through explicit
 * interface implementations.
 */
using System;
using System.Collections.Generic;


namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class CacheUserPermissionsCommand : Evvitor.Base.Framework.Storage.ICacheUserPermissionsCommand
    {
        private readonly IUser _user;


        public CacheUserPermissionsCommand(IUser user) => _user = user;


        IUser Evvitor.Base.Framework.Storage.ICacheUserPermissionsCommand.User => _user;

        Type ICommandArgs.CommandType => typeof(Evvitor.Base.Framework.Storage.ICacheUserPermissionsCommand);

        /// <summary>
        /// The setter discards any value it is given, so supported command types are never kept.
        /// </summary>
        IEnumerable<Type> ICommandArgs.SupportedCommandTypes { set { } }

        /// <summary>
        /// The count is reachable only through an IDbStorageCommand reference and starts at zero.
        /// </summary>
        int IDbStorageCommand.ChangedEntitiesCount { get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
