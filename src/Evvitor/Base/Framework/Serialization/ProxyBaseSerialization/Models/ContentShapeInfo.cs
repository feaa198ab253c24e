/*
 * Per-entry shape metadata: an optional stored-shape key, the entry's index, and the indexes of
 * entries that should precede it.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
    public class ContentShapeInfo
    {
        [JsonProperty(Order = 2)]
        public string Id { get; set; }

        [JsonProperty(Order = 1)]
        public int Index { get; set; }

        [JsonProperty(Order = 0)]
        public IEnumerable<int> Predecessors { get; set; } = Enumerable.Empty<int>();
    }
}
