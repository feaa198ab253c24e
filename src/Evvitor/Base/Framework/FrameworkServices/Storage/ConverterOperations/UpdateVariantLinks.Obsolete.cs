/*
 * Removes every {variant}/ segment from the rendered SVG and editor XML attributes of diagrams,
 * for example a/{variant}/b becomes a/b. The entity run handles one diagram and ignores other
 * entities. The storage run finds diagrams carrying those attribute types and reports whether any
 * of them changed.
 */
using System;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    [Obsolete("Old converter should not be used anymore")]
    public class UpdateVariantLinks : CustomOperationBase
    {
        public override bool Run(IEntity entity, ConverterOptions options)
        {
            var diagram = entity as IDiagram;

            return diagram != null && UpdateEditorLinks(diagram);
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            return UpdateEditorLinks(storage);
        }

        private bool UpdateEditorLinks(IStorage storage)
        {
            var hasChangedEntity = false;
            var diagrams = storage.FindEntities(
                new[] { typeof(IDiagram) },
                null,
                null,
                new[] { "application/x-attribute.rendered-svg.Fixed", "application/x-attribute.editor-xml" });

            foreach (IDiagram diagram in diagrams)
            {
                // The call comes before the OR so every diagram is processed; the other order
                // would stop updating once the first change was found.
                hasChangedEntity = UpdateEditorLinks(diagram) || hasChangedEntity;
            }

            return hasChangedEntity;
        }

        private bool UpdateEditorLinks(IDiagram diagram)
        {
            var hasChangedEntity = false;

            foreach (var attribute in diagram.GetAttributes(new[] { "application/x-attribute.rendered-svg.Fixed", "application/x-attribute.editor-xml" }))
            {
                // Values that are not strings become null and are skipped.
                var attributeValueString = attribute.Value as string;

                // ReSharper disable once InvertIf
                if (!string.IsNullOrWhiteSpace(attributeValueString) &&
                    attributeValueString.Contains("{variant}/"))
                {
                    // The stripped value is written with the attribute's own type and culture, so
                    // each culture is updated in place.
                    StorageUtility.SetAttributeValue(diagram, attribute.Type, attribute.Culture, attributeValueString.Replace("{variant}/", ""));
                    hasChangedEntity = true;
                }
            }

            return hasChangedEntity;
        }
    }
}
