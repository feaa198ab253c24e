/*
 * Holds the source and target attribute type names for an attribute conversion. It also has
 * optional narrowing by entity type, entity type string and item kind, and a settable count of
 * changed entities.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class ConvertAttributeCommand : IConvertAttributeCommand
    {
        public ConvertAttributeCommand(string sourceAttributeType, string targetAttributeType)
        {
            // Both names are checked before either is stored. A null, empty or whitespace-only
            // name throws ArgumentException naming that parameter; for example, passing " " as
            // targetAttributeType fails on the second check.
            if (string.IsNullOrWhiteSpace(sourceAttributeType))
            {
                throw new ArgumentException("The sourceAttributeType needs to be provided but was null or whitespace.",
                    nameof(sourceAttributeType));
            }

            if (string.IsNullOrWhiteSpace(targetAttributeType))
            {
                throw new ArgumentException("The targetAttributeType needs to be provided but was null or whitespace.",
                    nameof(targetAttributeType));
            }

            SourceAttributeType = sourceAttributeType;
            TargetAttributeType = targetAttributeType;
        }

        public int ChangedEntitiesCount { get; set; }

        /// <summary>
        /// EntityType, EntityTypeString and ItemKind stay null unless they are set after
        /// construction, because the constructor does not touch them.
        /// </summary>
        public Type EntityType { get; set; }

        public string EntityTypeString { get; set; }

        public ItemKind? ItemKind { get; set; }

        public string SourceAttributeType { get; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        public string TargetAttributeType { get; }

        Type ICommandArgs.CommandType => typeof(IConvertAttributeCommand);
    }

    #endregion ARGS IMPLEMENTATIONS
}
