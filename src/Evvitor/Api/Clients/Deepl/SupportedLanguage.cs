/*
 * Json.NET model for one entry of the DeepL language lists, mapped by attribute.
 */
using Newtonsoft.Json;

namespace Evvitor.Api.Clients.Deepl
{
    public class SupportedLanguage
    {
        [JsonProperty("language")]
        public string Language { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
