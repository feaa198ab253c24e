/*
 * Root-level settings of a graphic service model. LaneInfo is held in memory only, while
 * Calculation, LaneRelevant and Result are written to JSON.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
	public struct GraphicServiceRootSettings
	{
		public string Calculation { get; set; }
		[JsonIgnore]
		public Dictionary<string, IDiagramLaneInfo> LaneInfo { get; set; }
		public IEnumerable<string> LaneRelevant { get; set; }
		public string Result { get; set; }
	}
}
