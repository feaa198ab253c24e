using System;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Attribute type removal.
    /// </summary>
    public interface IDropAttributeCommand : IDbStorageCommand
    {
        /// <summary>
        /// Type to be dropped.
        /// </summary>
        string AttributeType { get; }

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
    }
}
