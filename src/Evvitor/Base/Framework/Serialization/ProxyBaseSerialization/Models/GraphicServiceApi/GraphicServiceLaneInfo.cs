/*
 * Pairs a layout type name with its list of lanes for JSON output, with the layout type written
 * first.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceLaneInfo
    {
        public GraphicServiceLaneInfo() 
        {
        }
        public GraphicServiceLaneInfo(string layoutType, List<GraphicServiceLane> lanes)
        {
            LayoutType = layoutType;
            Lanes = lanes;
        }

        [JsonProperty(Order = 0)]
        public string LayoutType { get; set; }

        /// <summary>
        /// Lanes starts as an empty list, and the two-argument constructor replaces it with the
        /// caller's list.
        /// </summary>
        [JsonProperty(Order = 1)]
        public List<GraphicServiceLane> Lanes { get; } = new List<GraphicServiceLane>();
    }
}
