namespace Evvitor.Base.Framework.Services.Hooks
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// One event of the Azure Event Grid event schema, as <see cref="EventGridHook"/> posts it
    /// (serialized to JSON inside an array) to an Event Grid topic.
    /// </summary>
    public class EventGridEvent
    {
        /// <summary>
        /// Creates an event with a new id, stamped with the current time.
        /// </summary>
        /// <param name="subject">The publisher-defined path to the event subject.</param>
        /// <param name="eventType">The registered event type of the event source.</param>
        /// <param name="dataContentType">The content type of <paramref name="data"/>, or null.</param>
        /// <param name="data">The event data, serialized as JSON.</param>
        /// <param name="dataVersion">The schema version of <paramref name="data"/>.</param>
        public EventGridEvent(string subject, string eventType, string dataContentType, object data, string dataVersion)
        {
            Id = Guid.NewGuid().ToShortGuidString();
            Subject = subject;
            EventType = eventType;
            EventTime = DateTime.UtcNow;
            DataContentType = dataContentType;
            Data = data;
            DataVersion = dataVersion;
        }

        /// <summary>
        /// Gets the unique identifier of the event.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; }

        /// <summary>
        /// Gets the publisher-defined path to the event subject.
        /// </summary>
        [JsonProperty("subject")]
        public string Subject { get; }

        /// <summary>
        /// Gets the event type.
        /// </summary>
        [JsonProperty("eventType")]
        public string EventType { get; }

        /// <summary>
        /// Gets the time the event was generated (UTC).
        /// </summary>
        [JsonProperty("eventTime")]
        public DateTime EventTime { get; }

        /// <summary>
        /// Gets the content type of <see cref="Data"/>; omitted when null.
        /// </summary>
        [JsonProperty("dataContentType", NullValueHandling = NullValueHandling.Ignore)]
        public string DataContentType { get; }

        /// <summary>
        /// Gets the event data.
        /// </summary>
        [JsonProperty("data")]
        public object Data { get; }

        /// <summary>
        /// Gets the schema version of <see cref="Data"/>.
        /// </summary>
        [JsonProperty("dataVersion")]
        public string DataVersion { get; }
    }
}
