using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
    /// <summary>
    /// The list of models an API answer holds, with their count, as the REST collections are
    /// written ({ "count": n, "values": [...] }).
    /// </summary>
    public class ModelCollection<T>
    {
        public ModelCollection()
            : this(Enumerable.Empty<T>())
        {
        }

        public ModelCollection(IEnumerable<T> values)
        {
            Values = values.ToList();
        }

        [JsonProperty("count")]
        public int Count => Values.Count;

        [JsonProperty("values")]
        public List<T> Values { get; }
    }
}
