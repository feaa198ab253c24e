/*
 * Identifiers of a KPI instance, read and written by Newtonsoft.Json under short JSON keys.
 */
namespace Evvitor.Base.Framework.Services
{
    using Newtonsoft.Json;

    /// <summary>
    /// As a record, two instances are equal when all five identifiers match.
    /// </summary>
    public record CelonisInstanceId
    {
        [JsonProperty("kpiId")]
        public string KpiId { get; set; }

        [JsonProperty("kmId")]
        public string KnowledgeModelKey { get; set; }

        [JsonProperty("recId")]
        public string RecordId { get; set; }

        [JsonProperty("recAttr")]
        public string RecordAttribute { get; set; }

        [JsonProperty("bptId")]
        public string BestPracticeTaskId { get; set; }
    }
}
