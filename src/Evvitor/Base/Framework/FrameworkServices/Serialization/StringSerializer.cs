/*
 * Passes strings through unchanged in both directions; any other type gives null, or default of T
 * in the generic Deserialize.
 */
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class StringSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        public object Deserialize(string value, Type valueType)
        {
            if (valueType.Equals(typeof(string)))
            {
                return value;
            }

            return null;
        }

        public T Deserialize<T>(string value)
        {
            if (typeof(T).Equals(typeof(string)))
            {
                // T is string here, so ChangeType returns the same text, and a null value stays
                // null.
                return (T)Convert.ChangeType(value, typeof(T));
            }

            return default(T);
        }

        public string Serialize(object obj)
        {
            if (obj is string)
            {
                return (string)obj;
            }

            return null;
        }

        public string Serialize<T>(T obj)
        {
            if (obj is string)
            {
                return (string)Convert.ChangeType(obj, typeof(string));
            }

            return null;
        }
    }
}
