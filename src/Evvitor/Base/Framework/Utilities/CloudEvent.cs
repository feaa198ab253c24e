using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    ///   Represents the CloudEvents v1.0 schema.
    ///   https://github.com/cloudevents/spec/blob/master/spec.md
    /// </summary>
    public class CloudEvent
    {
        /// <summary>
        ///   Current version of <see cref="CloudEvent"/>.
        /// </summary>
        private const string CLOUDEVENTS_VERSION = "0.1";

        /// <summary>
        ///   The content type of the <see cref="Data"/> received.
        /// </summary>
        private const string CONTENT_TYPE = "application/json";

        /// <summary>
        ///   Gets the current <see cref="IContext"/>.
        /// </summary>
        private readonly IContext _context;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloudEvent"/> class.
        /// </summary>
        ///
        public CloudEvent()
        {
        }

        /// <summary>
        ///   Creates and populates a new instance of the <see cref="CloudEvent"/> class.
        /// </summary>
        /// <param name="context">The given <see cref="IContext"/>.</param>
        /// <param name="eventType">The event type.</param>
        /// <param name="jsonData">The additional data to send.</param>
        public CloudEvent(IContext context, string eventType, string jsonData = null)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            _context = context;
            // The event type is required because the JSON property is marked Required.Always.
            EventType = eventType ?? throw new ArgumentNullException(nameof(eventType));
            Source = _context.EvvitorWebApiBaseUrl;
            // Throws a FormatException when the context key is not a GUID string.
            SourceId = new Guid(context.Key);
            EventId = Guid.NewGuid().ToShortGuidString();
            EventTime = DateTime.UtcNow;
            // The data is kept as raw JSON and written as is, so jsonData must already be valid
            // JSON; null omits the property.
            Data = jsonData == null ? null : new JRaw(jsonData);
        }

        /// <summary>
        ///   Gets the version of the CloudEvents specification which the event uses.
        ///   This enables the interpretation of the context. Compliant event
        ///   producers MUST use a value of <see cref="CLOUDEVENTS_VERSION"/>.
        /// </summary>
        [JsonProperty("cloudEventsVersion")]
        public string CloudEventsVersion => CLOUDEVENTS_VERSION;

        /// <summary>
        ///   Gets the content type of <see cref="Data"/>.
        /// </summary>
        /// <value>Defaults to value <see cref="CONTENT_TYPE"/>.</value>
        [JsonProperty("contentType", NullValueHandling = NullValueHandling.Ignore)]
        public string ContentType => CONTENT_TYPE;

        /// <summary>
        ///   Gets the event payload. The payload SHALL be encoded in JSON
        ///   and the content type SHALL be <c>application/json</c> if
        ///   representable in this format.Other representations and
        ///   content types are allowed and should be specified by the
        ///   <see cref="ContentType"/> field.
        /// </summary>
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public JRaw Data { get; private set; }

        /// <summary>
        ///   Gets the event generation unique ID.
        ///   Must be unique within the scope of producer.<br/>
        /// </summary>
        [JsonProperty("eventID", Required = Required.Always)]
        public string EventId { get; private set; }

        /// <summary>
        ///   Gets the time when the event occurred.
        /// </summary>
        [JsonProperty("eventTime", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime EventTime { get; private set; }

        /// <summary>
        ///   Gets the event type.
        /// </summary>
        [JsonProperty("eventType", Required = Required.Always)]
        public string EventType { get; private set; }

        /// <summary>
        ///   Gets the event version (aka <see cref="_context"/> version.
        /// </summary>
        [JsonProperty("eventTypeVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string EventTypeVersion => ContextUtility.GetVersion(_context);

        /// <summary>
        ///   Gets the event source, which will be the
        ///   EvvitorWebAPIBaseUrl from the <see cref="IContext"/>.
        /// </summary>
        [JsonProperty("source", Required = Required.Always)]
        public string Source { get; private set; }

        /// <summary>
        ///   Gets the SourceId, which will be the key from the <see cref="IContext"/>.
        /// </summary>
        [JsonProperty("sourceId", Required = Required.Always, DefaultValueHandling = DefaultValueHandling.Populate)]
        public Guid SourceId { get; private set; }
    }
}
