/*
 * Holds a set of selection keys; the set drops duplicate keys.
 */
using System.Collections.Generic;

namespace Evvitor.Web.Models
{
    public class SelectionInfoV1Model
    {
        public HashSet<string> SelectionKeys { get; set; }
    }
}
