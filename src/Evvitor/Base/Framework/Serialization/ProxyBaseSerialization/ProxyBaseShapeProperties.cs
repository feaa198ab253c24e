/*
 * Carries the origin key of the proxy's defining shape as ShapeId, which is null when the proxy
 * has no shape.
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    using FrameworkServices.Configuration.Rules;
    using BusinessObjects;
    using Method;

    public class ProxyBaseShapeProperties
    {
        public ProxyBaseShapeProperties(ProxyBaseJsonAdapter adapter)
        {
            this.ShapeId = adapter.Proxy.DefiningShape?.OriginKey;
        }

        public string ShapeId { get; set; }

        /// <summary>
        /// Json.NET calls this ShouldSerialize method, so a null or blank ShapeId is left out of
        /// the output.
        /// </summary>
        public bool ShouldSerializeShapeId()
        {
             return !string.IsNullOrWhiteSpace(ShapeId);
        }
    }
}
