/*
 * Writes any sequence of TItem as a JSON array with Newtonsoft.Json and reads JSON arrays back as
 * TItem arrays. Objects that are not sequences of TItem write as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
    public class EnumerableAsArraySerializer<TItem> : ISerializer
    {
        public object Deserialize(string value, Type valueType)
        {
            // Text starting with a backslash is treated as having no value.
            if (value.StartsWith(@"\"))
            {
                return null;
            }

            // The valueType argument is ignored; the result is always a TItem array.
            return JsonConvert.DeserializeObject<TItem[]>(value);
        }

        public T Deserialize<T>(string value)
        {
            // Only an exact request for IEnumerable of TItem is served; asking for TItem[] or List
            // of TItem gives default.
            if (typeof(T) != typeof(IEnumerable<TItem>))
            {
                return default;
            }

            return (T)(object)JsonConvert.DeserializeObject<TItem[]>(value);
        }

        public string Serialize(object obj)
        {
            var enumerable = obj as IEnumerable<TItem>;
            if (enumerable == null)
            {
                return null;
            }

            // ToArray enumerates a lazy sequence once so the JSON holds a fixed snapshot.
            return JsonConvert.SerializeObject(enumerable.ToArray());
        }

        public string Serialize<T>(T obj)
        {
            var enumerable = obj as IEnumerable<TItem>;
            if (enumerable == null)
            {
                return null;
            }

            return JsonConvert.SerializeObject(enumerable.ToArray());
        }
    }
}
