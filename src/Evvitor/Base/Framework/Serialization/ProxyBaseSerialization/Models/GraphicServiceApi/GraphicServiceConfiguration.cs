/*
 * Carries the layout settings sent to the graphic service as JSON: culture id, orientation, layout
 * type and the lane-relevant type names.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Newtonsoft.Json;
using PluginUtilities = Evvitor.Base.Framework.FrameworkServices.ExternalServices;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceConfiguration
    {
        /// <summary>
        /// Defaults Lcid to the LCID of the current data culture, so an object built without
        /// arguments still names a culture.
        /// </summary>
        public GraphicServiceConfiguration()
        {
            Lcid = PluginUtilities.GetDataCulture().LCID;
        }

        /// <summary>
        /// Chaining to this() runs the culture lookup first, and the lcid argument then overwrites
        /// that default.
        /// </summary>
        public GraphicServiceConfiguration(int lcid, bool vertical, string layoutType, IEnumerable<string> laneRelevant)
            : this()
        {
            Lcid = lcid;
            LaneRelevant = laneRelevant;
            LayoutType = layoutType;
            Vertical = vertical;
        }

        /// <summary>
        /// Not written to the JSON output.
        /// </summary>
        [JsonIgnore]
        public bool IsDefaultLcid { get; set; }
        public IEnumerable<string> LaneRelevant { get; set; }
        public string LayoutType { get; set; }
        public int Lcid { get; set; }

        /// <summary>
        /// A scale of 0 is left out of the JSON.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Scale { get; set; }

        public bool Vertical { get; set; }
    }
}
