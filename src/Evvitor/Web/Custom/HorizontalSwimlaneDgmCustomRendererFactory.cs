/*
 * Builds the horizontal swimlane layout renderer, drawing real lanes only when the options state
 * that the diagram holds lane-relevant information.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Rendering;

namespace Evvitor.Web.Custom
{
    public sealed class HorizontalSwimlaneDgmCustomRendererFactory
        : SwimlaneDgmCustomRendererFactoryBase, ICustomRendererFactory
    {
        public object CreateCustomRenderer(IDiagram diagram, ref SortedDictionary<string, object> options)
        {
            // Lanes stay off when the key is missing. They also stay off when its value is not a
            // bool, because the as-cast then gives null, which is handled below.
            bool? diagramContainsLaneRelevantInformation = false;
            if (options.ContainsKey("DiagramContainsLaneRelevantInformation"))
            {
                diagramContainsLaneRelevantInformation = options["DiagramContainsLaneRelevantInformation"] as bool?;
            }

            return this.CreateCustomRenderer(
                isVerticalLayout: false
                , options: options
                , dontRenderLanes: (diagramContainsLaneRelevantInformation.HasValue) ? !diagramContainsLaneRelevantInformation.Value : true
                , useLaneDetection: WebApplication.Current.Properties.GetPropertyBoolean("UseLaneDetection", false));
        }
    }

}
