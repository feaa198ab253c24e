/*
 * Rewrites the graphic name display references in two file attributes of a diagram, the editor XML
 * and the fixed rendered SVG, by passing each text to
 * DiagramHelper.UpdateEditorGraphicNameDisplayReferences together with the context taken from the
 * application layer storage. Returns false when the entity is not a diagram, has no storage, or no
 * context can be obtained. Otherwise it returns true, even when neither attribute holds any
 * content.
 */
using System.Globalization;

using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UpdateEditorGraphicNameDisplayReferences : CustomEntityOperationBase
    {


        public UpdateEditorGraphicNameDisplayReferences()
        {
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            IDiagram diagram = entity as IDiagram;
            if (diagram == null)
            {
                return false;
            }

            IStorage storage = diagram.Storage;
            if (storage == null)
            {
                return false;
            }

            // The context is read through GetFromApplicationLayerStorage, and the helper needs it
            // to resolve references.
            var context = storage.GetFromApplicationLayerStorage(als => als.Context);
            if (context == null)
            {
                return false;
            }

            string editorXml = diagram.GetStringFromFileRelatedAttribute("application/x-attribute.related.editor-xml", CultureInfo.InvariantCulture);
            // Each attribute is rewritten only when it has content, so a missing file is never
            // created.
            if (!string.IsNullOrEmpty(editorXml))
            {
                // The rewritten text goes back into the same attribute and invariant culture with
                // the xml extension, and the SVG below is saved with svg.
                diagram.SetStringToFileRelatedAttribute(
                    "application/x-attribute.related.editor-xml", CultureInfo.InvariantCulture,
                    DiagramHelper.UpdateEditorGraphicNameDisplayReferences(editorXml, context),
                    "xml");
            }

            string svgFile = diagram.GetStringFromFileRelatedAttribute("application/x-attribute.rendered-svg.related.Fixed", CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(svgFile))
            {
                diagram.SetStringToFileRelatedAttribute(
                    "application/x-attribute.rendered-svg.related.Fixed", CultureInfo.InvariantCulture,
                    DiagramHelper.UpdateEditorGraphicNameDisplayReferences(svgFile, context),
                    "svg");
            }

            return true;
        }
    }
}
