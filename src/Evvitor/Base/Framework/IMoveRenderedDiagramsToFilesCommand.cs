using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Moves rendered diagrams kept in attributes into files.
    /// </summary>
    public interface IMoveRenderedDiagramsToFilesCommand : IDbStorageCommand
    {
        /// <summary>
        /// Prefixes of the attribute types whose values are moved.
        /// </summary>
        IEnumerable<string> AttributeTypePrefixes { get; }

        IDictionary<string, string> ExtensionMapping { get; }

        string FileType { get; }

        IDictionary<string, string> MimeTypeMapping { get; }

        IDictionary<string, string> OldToNewAttributeTypeMapping { get; }
    }
}
