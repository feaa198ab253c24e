/*
 * Serializes a combined value as an object tagged with a "$type" of "CombinedValue", exposing its
 * float part as Value and its selection part, resolved to an API name, as Unit.
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    using System;
    using FrameworkServices.Configuration.Rules;
    using Newtonsoft.Json;
    using BusinessObjects;
    using FrameworkServices.Utilities;
    using Utilities;
    using Evvitor;

    public class CombinedValueJsonAdapter
    {
        private readonly ContextToken _token;
        private readonly CombinedValue _value;

        public CombinedValueJsonAdapter(ContextToken token, CombinedValue value)
        {
            _token = token;
            _value = value ?? throw new ArgumentNullException(nameof(value));
        }

        [JsonProperty("$type")]
        public string Type => "CombinedValue";

        /// <summary>
        /// A null selection part is looked up as an empty string; when no value type matches, the
        /// raw part is returned, which may be null.
        /// </summary>
        public string Unit => _token.Context.Method.ValueTypes.TryGetValue(_value.SelectionValuePart ?? string.Empty, out var value)
            ? FrameworkServicesLocalizationUtility.GetApiName(value, _token.Context.Storage)
            : _value.SelectionValuePart;

        public float Value => _value.FloatPart;
    }
}
