/*
 * Holds the response's translations array, one Translation per element.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evvitor.Api.Clients.Deepl
{
    public class TranslationResponse
    {
        [JsonProperty("translations")]
        public List<Translation> Translations { get; set; }
    }
}
