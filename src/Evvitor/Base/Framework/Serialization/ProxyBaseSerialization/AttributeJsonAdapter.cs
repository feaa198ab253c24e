/*
 * Builds a JSON-ready map from culture LCID strings to one attribute's values on a proxy object.
 * The constructor finds the attribute definition in the token's method, chooses the cultures to
 * read, then fetches each culture's value and converts it by data type. Combined values and links
 * are wrapped in their own adapters, and selection values are replaced by their API names. Because
 * ValuesByLcid carries JsonExtensionData, each LCID entry is written as a top-level property of
 * the serialized object.
 */
namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using FrameworkServices.Configuration.Rules;
    using Newtonsoft.Json;
    using BusinessObjects;
    using FrameworkServices;
    using FrameworkServices.Utilities;
    using Method;
    using Utilities;
    using Evvitor;

    public class AttributeJsonAdapter
    {
        [JsonExtensionData]
        public IDictionary<string, object> ValuesByLcid { get; set; } = new Dictionary<string, object>();

        public AttributeJsonAdapter(
            ContextToken token,
            ProxyBase proxy,
            string attributeType,
            IEnumerable<CultureInfo> cultures = null)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (proxy == null)
            {
                throw new ArgumentNullException(nameof(proxy));
            }

            if (string.IsNullOrWhiteSpace(attributeType))
            {
                throw new ArgumentNullException(nameof(attributeType));
            }

            var attr = token.Context.Method.AttributeTypes[attributeType];
            // Invariant-culture attributes are read once under the invariant culture, and any
            // passed cultures are ignored; otherwise the given cultures are used, or the context's
            // data cultures when none were given.
            cultures = attr.IsInvariantCulture
                ? new[] { CultureInfo.InvariantCulture }
                : cultures ?? token.Context.DataCultures;

            foreach (var culture in cultures)
            {
                var value = proxy.GetAttributeValue(attributeType, culture);
                // Blank strings and nulls are skipped, so a culture without a real value gets no
                // key at all rather than an empty entry.
                if (value is string stringValue && string.IsNullOrWhiteSpace(stringValue))
                {
                    continue;
                }

                if (value == null)
                {
                    continue;
                }

                switch (attr.DataType)
                {
                    case AttributeDataType.CombinedValue:
                        // If the culture sequence repeats a culture, Add throws on its repeated
                        // LCID key.
                        ValuesByLcid.Add(
                            culture.LCID.ToString(),
                            new CombinedValueJsonAdapter(token, (CombinedValue)value));
                        break;
                    case AttributeDataType.SelectionValue:
                        ValuesByLcid.Add(
                            culture.LCID.ToString(),
                            GetApiNameOfSelectionValue(token, $"{value}"));
                        break;
                    case AttributeDataType.MultiSelectionValue:
                        // Only a sequence of strings is mapped to API names, lazily when it is
                        // enumerated; a value of any other shape is stored unchanged.
                        ValuesByLcid.Add(
                            culture.LCID.ToString(),
                            value is IEnumerable<string> v
                                ? v.Select(x => GetApiNameOfSelectionValue(token, x))
                                : value);
                        break;
                    case AttributeDataType.LinksValue:
                        ValuesByLcid.Add(
                            culture.LCID.ToString(),
                            ((LinksValue)value).Links
                                .Select(link => new LinkJsonAdapter(link, token.Context?.EvvitorWebFileProtocolDownloadUrl(token))));
                        break;
                    default:
                        ValuesByLcid.Add(
                            culture.LCID.ToString(),
                            value);
                        break;
                }
            }
        }

        /// <summary>
        /// Looks the raw value up among the method's value types and returns its localized API
        /// name, or the raw value itself when no value type matches.
        /// </summary>
        private static string GetApiNameOfSelectionValue(ContextToken token, string value) =>
            token.Context.Method.ValueTypes.TryGetValue(value, out var v)
                ? FrameworkServicesLocalizationUtility.GetApiName(v, token.Context.Storage)
                : value;
    }
}
