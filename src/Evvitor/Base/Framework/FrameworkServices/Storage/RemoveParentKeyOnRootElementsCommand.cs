/*
 * Command argument that reports how many entities it changed through ChangedEntitiesCount; its
 * CommandType is implemented explicitly.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class RemoveParentKeyOnRootElementsCommand : IRemoveParentKeyOnRootElementsCommand
    {
        public int ChangedEntitiesCount { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        /// <summary>
        /// Explicit implementation, so CommandType is readable only through ICommandArgs.
        /// </summary>
        Type ICommandArgs.CommandType
        {
            get { return typeof(IRemoveParentKeyOnRootElementsCommand); }
        }
    }
}
