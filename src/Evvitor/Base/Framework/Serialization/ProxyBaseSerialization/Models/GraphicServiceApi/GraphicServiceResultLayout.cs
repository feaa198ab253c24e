/*
 * Pairs a string key with a JSON value held as raw text.
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi
{
    public record GraphicServiceResultLayout
    {
        public string Key { get; set; }
        /// <summary>
        /// Json.NET writes a JRaw's text verbatim, so it must already be valid JSON.
        /// </summary>
        public Newtonsoft.Json.Linq.JRaw Value { get; set; }
    }
}
