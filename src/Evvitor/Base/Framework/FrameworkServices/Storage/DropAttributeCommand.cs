/*
 * Names one attribute type to drop, with optional narrowing by entity type, type string or item
 * kind, and a settable count of changed entities.
 */
using System;
using System.Collections.Generic;

using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class DropAttributeCommand : IDropAttributeCommand
    {
        /// <summary>
        /// The attribute type is stored as given, with no null or whitespace check.
        /// </summary>
        public DropAttributeCommand(string attributeType) => AttributeType = attributeType;

        public string AttributeType { get; }

        public int ChangedEntitiesCount { get; set; }

        public Type EntityType { get; set; }

        public string EntityTypeString { get; set; }

        public ItemKind? ItemKind { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        Type ICommandArgs.CommandType => typeof(IDropAttributeCommand);
    }

    #endregion ARGS IMPLEMENTATIONS
}
