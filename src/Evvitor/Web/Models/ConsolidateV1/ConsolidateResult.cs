/*
 * Reports the resulting id and the removed ids, whose list starts empty and cannot be replaced.
 */
using System.Collections.Generic;

namespace Evvitor.Web.Models.ConsolidateV1
{
    public class ConsolidateResult
    {
        public string Id { get; set; }

        public List<string> RemovedIds { get; } = new List<string>();
    }
}
