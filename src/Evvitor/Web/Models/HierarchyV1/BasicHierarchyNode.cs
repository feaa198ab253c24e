/*
 * A tree node whose key is serialized before its children, each child being the same node type, so
 * the tree nests to any depth.
 */
using System.Collections.Generic;
using System.Web;


using Newtonsoft.Json;

namespace Evvitor.Web.Models.HierarchyV1
{
    public class BasicHierarchyNode
    {
        [JsonProperty(Order = 2)]
        public IEnumerable<BasicHierarchyNode> Children { get; set; }

        [JsonProperty(Order = 1)]
        public string Key { get; set; }
    }
}
