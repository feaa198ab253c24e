/*
 * Carries a source and a target culture identifier for a culture conversion, together with a
 * settable count of changed entities.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class ConvertCultureCommand : IConvertCultureCommand
    {
        public ConvertCultureCommand(int sourceLcid, int targetLcid)
        {
            // Neither identifier is checked, so any int is accepted, including equal source and
            // target values.
            SourceLcid = sourceLcid;
            TargetLcid = targetLcid;
        }

        public int ChangedEntitiesCount { get; set; }

        public int SourceLcid { get; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        public int TargetLcid { get; }

        Type ICommandArgs.CommandType => typeof(IConvertCultureCommand);
    }

    #endregion ARGS IMPLEMENTATIONS
}
