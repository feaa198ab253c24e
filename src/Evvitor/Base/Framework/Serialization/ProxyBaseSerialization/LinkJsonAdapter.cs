/*
 * Exposes one link's fields for JSON, tagged with a "$type" of "Link".
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    using System;
    using Evvitor;
    using Newtonsoft.Json;

    public class LinkJsonAdapter
    {
        private readonly string _baseUrl;
        private readonly Utilities.Link _value;

        public LinkJsonAdapter(Utilities.Link value, string baseUrl)
        {
            _value = value;
            _baseUrl = baseUrl;
        }

        public string Address => _value.Locator;
        /// <summary>
        /// Without a protocol the locator is the full address; otherwise the template is filled, so
        /// "x/{protocol}/{locator}" with protocol "p" and locator "a" gives "x/p/a", and a null
        /// template gives null.
        /// </summary>
        public string FullAddress => (string.IsNullOrWhiteSpace(this.Protocol)) ? Address : _baseUrl?.Replace("{locator}", Address).Replace("{protocol}", Protocol);
        public string MimeType => _value.MimeType;
        public string Protocol => _value.FileProtocolKey;
        public string Title => _value.Title;
        [JsonProperty("$type")]
        public string Type => "Link";
    }
}
