/*
 * Renders a diagram onto a canvas. Inputs that are not RenderDiagram are laid out first. Options
 * captured from "option." provider settings are then merged over the caller's options, and a
 * context token is added if absent. The drawing itself is done by a renderer obtained from
 * DiagramRendererFactory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Canvas;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering
{
    public class StandardRenderer : IRenderer
    {
        readonly Dictionary<string, string> _options;

        public StandardRenderer(Framework.FrameworkServices.Configuration.ProviderSetting<IRenderer> settings = null)
        {
            // A setting named "option.Scale" is stored under the key "Scale"; two names differing
            // only in prefix case yield duplicate keys and make ToDictionary throw.
            _options = settings?.Settings.Where(s => s.Name.StartsWith("option.", StringComparison.OrdinalIgnoreCase)).ToDictionary(s => s.Name.Substring("option.".Length), s => s.Value);
        }

        public bool Render(ICanvas canvas, ContextToken token, IDiagram diagram, CultureInfo culture, RendererProviders providers, out IDiagramLayoutControlling layoutedDiagram, SortedDictionary<string, object> options = null)
        {
            if (!(diagram is RenderDiagram))
                diagram = LayoutingHelper.GetLayoutedDiagram(diagram, token);

            if (options == null)
                options = new SortedDictionary<string, object>();

            // Configured options overwrite any caller option that has the same key.
            foreach (var option in _options.CheckNull())
                options[option.Key] = option.Value;

            // A ContextToken supplied by the caller is kept rather than replaced.
            if (!options.ContainsKey("ContextToken"))
                options["ContextToken"] = token;

            var renderer = DiagramRendererFactory.CreateDiagramRenderer(null, d => d != null, options);

            // The diagram must implement IStorable; otherwise the cast throws
            // InvalidCastException.
            return renderer.Render(canvas, diagram, ((IStorable)diagram).Storage.GetFromApplicationLayerStorage(als => als.Context.Method), FontInfo.Empty, culture, true, out layoutedDiagram);
        }
    }
}
