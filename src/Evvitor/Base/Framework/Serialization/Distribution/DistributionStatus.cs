/*
 * Reports a distribution's status as JSON; only Finished and Logs are written, and Logs falls back
 * to the event log's text when no value was set.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Serialization.Distribution
{
    public class DistributionStatus
    {
        private string _logs = null;

        [JsonIgnore]
        public TaskEventLog EventLog { get; set; }

        public bool Finished { get; set; }

        [JsonIgnore]
        public LinksValue Links { get; set; }

        public string Logs { get => _logs ?? EventLog?.GetLog(); set => _logs = value; }
    }
}
