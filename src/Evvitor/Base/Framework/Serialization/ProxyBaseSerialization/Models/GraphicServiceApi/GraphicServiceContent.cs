/*
 * Models diagram content for a graphic service as serializable nodes and edges.
 * GraphicServiceContent stores the token and lane info, then passes itself to
 * GraphicServiceUtility to build Nodes and Edges from the proxies. Token and LaneInfo stay out of
 * the JSON. Nodes and edges share GraphicServiceContentBase, which derives a shape id and an
 * element id from each proxy through the release behaviour.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceContent
    {
        /// <summary>
        /// Leaves Token and LaneInfo null, while Nodes and Edges stay as empty lists.
        /// </summary>
        public GraphicServiceContent() 
        {
        }

        public GraphicServiceContent(ContextToken token, IEnumerable<ProxyBase> proxies, Dictionary<string, IDiagramLaneInfo> laneInfo)
        {
            // Token and LaneInfo are assigned before the utility calls, so they are already set on
            // the instance passed as this.
            this.Token = token;
            LaneInfo = laneInfo;
            Nodes = GraphicServiceUtility.GetNodes(this, proxies);
            Edges = GraphicServiceUtility.GetEdges(this, proxies);
        }
        
        [JsonIgnore]
        public Dictionary<string, IDiagramLaneInfo> LaneInfo { get; }

        [JsonProperty(Order = 1)]
        public IEnumerable<GraphicServiceContentEdge> Edges { get; } = new List<GraphicServiceContentEdge>();

        [JsonProperty(Order = 0)]
        public IEnumerable<GraphicServiceContentNode> Nodes { get; } = new List<GraphicServiceContentNode>();

        [JsonIgnore]
        public ContextToken Token { get; }
    }

    public abstract class GraphicServiceContentBase
    {
        protected GraphicServiceContentBase()
        {

        }

        /// <summary>
        /// A null token or proxy raises ParameterException with the parameter name and ".ctor".
        /// </summary>
        protected GraphicServiceContentBase(ContextToken token, ProxyBase proxy)
        {
            if (token == null) throw new Exceptions.ParameterException(
                nameof(token),
                ".ctor");

            if (proxy == null) throw new Exceptions.ParameterException(
                nameof(proxy),
                ".ctor");

            // Both ids come from the same helper and differ only in the flag: true gives ShapeId,
            // false gives ElementId.
            ShapeId = ModelUtility.GetId(proxy, token.Context.Behaviours.ReleaseBehaviour, true);
            ElementId = ModelUtility.GetId(proxy, token.Context.Behaviours.ReleaseBehaviour, false);
        }

        [JsonProperty(Order = 1)]
        public string ElementId { get; set; }

        [JsonProperty(Order = 0)]
        public string ShapeId { get; set; }
    }

    public class GraphicServiceContentEdge : GraphicServiceContentBase
    {
        public GraphicServiceContentEdge()
        { }

        public GraphicServiceContentEdge(ContextToken token, ProxyBase proxy) : base(token, proxy)
        {
            this.Properties = new GraphicServiceContentEdgeProperties(proxy);
        }

        [JsonProperty(Order = 2)]
        public GraphicServiceContentEdgeProperties Properties { get; }
    }
}
