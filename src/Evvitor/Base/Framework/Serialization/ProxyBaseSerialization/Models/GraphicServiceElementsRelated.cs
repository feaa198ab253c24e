/*
 * Serializable record of a related element's key, optional short key and version ids, with JSON
 * output ordered Key, ShortKey, VersionIds.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
    public class GraphicServiceElementsRelated
    {
        /// <summary>
        /// Parameterless constructor that leaves every property unset.
        /// </summary>
        public GraphicServiceElementsRelated()
        { }

        /// <summary>
        /// Both key and versionIds are required and throw ParameterException when null, while
        /// shortKey may be null.
        /// </summary>
        public GraphicServiceElementsRelated(string key, string shortKey, IEnumerable<string> versionIds)
        {
            if (versionIds == null)
            {
                throw new ParameterException(nameof(versionIds), ".ctor");
            }
            Key = key ?? throw new ParameterException(nameof(key), ".ctor");
            ShortKey = shortKey;
            VersionIds = versionIds;
        }

        [JsonProperty(Order = 0)]
        public string Key { get; private set; }

        [JsonProperty(Order = 1)]
        public string ShortKey { get; private set; }

        [JsonProperty(Order = 2)]
        public IEnumerable<string> VersionIds { get; private set; }
    }
}
