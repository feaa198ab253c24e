/*
 * Moves rendered PNG and SVG diagram images and the editor XML out of plain string attributes into
 * file-related attributes of file type FTX_RENDERED_IMAGE. A table maps each old attribute-type
 * prefix to its new prefix and to the mime mapping taken from the method's file type, looked up by
 * extension. When the storage supports the dedicated command, this whole table is handed to the
 * storage in one call. Otherwise every diagram is loaded and its matching attributes are rewritten
 * one by one inside a single transaction.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

public class MoveRenderedDiagramsToFiles : CustomStorageOperationBase
{
    private const string FILE_TYPE = "FTX_RENDERED_IMAGE";
    private readonly IContext _context;

    public MoveRenderedDiagramsToFiles(IContext context)
    {
        _context = context;
    }

    public override bool Run(IStorage storage, ConverterOptions options)
    {
        // The indexers throw if FTX_RENDERED_IMAGE is not configured or lacks a png, svg or xml
        // extension, and ToDictionary throws if two mime types share an extension.
        var mimeTypeMapping = _context.Method.FileTypes[FILE_TYPE].MimeTypes.ToDictionary(x => x.Extension);
        // No prefix here is a prefix of another, so any attribute matches at most one entry.
        // Example: "application/x-attribute.rendered-png.x" becomes
        // "application/x-attribute.rendered-png.related.x".
        var attributeTypes = new Dictionary<string, (string namePrefix, Method.MimeTypeMapping mimeType)>
        {
            ["application/x-attribute.rendered-png."] = ("application/x-attribute.rendered-png.related.", mimeTypeMapping["png"]),
            ["application/x-attribute.rendered-svg."] = ("application/x-attribute.rendered-svg.related.", mimeTypeMapping["svg"]),
            ["application/x-attribute.editor-xml"] = ("application/x-attribute.related.editor-xml", mimeTypeMapping["xml"])
        };

        if (storage.SupportsCommand<IMoveRenderedDiagramsToFilesCommand>())
        {
            var command = new MoveRenderedDiagramsToFilesCommand
            {
                AttributeTypePrefixes = attributeTypes.Keys.ToArray(),
                ExtensionMapping = attributeTypes.ToDictionary(x => x.Key, x => x.Value.mimeType.Extension),
                FileType = FILE_TYPE,
                MimeTypeMapping = attributeTypes.ToDictionary(x => x.Key, x => x.Value.mimeType.MimeType),
                OldToNewAttributeTypeMapping = attributeTypes.ToDictionary(x => x.Key, x => x.Value.namePrefix)
            };

            // Returns true only when the command succeeded and the storage reported at least one
            // changed entity.
            return storage.Execute(command) && command.ChangedEntitiesCount > 0;
        }

        var diagrams = storage.UseViewArgs().AppendEntityType<IDiagram>().Execute().OfType<IDiagram>();
        var changes = false;
        using (var transaction = new TransactionScope(storage))
        {
            foreach (var diagram in diagrams)
            {
                foreach (var attribute in diagram.GetAttributes()
                    .Where(x => attributeTypes.Keys.Any(y => x.Type.StartsWith(y))).ToList())
                {
                    var content = attribute.Value as string;
                    var mapping = attributeTypes.First(x => attribute.Type.StartsWith(x.Key));
                    var newAttributeType = attribute.Type.Replace(mapping.Key, mapping.Value.namePrefix);
                    // The string content is written into a file-related attribute under the new
                    // type, keeping the culture, and the extension from the mapping is applied.
                    diagram.SetStringToFileRelatedAttribute(newAttributeType, attribute.Culture, content, mapping.Value.mimeType.Extension);
                    storage.Delete(attribute.PrimaryKey);
                    changes = true;
                }
            }

            // The commit happens once, after all diagrams are handled; the result is true if at
            // least one attribute was moved.
            transaction.Commit();
            return changes;
        }
    }

    /// <summary>
    /// Carries the prefix, extension, mime and rename mappings to the storage; ChangedEntitiesCount
    /// is read back after Execute.
    /// </summary>
    private sealed class MoveRenderedDiagramsToFilesCommand : IMoveRenderedDiagramsToFilesCommand
    {
        public IEnumerable<string> AttributeTypePrefixes { get; set; }
        
        public int ChangedEntitiesCount { get; set; }

        public IDictionary<string, string> ExtensionMapping { get; set; }
        
        public string FileType { get; set; }
        
        public IDictionary<string, string> MimeTypeMapping { get; set; }
        
        public IDictionary<string, string> OldToNewAttributeTypeMapping { get; set; }
        
        public IEnumerable<Type> SupportedCommandTypes { get; set; }

        Type ICommandArgs.CommandType => typeof(IMoveRenderedDiagramsToFilesCommand);
    }
}
