/*
 * Creates the views diagram renderer from a fixed assembly-qualified type name and ignores both
 * the diagram and the options.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Rendering;

namespace Evvitor.Web.Custom
{
    /// <summary>
    /// Factory for custom views DGM renderer.
    /// </summary>
    public sealed class ViewsDgmCustomRendererFactory : ICustomRendererFactory
    {
        public object CreateCustomRenderer(IDiagram diagram, ref System.Collections.Generic.SortedDictionary<string, object> options)
        {
            return WebApplication.Current.CreateDiagramRenderer("Evvitor.Base.Rendering.CustomRenderer.ViewsLayoutRenderer, Evvitor.Base.Rendering");
        }
    }
}
