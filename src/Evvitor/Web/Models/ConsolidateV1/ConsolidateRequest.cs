/*
 * Request body listing the secondary ids; the list starts empty and cannot be replaced.
 */
using System.Collections.Generic;

namespace Evvitor.Web.Models.ConsolidateV1
{
    public class ConsolidateRequest
    {
        public List<string> SecondaryIds { get; } = new List<string>();
    }
}
