using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Copy values between attributes.
    /// </summary>
    public interface ICopyAttributeCommand : IDbStorageCommand
    {
        /// <summary>
        /// Types of the entities.
        /// </summary>
        IEnumerable<Type> EntityTypes { get; }

        /// <summary>
        /// Types of the entities.
        /// </summary>
        IEnumerable<string> EntityTypeStrings { get; }

        /// <summary>
        /// Force replace instead of merge.
        /// </summary>
        bool ForceOverride { get; }

        /// <summary>
        /// Restricts copying to items of these kinds.
        /// </summary>
        IEnumerable<ItemKind> ItemKinds { get; }

        /// <summary>
        /// Type of source attribute.
        /// </summary>
        string SourceAttributeType { get; }

        /// <summary>
        /// Culture of source attribute.
        /// </summary>
        CultureInfo SourceCulture { get; }

        /// <summary>
        /// Type of target attribute.
        /// </summary>
        string TargetAttributeType { get; }

        /// <summary>
        /// Culture of target attribute.
        /// </summary>
        CultureInfo TargetCulture { get; }
    }
}
