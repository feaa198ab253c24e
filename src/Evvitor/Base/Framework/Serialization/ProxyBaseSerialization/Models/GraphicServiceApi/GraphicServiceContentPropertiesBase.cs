/*
 * Holds the type and visibility that the graphic service's node and edge property sets share. When
 * built from a proxy, it resolves the type's API name from the proxy's shape.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public abstract class GraphicServiceContentPropertiesBase
    {
        protected GraphicServiceContentPropertiesBase()
        {
        }

        protected GraphicServiceContentPropertiesBase(ProxyBase proxy)
        {
            if (proxy == null)
            {
                throw new ParameterException(nameof(proxy), ".ctor");
            }

            // Uses the defining shape, or else the hierarchical one; with neither, Type stays
            // null.
            var shape = proxy.DefiningShape ?? proxy.HierarchicalShape;
            if (shape == null)
            {
                return;
            }

            // The shape type's API name wins. The item type is consulted only if the shape type is
            // unknown or has no API name for this storage, and if neither yields a name, Type
            // stays null.
            var shapetype = MethodHelper.GetShapeType(proxy.Method, shape.Type);
            if (shapetype != null)
            {
                if (shapetype.TryGetApiName(proxy.Storage, out var apiType))
                {
                    Type = apiType;
                    return;
                }
            }

            var itemType = MethodHelper.GetItemType(proxy.Method, shape.Item?.Type);
            if (itemType != null)
            {
                if (itemType.TryGetApiName(proxy.Storage, out var apiType))
                {
                    Type = apiType;
                }
            }
        }

        [JsonProperty(Order = 2)]
        public string Type { get; set; }

        public enum VisibilityState
        {
            Active,
            Inactive,
            Cut
        }

        /// <summary>
        /// Active, the zero value, is not written; Order 0 places Visibility ahead of the edge mode
        /// (1) and Type (2).
        /// </summary>
        [JsonProperty(Order = 0, DefaultValueHandling = DefaultValueHandling.Ignore)]
        public VisibilityState Visibility { get; set; }
    }
}
