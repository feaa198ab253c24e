/*
 * Supplies the vertical swimlane renderer through the shared base-class factory method, passing
 * the options along with a lane flag from the options and the UseLaneDetection application
 * property.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Rendering;

namespace Evvitor.Web.Custom
{
    /// <summary>
    /// Factory for custom vertical swimlane DGM renderer. 
    /// </summary>
    public sealed class VerticalSwimlaneDgmCustomRendererFactory : SwimlaneDgmCustomRendererFactoryBase, ICustomRendererFactory
    {
        public object CreateCustomRenderer(IDiagram diagram, ref System.Collections.Generic.SortedDictionary<string,object> options)
        {
            // Avoid lane detection in case of a missing lane property
            var diagramContainsLaneRelevantInformation = false;
            // A missing key, a null value or a non-bool value all count as false, so the third
            // argument below becomes true.
            if (options.ContainsKey("DiagramContainsLaneRelevantInformation"))
                diagramContainsLaneRelevantInformation = options["DiagramContainsLaneRelevantInformation"] as bool? ?? false;

            return CreateCustomRenderer(
                true,
                options,
                !(diagramContainsLaneRelevantInformation),
                WebApplication.Current.Properties.GetPropertyBoolean("UseLaneDetection", fallback: false));
        }
    }
}
