/*
 * Holds the attribute type names whose values are links, as a set of distinct names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class SetLinksValueAttributesCommand : ISetLinksValueAttributesCommand
    {
        public SetLinksValueAttributesCommand(IEnumerable<string> linksValueAttributeTypes)
        {
            // Copying into a HashSet makes duplicate names collapse into one entry.
            LinksValueAttributeTypes = linksValueAttributeTypes.ToHashSet();
        }

        public HashSet<string> LinksValueAttributeTypes { get; }

        Type ICommandArgs.CommandType => typeof(ISetLinksValueAttributesCommand);

        /// <summary>
        /// The setter ignores its value, so nothing is stored.
        /// </summary>
        IEnumerable<Type> ICommandArgs.SupportedCommandTypes { set { } }
    }

    #endregion ARGS IMPLEMENTATIONS
}
