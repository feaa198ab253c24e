/*
 * Models a diagram node for the graphic service: its properties, including the pool, plus the
 * related elements that matter for lanes, each tagged with the layout types it applies to. The
 * full constructor fills both from the proxy, token and lane info, and the JSON lists Properties
 * before LaneRelevantRelated.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceContentNode : GraphicServiceContentBase
    {
        /// <summary>
        /// Starts as an empty set so that objects built with the parameterless constructor still
        /// pass the Count check in ShouldSerializeLaneRelevantRelated.
        /// </summary>
        [JsonProperty(Order = 3)]
        public HashSet<LaneRelevantElementIdElement> LaneRelevantRelated { get; } =
            new HashSet<LaneRelevantElementIdElement>();

        public GraphicServiceContentNode()
        {
        }

        public GraphicServiceContentNode(
            ContextToken token,
            ProxyBase proxy,
            Dictionary<string, IDiagramLaneInfo> laneInfo)
            : base(token, proxy)
        {
            // Replaces the initial empty set with the set computed from the proxy and the lane
            // info keyed by string.
            LaneRelevantRelated = GraphicServiceUtility.GetLaneRelevantRelatedElements(proxy, laneInfo);
            Properties = new GraphicServiceContentNodeProperties(token, proxy);
        }

        public class ElementIdElement
        {
            public ElementIdElement()
            {
            }

            /// <summary>
            /// Throws ParameterException on a null entity; otherwise it keeps only the entity's
            /// origin key.
            /// </summary>
            public ElementIdElement(IEntity entity)
            {
                if (entity == null)
                {
                    throw new ParameterException(nameof(entity), ".ctor");
                }

                ElementId = entity.OriginKey;
            }

            [JsonProperty(Order = 0)]
            public string ElementId { get; }
        }

        public class LaneRelevantElementIdElement : ElementIdElement
        {
            /// <summary>
            /// Adds the layout types, which are written after ElementId because of Order 1.
            /// </summary>
            public LaneRelevantElementIdElement(IEntity entity, HashSet<string> layoutTypes)
                : base(entity)
            {
                LayoutTypes = layoutTypes;
            }

            [JsonProperty(Order = 1)]
            public HashSet<string> LayoutTypes
            {
                get;
            }
        }

        /// <summary>
        /// Newtonsoft.Json calls this by naming convention and skips LaneRelevantRelated when the
        /// set is empty, so nodes without lane links carry no empty array.
        /// </summary>
        public bool ShouldSerializeLaneRelevantRelated()
        {
            return LaneRelevantRelated.Count > 0;
        }

        [JsonProperty(Order = 2)]
        public GraphicServiceContentNodeProperties Properties { get; }
    }
}
