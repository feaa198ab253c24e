/*
 * Holds the minimal identity of a proxy, its Id and Name, used for related elements and as the
 * base of fuller element models.
 */
using Newtonsoft.Json;
using Evvitor.Base.Framework.BusinessObjects;
using System.ComponentModel.DataAnnotations;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.BasicApi
{    
    public class BasicElementReference
    {
        public BasicElementReference(ProxyBase proxy)
        {
            Id = proxy.Id;
            Name = proxy.Name;
        }

        /// <summary>
        /// Id is the [Key] and is serialized first, before Name.
        /// </summary>
        [Key]
        [JsonProperty(Order = 0)]
        public string Id { get; set; }
        
        [JsonProperty(Order = 1)]
        public string Name { get; set; }

        /// <summary>
        /// Turns a missing proxy into null instead of throwing.
        /// </summary>
        public static BasicElementReference? FromProxy(ProxyBase? proxy)
        {
            if (proxy == null)
            {
                return null;
            }
            return new BasicElementReference(proxy);
        }
    }
}
