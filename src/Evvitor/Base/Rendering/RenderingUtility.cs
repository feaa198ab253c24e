using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor.Base.Canvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Svg;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Names of the diagram attributes that keep rendered images, their hashes and lane orders per
    /// layout, and rendering of a stored diagram without a request.
    /// </summary>
    public static class RenderingUtility
    {
        /// <summary>
        /// The layouts configured for the diagram's type, by key.
        /// </summary>
        public static IDictionary<string, LayoutRef> GetAvailableLayouts(IDiagram diagram, IContext context)
        {
            if (diagram?.Type == null || context?.LayoutConfig == null || !context.LayoutConfig.Types.TryGetValue(diagram.Type, out LayoutType layoutType))
            {
                return new Dictionary<string, LayoutRef>(StringComparer.OrdinalIgnoreCase);
            }

            return layoutType.OrderedLayouts.ToDictionary(l => l.Key, l => l, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example "svg", layout "x", viewer gives "application/x-attribute.hash.svg.x.Viewer".
        /// </summary>
        public static string GetHashAttributeType(string layoutKey, bool isInEditingMode, string extension)
        {
            return StorageAttributes.SAVED_DIAGRAM_HASH_PREFIX + extension?.ToLowerInvariant() + "." + layoutKey + "." + (isInEditingMode ? "Editor" : "Viewer");
        }

        public static string GetPlaneOrderAttributeType(string layoutKey)
        {
            return StorageAttributes.SAVED_DIAGRAM_LANE_ORDER_PREFIX + layoutKey;
        }

        /// <summary>
        /// The fixed graphic has one attribute for both modes; every other layout keeps the
        /// editing rendering apart from the viewing one.
        /// </summary>
        public static string GetRelatedSvgAttributeType(string layoutKey, bool isInEditingMode)
        {
            if (isInEditingMode && !string.Equals(layoutKey, "Fixed", StringComparison.OrdinalIgnoreCase))
            {
                return StorageAttributes.SAVED_DIAGRAM_SVG_RELATED_PREFIX + layoutKey + ".Editor";
            }

            return StorageAttributes.SAVED_DIAGRAM_SVG_RELATED_PREFIX + layoutKey;
        }

        /// <summary>
        /// Renders the stored diagram in the given layout under a token of its own storage context:
        /// an editor's token in editing mode, a viewer's otherwise.
        /// </summary>
        public static Stream RenderToStream(IDiagram diagram, string extension, CultureInfo culture, string layoutKey, bool isInEditingMode, bool usePrepare)
        {
            var context = ((IStorable)diagram).Storage.GetFromApplicationLayerStorage(als => als.Context);
            var facet = context.Rules?.DetermineFacet(diagram);
            var role = isInEditingMode ? Role.Editor : Role.Viewer;
            var token = facet != null ? ContextToken.CreateContextToken(facet, context, role) : new ContextToken(context, role, context.Storage.CurrentUserEntity, null, null);

            return LayoutingHelper.RenderToStream(new LayoutingHelper.RenderParams
            {
                extension = extension,
                diagram = diagram,
                culture = culture,
                canvas = CanvasFactory.CreateCanvas(extension),
                render = layoutKey,
                token = token,
                usePrepare = usePrepare,
                isInEditingMode = isInEditingMode,
                eventLog = context.EventLog
            }, context.Method, out _);
        }

        /// <summary>
        /// Draws the SVG into a bitmap and gives it as Base64 PNG.
        /// </summary>
        public static string SvgToPngBase64(string svg)
        {
            if (string.IsNullOrWhiteSpace(svg))
            {
                return null;
            }

            using (var bitmap = SvgDocument.FromSvg<SvgDocument>(svg).Draw())
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
