/*
 * Preconfigured Json.NET settings, shared through Instance. Property names and enum names are
 * camelCase, dates use ISO format and null values are left out. Through the nested resolver,
 * properties whose setter is not public can still be filled during deserialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Reflection;

namespace Evvitor.Base.Framework
{
    public class DefaultJsonSerializerSettings : JsonSerializerSettings
    {
        public static DefaultJsonSerializerSettings Instance { get; } = new DefaultJsonSerializerSettings();

        public DefaultJsonSerializerSettings()
        {
            ContractResolver = new PrivateSetterCamelCasePropertyNamesContractResolver();
            DateFormatHandling = DateFormatHandling.IsoDateFormat;
            NullValueHandling = NullValueHandling.Ignore;
            Converters = new List<JsonConverter>
            {
                new StringEnumConverter
                {
                    // Enum values are written as camelCase names, and numeric enum values are
                    // still accepted when reading.
                    NamingStrategy = new CamelCaseNamingStrategy(),
                    AllowIntegerValues = true
                }
            };
        }

        private sealed class PrivateSetterCamelCasePropertyNamesContractResolver : CamelCasePropertyNamesContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var jsonProperty = base.CreateProperty(member, memberSerialization);
                // Properties the base resolver already marks writable are returned unchanged.
                if (jsonProperty.Writable)
                {
                    return jsonProperty;
                }

                // GetSetMethod(true) also finds non-public setters, so a property with a private
                // setter becomes writable; a field, or a property with no setter, stays read-only.
                var getMethod = (member as PropertyInfo)?.GetSetMethod(true);
                jsonProperty.Writable = getMethod != null;

                return jsonProperty;
            }
        }
    }
}
