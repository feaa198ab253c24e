/*
 * One translated text and its reported source language, mapped by Json.NET onto public fields.
 */
using Newtonsoft.Json;

namespace Evvitor.Api.Clients.Deepl
{
    public class Translation
    {
        [JsonProperty("detected_source_language")]
        public string DetectedLanguage;
        [JsonProperty("text")] 
        public string Text;
    }
}
