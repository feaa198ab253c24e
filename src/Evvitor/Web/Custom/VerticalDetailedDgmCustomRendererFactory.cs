/*
 * Creates the detailed flow layout renderer by type name for every diagram. Both the diagram and
 * the options are ignored.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Rendering;
using System.Collections.Generic;

namespace Evvitor.Web.Custom
{
    public sealed class VerticalDetailedDgmCustomRendererFactory : ICustomRendererFactory
    {
        public object CreateCustomRenderer(IDiagram diagram, ref SortedDictionary<string, object> options)
        {
            return WebApplication.Current.CreateDiagramRenderer("Evvitor.Base.Rendering.CustomRenderer.DetailedFlowCustomLayoutRenderer, Evvitor.Base.Rendering", true);
        }
    }
}
