/*
 * Writes an action's Data to the HTTP response as JSON through Json.NET, using the proxy
 * serializer settings unless SerializerSettings is replaced before the result runs. The nested
 * GenericJsonConverter is write-only: it turns values of T into whatever a selector returns for
 * the value and its JSON path, and writes null otherwise.
 */
using System;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;

namespace Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers
{
    public class JsonNetResult : ActionResult
    {
        public JsonNetResult()
        {
            SerializerSettings = ProxyBaseJsonSerializer.Settings;
        }

        public Encoding ContentEncoding { get; set; }
        public string ContentType { get; set; }
        public object Data { get; set; }

        public Formatting Formatting { get; set; }

        public JsonSerializerSettings SerializerSettings { get; set; }

        public override void ExecuteResult(ControllerContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            var response = context.HttpContext.Response;

            // The content type falls back to application/json when none is set.
            response.ContentType = !string.IsNullOrEmpty(ContentType) ? ContentType : "application/json";

            if (ContentEncoding != null)
            {
                response.ContentEncoding = ContentEncoding;
            }

            // A null Data leaves the body empty, while the content type and encoding are still
            // applied.
            if (Data != null)
            {
                // The writer writes straight into response.Output, and Flush pushes out whatever
                // it buffered.
                var writer = new JsonTextWriter(response.Output) { Formatting = Formatting };

                var serializer = JsonSerializer.Create(SerializerSettings);
                serializer.Serialize(writer, Data);

                writer.Flush();
            }
        }

        public class GenericJsonConverter<T> : JsonConverter
        {
            private readonly Func<T, string, object> _selector;
            private readonly JsonSerializerSettings _settings;

            public GenericJsonConverter(JsonSerializerSettings settings, Func<T, string, object> selector)
            {
                _settings = settings;
                _selector = selector;
            }

            public override bool CanRead => false;

            public override bool CanWrite => true;

            public override bool CanConvert(Type objectType)
            {
                // Accepts T and any type assignable to it, so subclasses and implementations are
                // converted too.
                return typeof(T).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // The selector first gets the full path, such as items[0].price; a null selector
                // yields null.
                var serialized = value is T
                    ? _selector?.Invoke((T)value, writer.Path)
                    : null;

                // just write null if not of the expecting type
                if (serialized == null && !(value is T))
                {
                    writer.WriteNull();
                }
                else
                {
                    // if nothing was selected for the full path, retry with its last segment
                    serialized = serialized ?? _selector?.Invoke((T)value, writer.Path?.Split('.').LastOrDefault());

                    // For example, for items[0].price the retry passes price, while a path without
                    // dots is passed unchanged.
                    if (serialized == null)
                    {
                        writer.WriteNull();
                    }
                }

                if (serialized != null)
                {
                    // The selected object becomes a JToken and is written with the converters from
                    // the stored settings, not those of the serializer passed in.
                    JToken.FromObject(serialized).WriteTo(writer, _settings.Converters.ToArray());
                }
            }
        }
    }
}
