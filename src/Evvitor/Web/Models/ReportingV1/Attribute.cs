/*
 * Turns one attribute of an entity into a map from culture LCID to value for the reporting API's
 * JSON. The constructor looks up the attribute type, reads the value either under the invariant
 * culture alone or under every data culture of the context, and skips nulls and blank strings.
 * Each remaining value is converted by data type. Combined values and links become holder objects,
 * and selection values are mapped to their API names. HTML has its images rewritten, and date and
 * time values are converted to UTC. The map is flattened into the serialized object, so each LCID
 * becomes a property name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Web.Models.ReportingV1
{
    public class Attribute
    {
        /// <summary>
        /// JsonExtensionData writes each key as a property of the attribute object itself, e.g.
        /// {"1033": ..., "1031": ...}, instead of nesting a ValuesByLcid member.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> ValuesByLcid { get; set; } = new Dictionary<string, object>();

        internal Attribute(ContextToken token, IEntity entity, string attributeType, Options options)
        {
            if (token == null)
            {
                throw new ArgumentNullException(nameof(token));
            }

            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            if (String.IsNullOrWhiteSpace(attributeType))
            {
                throw new ArgumentNullException(nameof(attributeType));
            }

            IAttributeType attributeTypeEntry = token.Context.Method.AttributeTypes[attributeType];

            // Invariant-culture attributes are read once under InvariantCulture, whose LCID is
            // 127, so their map has at most the single key "127".
            HashSet<System.Globalization.CultureInfo> dataCultures = attributeTypeEntry.IsInvariantCulture ? new HashSet<System.Globalization.CultureInfo> { System.Globalization.CultureInfo.InvariantCulture } : token.Context.DataCultures;

            foreach (var dataCulture in dataCultures)
            {
                var attributeValue = StorageUtility.GetAttributeValue(entity, attributeType, dataCulture);

                // Null values and strings that are empty or whitespace are left out, so a culture
                // without a value gets no key at all.
                if (attributeValue != null && !(attributeValue is string stringValue && string.IsNullOrWhiteSpace(stringValue)))
                {
                    switch (attributeTypeEntry.DataType)
                    {
                        case AttributeDataType.CombinedValue:
                            ValuesByLcid.Add(dataCulture.LCID.ToString(), new CombinedValueHolder(token, ((CombinedValue)attributeValue)));
                            break;
                        case AttributeDataType.SelectionValue:
                            ValuesByLcid.Add(dataCulture.LCID.ToString(), GetApiNameOfSelectionValue(token, $"{attributeValue}"));
                            break;
                        case AttributeDataType.MultiSelectionValue:
                            // Only a value that is an IEnumerable<string> is mapped item by item;
                            // any other value is stored unchanged. The Select is lazy, so the
                            // lookups run when the result is enumerated, e.g. during
                            // serialization.
                            ValuesByLcid.Add(dataCulture.LCID.ToString(), (attributeValue as IEnumerable<string>)?.Select(v => GetApiNameOfSelectionValue(token, v)) ?? attributeValue);
                            break;
                        case AttributeDataType.LinksValue:
                            // Every link receives the context's download URL template; when
                            // Context is null the template is null.
                            ValuesByLcid.Add(dataCulture.LCID.ToString(), ((LinksValue)attributeValue).Links.Select(link => new LinkHolder(token.Context?.EvvitorWebFileProtocolDownloadUrl(token), link)));
                            break;
                        case AttributeDataType.Html:
                            // The token rewrites images in the HTML according to the options'
                            // image handling for this culture's LCID.
                            ValuesByLcid.Add(dataCulture.LCID.ToString(), token.ReplaceHtmlImages(options.ImageFileHandling, dataCulture.LCID, (string)attributeValue));
                            break;
                        case AttributeDataType.Date:
                        case AttributeDataType.Timestamp:
                        case AttributeDataType.Time:
                            // The stored DateTime is interpreted in the context's time zone and
                            // shifted to UTC, e.g. 10:00 in a UTC+2 zone is emitted as 08:00.
                            var dateValue = TimeZoneInfo.ConvertTimeToUtc((DateTime)attributeValue, token.Context.TimeZone);
                            ValuesByLcid.Add(dataCulture.LCID.ToString(), dateValue);
                            break;
                        default:
                            ValuesByLcid.Add(dataCulture.LCID.ToString(), attributeValue);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the API name of a known selection value key, or the key itself when the method's
        /// value types do not contain it.
        /// </summary>
        private static string GetApiNameOfSelectionValue(ContextToken token, string value)
        {
            ISelectableValue selectableValue;
            if (token.Context.Method.ValueTypes.TryGetValue(value, out selectableValue))
                return selectableValue.GetApiName(token.Context.Storage);

            return value;
        }

        /// <summary>
        /// Serialized as {"$type": "CombinedValue", "Unit": ..., "Value": ...}, with the float part
        /// as the value.
        /// </summary>
        public class CombinedValueHolder
        {
            internal CombinedValueHolder(ContextToken token, CombinedValue value)
            {
                if (token == null)
                {
                    throw new ArgumentNullException(nameof(token));
                }

                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                this.Type = nameof(CombinedValue);
                // A null selection part is looked up as an empty string, so null is never passed
                // as the key. An unknown or null part is emitted unchanged as the unit.
                this.Unit = token.Context.Method.ValueTypes.TryGetValue(value.SelectionValuePart ?? string.Empty, out var selectionValue) ? selectionValue.GetApiName(token.Context.Storage) : value.SelectionValuePart;
                this.Value = value.FloatPart;
            }

            [JsonProperty("$type")]
            public string Type { get; }

            public string Unit { get; }

            public float Value { get; }
        }

        public class LinkHolder
        {
            internal LinkHolder(string baseUrl, Link value)
            {
                this.Type = nameof(Link);
                this.Title = value.Title;
                this.MimeType = value.MimeType;
                this.Protocol = value.FileProtocolKey;
                this.Address = value.Locator;
                // Placeholders are filled only when the link has a protocol key, e.g. template
                // "dl/{protocol}/{locator}" with protocol "x" and locator "a.pdf" gives
                // "dl/x/a.pdf". Without a protocol the bare locator is used, and with a protocol
                // but no template the result is null.
                this.FullAddress = !string.IsNullOrWhiteSpace(this.Protocol) ? baseUrl?.Replace("{locator}", Address).Replace("{protocol}", Protocol) : Address;
            }

            public string Address { get; }

            public string FullAddress { get; }

            public string MimeType { get; }

            public string Protocol { get; }

            public string Title { get; }

            [JsonProperty("$type")]
            public string Type { get; }
        }
    }
}
