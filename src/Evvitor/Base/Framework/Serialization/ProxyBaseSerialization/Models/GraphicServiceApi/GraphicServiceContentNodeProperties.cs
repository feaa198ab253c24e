/*
 * Extends the shared node type and visibility fields with a weight and the pool that holds the
 * node's shape, which is looked up through the context token.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Newtonsoft.Json;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public class GraphicServiceContentNodeProperties : GraphicServiceContentPropertiesBase
    {
        public GraphicServiceContentNodeProperties()
        {
        }

        /// <summary>
        /// The base constructor runs first, so a null proxy fails there before the token is
        /// checked; both cases throw ParameterException.
        /// </summary>
        public GraphicServiceContentNodeProperties(ContextToken token, ProxyBase proxy)
            : base(proxy)
        {
            if (token == null)
            {
                throw new ParameterException(nameof(token), ".ctor");
            }

            Pool = GraphicServiceUtility.GetPoolForShape(token, proxy);
        }

        /// <summary>
        /// Wraps the pool id so that it is written as an object with a PoolId field, not as a bare
        /// string.
        /// </summary>
        public class PoolIdElement
        {
            public PoolIdElement()
            {
            }

            public PoolIdElement(string poolId)
            {
                PoolId = poolId;
            }

            public string PoolId { get; }
        }

        /// <summary>
        /// A weight of 0 is not written.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int Weight { get; set; }

        public PoolIdElement Pool { get; set; }
    }
}
