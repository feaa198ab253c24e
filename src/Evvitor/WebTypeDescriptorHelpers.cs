/*
 * Serializes MVC operation results and models to JSON by walking each object's TypeDescriptor
 * properties and passing every value to a Newtonsoft serializer built from token-specific
 * settings. The public extension methods wrap the result, and any data, in an anonymous object,
 * serialize it and return a ContentResult with a JSON content type. The nested settings class
 * holds write-only converters that reshape framework types and filter entity lists by the token's
 * role. Settings are cached per token id in a timed AppCache, with one shared token-less instance
 * used when no token is given; ClearStatic empties that cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.WebUtilities;

namespace Evvitor
{
    public static partial class WebTypeDescriptorHelpers
    {
        /// <summary>
        /// Handed out by ForContextToken whenever the token is null, so its converters run with a
        /// null _token.
        /// </summary>
        private static JsonSerializerSettings _serializerSettings = new CustomJsonSerializerSettings();

        public static void ClearStatic()
        {
            // Only the per-token cache is emptied; this shared token-less instance is kept, and
            // the next call with a token builds fresh settings.
            CustomJsonSerializerSettings.ClearSettingsCache();
        }

        public static ContentResult SerializeToJson(
            this OperationResult opResult,
            ContextToken token,
            Role role = Role.Viewer)
        {
            // The anonymous wrapper gives the JSON a top-level opResult property; role and token
            // travel on to the property writer through SerializeToJson(object).
            return CreateContentResult(new { opResult }.SerializeToJson(role, token: token));
        }

        public static ContentResult SerializeToJson(this OperationResult opResult, Role role = Role.Viewer)
        {
            return CreateContentResult(new { opResult }.SerializeToJson(role, token: null));
        }
        public static ContentResult SerializeToJson<TDataType>(
            this OperationResult opResult,
            TDataType data,
            ContextToken token)
        {
            // The role is read from the token here, so token must not be null.
            return CreateContentResult(new { opResult, data }.SerializeToJson(token.Role, token: token));
        }

        public static ContentResult SerializeToJson<TDataType>(this OperationResult opResult, TDataType data, Role role = Role.Viewer)
        {
            return CreateContentResult(new { opResult, data }.SerializeToJson(role, token: null));
        }

        public static ContentResult SerializeToJson(
            this OperationResult opResult,
            object data,
            JsonSerializerSettings serializerSettings)
        {
            // Skips the descriptor walk and the per-token settings; the caller's settings alone
            // decide converters and null handling.
            return CreateContentResult(new { opResult, data }.SerializeWithSettings(serializerSettings));
        }

        public static string SerializeToJson(this object model, Role role = Role.Viewer, ContextToken token = null)
        {
            // The model's own descriptors drive the output, so the JSON holds what TypeDescriptor
            // reports, not what reflection on public fields would.
            return SerializeToJson(TypeDescriptor.GetProperties(model), model, role, token);
        }

        public static string SerializeToJson(
            this PropertyDescriptorCollection descriptors,
            object model,
            Role role,
            ContextToken token = null)
        {
            // A null model yields the JSON literal null, not an empty string.
            if (model == null)
            {
                return "null";
            }

            var buffer = new StringBuilder();

            using (var sw = new StringWriter(buffer))
            using (var writer = new JsonTextWriter(sw))
            {
                // Strings and value types, DateTime included, go through JsonConvert with default
                // settings (5 becomes 5, "a" becomes "a" in quotes), so the custom converters
                // don't apply at this top level.
                if (model is string || !model.GetType().IsClass)
                {
                    writer.WriteRawValue(JsonConvert.SerializeObject(model));
                }
                else if (model is System.Collections.IEnumerable)
                {
                    writer.WriteStartArray();

                    foreach (var obj in (System.Collections.IEnumerable)model)
                    {
                        // Each element gets its own descriptors because elements may differ in
                        // type; every element is written through the object writer whatever its
                        // type.
                        SerializeToJson(TypeDescriptor.GetProperties(obj), obj, role, token, writer);
                    }

                    writer.WriteEndArray();
                }
                else
                {
                    // Uses the descriptors the caller passed, which may differ from the model's
                    // full set.
                    SerializeToJson(descriptors, model, role, token, writer);
                }
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Writes the model as an object of its described properties; each value goes through the
        /// settings of the token (one kept per token), so the converters see the token's role and
        /// view. Null values are left out, as the settings leave them out.
        /// </summary>
        private static void SerializeToJson(PropertyDescriptorCollection descriptors, object model, Role role, ContextToken token, JsonWriter writer)
        {
            // Settings are resolved per call; the cache lets repeated calls with the same token id
            // share one instance.
            var serializer = JsonSerializer.Create(CustomJsonSerializerSettings.ForContextToken(token));

            writer.WriteStartObject();
            foreach (PropertyDescriptor descriptor in descriptors)
            {
                var value = descriptor.GetValue(model);
                if (value == null)
                {
                    continue;
                }

                // The name is written only once a non-null value is known, so no property name is
                // left without a value.
                writer.WritePropertyName(descriptor.Name);
                serializer.Serialize(writer, value);
            }

            writer.WriteEndObject();
        }

        private static ContentResult CreateContentResult(string content)
        {
            return new ContentResult() { Content = content, ContentType = "application/json" };
        }

        private static string SerializeWithSettings(this object model, JsonSerializerSettings serializerSettings)
        {
            // JsonConvert applies the given settings to the whole graph, nested objects included.
            return JsonConvert.SerializeObject(model, serializerSettings);
        }

        private class CustomJsonSerializerSettings : JsonSerializerSettings
        {
            /// <summary>
            /// Null on the shared instance; set only through the private constructor.
            /// </summary>
            private readonly ContextToken _token;

            /// <summary>
            /// Keyed by token id and shared by every instance; entries expire after the configured
            /// timeout.
            /// </summary>
            private static AppCache _customizedSerializers;

            static CustomJsonSerializerSettings()
            {
                // The app setting is read as minutes: "5" gives five minutes, while a missing or
                // non-integer value falls back to one second.
                if (int.TryParse(
                    ConfigurationManager.AppSettings["Evvitor.Web.WebTypeDescriptorHelpersAppCache.Timeout"],
                    out int value))
                {
                    _customizedSerializers = new AppCache(TimeSpan.FromMinutes(value));
                    return;
                }

                _customizedSerializers = new AppCache(TimeSpan.FromSeconds(1));
            }

            /// <summary>
            /// The lambdas read _token when they run, not when built, so the token assigned in the
            /// private constructor after this() is the one they see.
            /// </summary>
            public CustomJsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore;

                // Newtonsoft uses the first converter in this list that accepts a type, so order
                // decides which one handles an object matching several, such as an IType that is
                // also an IEntity.
                Converters = new List<JsonConverter>
                {
                    new Newtonsoft.Json.Converters.KeyValuePairConverter(),
                    new GenericJsonConverter<IType>(
                        this,
                        (t, p) =>
                        {
                            // The type becomes an object of its key and localized texts, each
                            // looked up in the current application's storage.
                            var key = t.Key;
                            var name = FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(
                                t,
                                WebApplication.Current.StorageContext.Storage);
                            var description = FrameworkServicesLocalizationUtility.GetLocalizedDescription(
                                t,
                                WebApplication.Current.StorageContext.Storage);
                            var toolTip = FrameworkServicesLocalizationUtility.GetLocalizedToolTip(
                                t,
                                WebApplication.Current.StorageContext.Storage);

                            // conceptName stays null unless the type is groupable, where it holds
                            // the localized group text.
                            return new
                            {
                                key,
                                name,
                                description,
                                toolTip,
                                conceptName = (t as IGroupableType) is IGroupableType groupableType
                                ? FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(groupableType.GroupTextKey.AsLocalizable(), WebApplication.Current.StorageContext.Storage)
                                : null
                            };
                        }),
                    new GenericJsonConverter<FacetViewSelection>(
                        this,
                        (f, p) =>
                        {
                            // The selection becomes a flat object of keys, so the facet and view
                            // objects are not serialized themselves.
                            return new
                            {
                                type = f.Facet.Type.Name,
                                view = f.FacetView.Key,
                                context = f.ContextKey,
                                version = f.VersionKey,
                                variant = f.VariantKey,
                                group = f.SelectionKey,
                                selection = f.SelectionKeys
                            };
                        }),
                    new GenericJsonConverter<ISelectableValue>(this, (v, p) => v.Name),
                    new GenericJsonConverter<IEnumerable<EntityAdapter>>(
                        this,
                        (v, p) =>
                        {
                            // Only Viewer and Access tokens are filtered; every other role gets
                            // the list unchanged.
                            if (!_token.Role.In(Role.Viewer, Role.Access))
                            {
                                return v;
                            }

                            var releaseBehaviour = WebApplication.Current.StorageContext.Behaviours.ReleaseBehaviour;
                            // The first element's context decides for the whole list;
                            // release-history lists pass unfiltered.
                            if (v.IsNotEmpty() &&
                                    v.First().Context?.Configuration is ReleaseHistoryContext)
                            {
                                return v;
                            }
                            // Where is lazy, so this filter runs when WriteJson enumerates the
                            // list through JToken.FromObject. An entity is kept when there is no
                            // release behaviour, or when no non-null node on its root path is
                            // hidden in viewer mode.
                            return v.Where(ea =>
                            {
                                return releaseBehaviour == null || !_token.FacetView.DataSource
                                    .GetRootPath(_token, ea.Proxy)
                                    .ExcludeNullValues()
                                    .Any(r => !releaseBehaviour.IsVisibleInViewerMode(r, _token));
                            });
                        }),
                    new GenericJsonConverter<DateTime>(
                        this,
                        (v, p) => GetAttributeValue(
                            _token,
                            p,
                            v,
                            (DateTime d, FacetViewProperty pr, IAttributeType at) =>
                            {
                                // Without attribute metadata the DateTime has no declared format,
                                // so null is returned. The fallback lookup by last path segment
                                // then runs, and if that fails too the value is omitted (written
                                // as null after a property name).
                                if (at == null)
                                {
                                    return null;
                                }
                                // The attribute's data type picks the format: date only, time
                                // only, or date and time without zone; other types give null.
                                switch (at.DataType)
                                {
                                    case AttributeDataType.Date:
                                        return $"{d:yyyy-MM-dd}";
                                    case AttributeDataType.Time:
                                        return $"{d:HH:mm:ss}";
                                    case AttributeDataType.Timestamp:
                                        return $"{d:yyyy-MM-ddTHH:mm:ss}";
                                    default: return null;
                                }
                            })),
                    new GenericJsonConverter<IEntity>(this, (e, p) => $"[{e.OriginKey}]")
                };
            }

            private CustomJsonSerializerSettings(ContextToken token) : this()
            {
                // Runs after the public constructor has built the converters.
                _token = token;
            }

            public static JsonSerializerSettings ForContextToken(ContextToken token)
            {
                // A null token gets the shared instance and skips the cache.
                if (token == null)
                {
                    return _serializerSettings;
                }

                // A token without an id cannot be cached and raises ParameterException.
                var key = token.Id ?? throw new ParameterException("key", nameof(ForContextToken));

                // The first token seen for an id creates the entry; later tokens with that id
                // reuse settings bound to the first token until the entry expires or the cache is
                // cleared. The cast is needed because the cache returns object.
                return (CustomJsonSerializerSettings)_customizedSerializers.GetOrAdd(
                    key,
                    _ => new CustomJsonSerializerSettings(token));
            }

            private static object GetAttributeValue<T>(
                ContextToken token,
                string property,
                object value,
                Func<T, FacetViewProperty, IAttributeType, object> selector,
                AttributeDataType? expectedAttributeDataType = null)
            {
                if (selector == null)
                {
                    return null;
                }

                // property is the writer path or its last segment; any missing link, from token to
                // data source to property, gives null.
                var p = token?.FacetView?.DataSource?.GetProperty(token, property);
                if (p == null)
                {
                    return null;
                }

                IAttributeType at = null;
                // A property that isn't an attribute of the token's context yields null before the
                // selector runs.
                if (p?.IsAttribute(token.Context, out at) == false)
                {
                    return null;
                }

                var dataType = at.DataType;
                // The DateTime converter passes no expected type, so for it this check never
                // filters.
                if (expectedAttributeDataType != null)
                {
                    if (dataType != expectedAttributeDataType.Value)
                    {
                        return null;
                    }
                }
                // A value of another type reaches the selector as default(T).
                return selector((value is T ? (T)value : default(T)), p, at);
            }

            internal static void ClearSettingsCache()
            {
                // The null check covers a cache that was never built.
                _customizedSerializers?.Clear();
            } // ClearSettingsCache


            /// <summary>
            /// Write-only converter that swaps a T for whatever its selector returns and writes
            /// that result instead.
            /// </summary>
            private class GenericJsonConverter<T> : JsonConverter
            {
                private readonly Func<T, string, object> _selector;
                private readonly CustomJsonSerializerSettings _settings;
                public GenericJsonConverter(CustomJsonSerializerSettings settings, Func<T, string, object> selector)
                {
                    _settings = settings;
                    _selector = selector;
                }

                public override bool CanRead => false;

                public override bool CanWrite => true;

                public override bool CanConvert(Type objectType)
                {
                    // Assignability lets the converter match implementations and subclasses of T,
                    // not only T itself.
                    return typeof(T).IsAssignableFrom(objectType);
                }

                public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
                {
                    // The serializer never asks for this because CanRead is false.
                    throw new NotSupportedException();
                }

                public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
                {
                    // writer.Path is the full JSON path at this point, such as
                    // opResult.data.created.
                    var proxyValue = value is T ? _selector?.Invoke((T)value, writer.Path) : null;

                    if (proxyValue == null && !(value is T))
                    {
                        writer.WriteNull();
                    }
                    else
                    {
                        // When the full path gives null, the selector is tried again with the last
                        // dot segment: opResult.data.created becomes created.
                        proxyValue = proxyValue
                            ?? _selector?.Invoke((T)value, writer.Path?
                                .Split(new[] { '.' })
                                .LastOrDefault());
                    }

                    // A null result from both selector calls writes nothing, except after a
                    // property name, where it is written as JSON null so the name has a value.
                    if (proxyValue == null && value is T && writer.WriteState == WriteState.Property)
                    {
                        writer.WriteNull();
                    }
                    else if (proxyValue != null)
                    {
                        // The result is turned into a JToken and written with the settings'
                        // converters, this converter among them.
                        JToken.FromObject(proxyValue)
                            .WriteTo(writer, _settings.Converters.ToArray());
                    }
                }
            }
        }
    }

}
