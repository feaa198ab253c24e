/*
 * Describes a connection for the graphic service. It adds an edge mode and the origin keys of its
 * first source and target shapes to the shared type and visibility fields. The constructor fills
 * Source and Target only when the proxy's shape is a connection item.
 */
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceContentEdgeProperties : GraphicServiceContentPropertiesBase
    {
        public GraphicServiceContentEdgeProperties()
        {
        }

        public GraphicServiceContentEdgeProperties(ProxyBase proxy)
            : base(proxy)
        {
            // Prefers the defining shape and falls back to the hierarchical one, as the base class
            // does; a missing or non-connection shape leaves Source and Target null.
            var shape = proxy.DefiningShape ?? proxy.HierarchicalShape;
            if (shape == null || shape.Item == null || shape.Item.Kind != ItemKind.CXN)
            {
                return;
            }

            // First() throws when a connection has no source or target shape, and only the first
            // of several is sent.
            Source = new ShapeIdElement(shape.GetSourceShapes().First());
            Target = new ShapeIdElement(shape.GetTargetShapes().First());
        }

        public class ShapeIdElement
        {
            public ShapeIdElement()
            {
            }

            public ShapeIdElement(IShape shape)
            {
                if (shape == null)
                {
                    throw new ParameterException(nameof(shape), ".ctor");
                }

                ShapeId = shape.OriginKey;
            }

            public string ShapeId { get; }
        }

        public enum DiagonalState
        {
            Orthogonal,
            Diagonal,
            Curvy
        }

        /// <summary>
        /// Orthogonal, the zero value, is omitted; Order 1 places it between the base's Visibility
        /// (0) and Type (2).
        /// </summary>
        [JsonProperty(Order = 1, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public DiagonalState EdgeMode { get; set; }

        [JsonProperty(Order = 3)]
        public ShapeIdElement Source { get; }
        [JsonProperty(Order = 4)]
        public ShapeIdElement Target { get; }
    }
}
