/*
 * Holds the source and target attribute type names for copying attribute values. It adds optional
 * filters by entity types, type strings and item kinds, optional source and target cultures, an
 * override switch, and a settable count of changed entities.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class CopyAttributeCommand : ICopyAttributeCommand
    {
        public CopyAttributeCommand(string sourceAttributeType, string targetAttributeType)
        {
            // Both names must be non-blank. A null, empty or whitespace-only value throws
            // ArgumentException naming the parameter, and nothing is stored.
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
        /// These three filters are null unless set after construction, because the constructor
        /// leaves them untouched.
        /// </summary>
        public IEnumerable<Type> EntityTypes { get; set; }

        public IEnumerable<string> EntityTypeStrings { get; set; }

        /// <summary>
        /// This defaults to false until it is set.
        /// </summary>
        public bool ForceOverride { get; set; }

        public IEnumerable<ItemKind> ItemKinds { get; set; }

        Type ICommandArgs.CommandType => typeof(ICopyAttributeCommand);

        public string SourceAttributeType { get; }

        /// <summary>
        /// SourceCulture and TargetCulture are also null until they are assigned.
        /// </summary>
        public CultureInfo SourceCulture { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }

        public string TargetAttributeType { get; }

        public CultureInfo TargetCulture { get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
