/*
 * Builds the swimlane layout renderer for horizontal diagrams with real lanes turned off and the
 * options passed through unchanged. Lane detection comes from the UseLaneDetection application
 * property and is false when that property is unset. The diagram argument is not used.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Rendering;
using System.Collections.Generic;

namespace Evvitor.Web.Custom
{
    public sealed class HorizontalLanelessDgmCustomRendererFactory
        : SwimlaneDgmCustomRendererFactoryBase, ICustomRendererFactory
    {
        public object CreateCustomRenderer(IDiagram diagram, ref SortedDictionary<string, object> options)
        {
            return this.CreateCustomRenderer(
                isVerticalLayout: false
                , options: options
                , dontRenderLanes: true    // display virtual LR_0 lanes only
                , useLaneDetection: WebApplication.Current.Properties.GetPropertyBoolean("UseLaneDetection", false));
        }
    }
}
