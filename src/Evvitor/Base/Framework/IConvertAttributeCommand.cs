using System;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Type conversion.
    /// </summary>
    public interface IConvertAttributeCommand : IDbStorageCommand
    {
        /// <summary>
        /// Entity type as a CLR type, alongside its string form.
        /// </summary>
        Type EntityType { get; }

        /// <summary>
        /// Type of the entity.
        /// </summary>
        string EntityTypeString { get; }

        /// <summary>
        /// Null means no item kind filter.
        /// </summary>
        ItemKind? ItemKind { get; }

        /// <summary>
        /// Type of source attribute.
        /// </summary>
        string SourceAttributeType { get; }

        /// <summary>
        /// Type of target attribute.
        /// </summary>
        string TargetAttributeType { get; }
    }
}
