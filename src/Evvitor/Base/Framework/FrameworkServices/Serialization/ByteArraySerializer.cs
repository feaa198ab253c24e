/*
 * Converts byte arrays to and from Base64 text; any other requested or given type yields null, or
 * default of T in the generic Deserialize.
 */
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class ByteArraySerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        public object Deserialize(string value, Type valueType)
        {
            if (valueType.Equals(typeof(byte[])))
            {
                // Text that is not valid Base64 makes FromBase64String throw a FormatException
                // instead of returning null.
                return Convert.FromBase64String(value);
            }

            return null;
        }

        public T Deserialize<T>(string value)
        {
            if (typeof(T).Equals(typeof(byte[])))
            {
                // The array's type already equals T, so ChangeType hands back the decoded array as
                // it is.
                return (T)Convert.ChangeType(Convert.FromBase64String(value), typeof(T));
            }

            return default(T);
        }

        public string Serialize(object obj)
        {
            if (obj is byte[])
            {
                return Convert.ToBase64String((byte[]) obj);
            }

            return null;
        }

        public string Serialize<T>(T obj)
        {
            if (obj is byte[])
            {
                // The cast only reshapes the static type; obj is already known to be a byte array
                // here.
                return Convert.ToBase64String((byte[])Convert.ChangeType(obj, typeof(byte[])));
            }

            return null;
        }
    }
}
