/*
 * Carries nothing but a settable count of changed entities under IRelateDefaultPermaLinksCommand.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class RelateDefaultPermaLinksCommand : IRelateDefaultPermaLinksCommand
    {
        public int ChangedEntitiesCount { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        Type ICommandArgs.CommandType => typeof(IRelateDefaultPermaLinksCommand);
    }

    #endregion ARGS IMPLEMENTATIONS
}
