/*
 * Shared helper that asks the web application to create the swimlane-creating layout renderer by
 * type name. It passes fixed colors along with the caller's layout, lane and detection flags.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Rendering;

namespace Evvitor.Web.Custom
{
    public class SwimlaneDgmCustomRendererFactoryBase
    {
        public object CreateCustomRenderer(bool isVerticalLayout, SortedDictionary<string, object> options, bool dontRenderLanes, bool useLaneDetection = false) 
        {
            object customRenderer = null;
            // With non-empty options, the options and the lane-relevant item types go to the
            // renderer. With null or empty options, a shorter argument list without options and
            // with the default type list is used.
            if (options != null && options.Count > 0)
            {
                // Declared as object so that an options entry of any type can replace the default
                // unchanged.
                object relevantOTs = "CT_EXEC_2, OT_PERS_TYPE, 1";
                if (options.ContainsKey("LaneRelevantItemTypes"))
                {
                    relevantOTs = options["LaneRelevantItemTypes"];
                }

                customRenderer = WebApplication.Current.CreateDiagramRenderer("Evvitor.Base.Rendering.CustomRenderer.SwimLaneCreatingCustomLayoutRenderer, Evvitor.Base.Rendering", options, relevantOTs, isVerticalLayout, "#f0f0f0", "#f8f8f8", "#ffffff", "#c0c0c0", dontRenderLanes, useLaneDetection);
            }
            else
            {
                customRenderer = WebApplication.Current.CreateDiagramRenderer("Evvitor.Base.Rendering.CustomRenderer.SwimLaneCreatingCustomLayoutRenderer, Evvitor.Base.Rendering", "CT_EXEC_2, OT_PERS_TYPE, 1", isVerticalLayout, "#f0f0f0", "#f8f8f8", "#ffffff", "#c0c0c0", dontRenderLanes, useLaneDetection);
            }
            return customRenderer;
        }
    }
}
