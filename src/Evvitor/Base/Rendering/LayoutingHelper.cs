using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Lays diagrams out through the layouts of the layout configuration and renders them onto a
    /// canvas whose image is handed back as a stream.
    /// </summary>
    public static class LayoutingHelper
    {
        /// <summary>
        /// What a render shape predicate says about one shape of a render diagram. Hide drops the
        /// shape and Show keeps it whatever the filter and the corona checks say; every other
        /// value leaves the decision to them.
        /// </summary>
        public enum RenderShapePredicate
        {
            Default,
            None,
            Show,
            Hide,
            Process,
            Ignore
        }

        /// <summary>
        /// The licence handed to the layouter factory; it only carries the key.
        /// </summary>
        public sealed class LayouterLicense : License
        {
            private readonly string _licenseKey;

            public LayouterLicense(string licenseKey)
            {
                _licenseKey = licenseKey;
            }

            public override string LicenseKey => _licenseKey;

            /// <summary>
            /// The key holds no resource.
            /// </summary>
            public override void Dispose()
            {
            }
        }

        /// <summary>
        /// What <see cref="RenderToStream"/> renders: the diagram, the layout key ("render"), the
        /// canvas of the requested extension, and how the image is saved.
        /// </summary>
        public class RenderParams
        {
            public ICanvas canvas;
            public CultureInfo culture;
            public IDiagram diagram;
            public IEventLog eventLog;
            public string extension;
            public bool isInEditingMode;
            public LegacyProperties properties;
            public string render;
            public Action<ICanvas, Stream, float, RectangleF, IDiagram, CultureInfo, SortedDictionary<string, object>> saveImage;
            public ContextToken token;
            /// <summary>
            /// When true the diagram is laid out with the layouter of the requested layout before it
            /// is handed to the renderer; otherwise the renderer lays it out itself.
            /// </summary>
            public bool usePrepare;
        }

        /// <summary>
        /// The layout configuration of the process layouter for the diagram: the standard one.
        /// </summary>
        public static LayoutConfiguration GetLayoutConfiguration(IDiagram diagram, ContextToken token)
        {
            return new LayoutConfiguration(true, token);
        }

        /// <summary>
        /// Lays the diagram out with the layouter of the given layout, or of the default layout of
        /// its type when no key is given. A diagram already laid out comes back as it is; without
        /// a layouter the diagram is only wrapped into a render diagram and keeps its positions.
        /// </summary>
        public static IDiagram GetLayoutedDiagram(this IDiagram diagram, ContextToken token, string layoutKey = null)
        {
            if (diagram == null || token == null)
            {
                return diagram;
            }

            if (diagram is RenderDiagram renderDiagram && renderDiagram.IsLayouted)
            {
                return diagram;
            }

            var layoutConfig = token.Context.LayoutConfig;
            var layout = layoutConfig?.FindLayout(diagram, layoutKey ?? GetDefaultLayoutKey(diagram, layoutConfig));
            var layouter = layout?.Layouter?.GetInstance(token.Context);

            return layouter?.Layout(diagram, token, layout.Layouter.Providers)
                   ?? new RenderDiagram(diagram, token.Context.Method, diagram.Type, token, isLayouted: true);
        }

        /// <summary>
        /// Lays out the diagram as the facet shows it, with the shapes judged by the predicate.
        /// </summary>
        public static IDiagram LayoutDiagram(IDiagram diagram, Facet facet, Func<IShape, RenderShapePredicate> renderShapePredicate, ContextToken token = null)
        {
            if (diagram == null)
            {
                throw new ArgumentNullException(nameof(diagram));
            }

            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            var shownDiagram = facet?.GetElementProxy(diagram)?.GetMappedDiagram() ?? diagram;
            var renderDiagram = new RenderDiagram(shownDiagram, token.Context.Method, shownDiagram.Type, token, renderShapePredicate);

            return GetLayoutedDiagram(renderDiagram, token);
        }

        /// <summary>
        /// Renders the diagram with the renderer of the requested layout (the standard renderer
        /// when it has none) and saves the canvas into a stream, positioned at its start. Returns
        /// null when rendering fails; the failure is logged.
        /// </summary>
        public static Stream RenderToStream(RenderParams renderParams, IMethod method, out IDiagramLayoutControlling layoutedDiagram)
        {
            layoutedDiagram = null;

            try
            {
                var context = renderParams.token.Context;
                var layout = context.LayoutConfig?.FindLayout(renderParams.diagram, renderParams.render);
                var diagram = renderParams.usePrepare
                    ? renderParams.diagram.GetLayoutedDiagram(renderParams.token, renderParams.render)
                    : renderParams.diagram;

                var options = new SortedDictionary<string, object>
                {
                    ["ContextToken"] = renderParams.token,
                    ["IsInEditingMode"] = renderParams.isInEditingMode,
                    ["Method"] = method ?? context.Method
                };

                if (renderParams.eventLog != null)
                {
                    options["Log"] = renderParams.eventLog;
                }

                // Tailoring options are taken from the properties only when tailoring is enabled.
                if (renderParams.properties != null && renderParams.properties.GetPropertyBoolean("TailoringEnabled", false))
                {
                    options["TailoringAttributeType"] = renderParams.properties.GetProperty("TailoringAttributeName", "AT_STATE_1");
                    options["TailoringAttributeValue"] = renderParams.properties.GetProperty("TailoringAttributeValue", "AVT_IN_PROC");
                    options["InactiveColor"] = renderParams.properties.InactiveColor;
                    options["TailorIfModelIsEmpty"] = renderParams.properties.GetPropertyBoolean("TailorIfModelIsEmpty", true);
                }

                var renderer = layout?.Renderer?.GetInstance(context) ?? new StandardRenderer();
                if (!renderer.Render(renderParams.canvas, renderParams.token, diagram, renderParams.culture, layout?.Renderer?.Providers, out layoutedDiagram, options))
                {
                    return null;
                }

                // The bounds are stretched back to the origin, so the image keeps the margin in
                // front of the first shape.
                RectangleF bounds = renderParams.canvas.Bounds;
                if (bounds.X > 0)
                {
                    bounds.Width += bounds.X;
                    bounds.X = 0;
                }

                if (bounds.Y > 0)
                {
                    bounds.Height += bounds.Y;
                    bounds.Y = 0;
                }

                var referenceDiagram = (IDiagram)layoutedDiagram ?? diagram;
                var stream = new MemoryStream();

                if (renderParams.saveImage != null)
                {
                    renderParams.saveImage(renderParams.canvas, stream, 1f, bounds, referenceDiagram, renderParams.culture, options);
                }
                else
                {
                    StandardDiagramRenderer.SaveImage(renderParams.canvas, stream, 1f, bounds, referenceDiagram, renderParams.culture,
                        DiagramRendererFactory.CreateDiagramRendererOptions(null, options));
                }

                stream.Position = 0;
                return stream;
            }
            catch (Exception e)
            {
                LoggingUtility.LogException(renderParams.eventLog ?? ExternalServices.SystemEventLog, e, 0,
                    "Rendering diagram " + renderParams.diagram?.OriginKey + " as " + renderParams.extension, TraceEventType.Error);
                return null;
            }
        }

        /// <summary>
        /// Registers the items that the editor graphic (the fixed SVG) of the diagram refers to in
        /// the diagram's shape metadata, so they are found beside the shapes of the layout.
        /// </summary>
        public static void UpdateEditorGraphicShapeReferences(ContextToken token, RenderDiagram layoutedDiagram)
        {
            var diagram = layoutedDiagram?.OriginalDiagram ?? layoutedDiagram;
            var svg = diagram?.GetStringFromFileRelatedAttribute("application/x-attribute.rendered-svg.related.Fixed", CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(svg))
            {
                return;
            }

            var itemOriginKeys = new HashSet<string>(new DataPzShapeRegex().Matches(svg).Cast<Match>()
                .Select(m => m.Groups["Guid"].Value)
                .Where(k => !string.IsNullOrWhiteSpace(k) && diagram.Storage.LoadByOriginKey<IItem>(k) != null));

            DiagramShapeMetaData.UpdateDiagramShapeMetaDataForEditorGraphics(token, diagram, itemOriginKeys);
        }

        /// <summary>
        /// The key of the layout marked as default for the diagram's type, else of its first one.
        /// </summary>
        private static string GetDefaultLayoutKey(IDiagram diagram, LayoutConfig layoutConfig)
        {
            if (diagram?.Type == null || layoutConfig == null || !layoutConfig.Types.TryGetValue(diagram.Type, out LayoutType layoutType))
            {
                return null;
            }

            return (layoutType.OrderedLayouts.FirstOrDefault(l => l.IsDefault) ?? layoutType.OrderedLayouts.FirstOrDefault())?.Key;
        }
    }
}
