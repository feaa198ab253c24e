/*
 * Stores a CombinedValue as "float;selection" text, with the float written in invariant culture
 * with two decimals. Reading splits on semicolons and accepts exactly two segments; null text,
 * another target type or any other segment count gives a value with FloatPart 0 and a null
 * SelectionValuePart. Both public pairs of methods pass straight to the private helpers.
 */
using System;
using System.Globalization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class CombinedValueSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        private static CombinedValue PrivateDeserialize(string value, Type valueType)
        {
            // Starting value returned unchanged for null text, a different target type or a wrong
            // segment count.
            var serializedValue = new CombinedValue { FloatPart = 0, SelectionValuePart = null };

            if (value != null && typeof(CombinedValue).Equals(valueType))
            {
                string[] segments = value != null ? value.Split(';') : new string[0];
                // A selection part that itself contains a semicolon, as in "1.5;a;b", produces
                // three segments and falls back to the default value.
                if (segments.Length == 2)
                {
                    // A float that fails to parse leaves 0 but the selection is still kept, e.g.
                    // "x;Red" reads as 0 and "Red".
                    float.TryParse(segments[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var floatPart);

                    serializedValue.FloatPart = floatPart;
                    serializedValue.SelectionValuePart = segments[1];
                }
            }

            return serializedValue;
        }

        private static string PrivateSerialize(object obj)
        {
            if (obj == null || !(obj is CombinedValue))
            {
                return null;
            }

            var serializedValue = (CombinedValue)obj;

            // "F" keeps two decimals, so 1.234 with "Red" is written as "1.23;Red" and reads back
            // as 1.23; a null selection writes "1.00;" and reads back as an empty string, not
            // null.
            return string.Format("{0};{1}", serializedValue.FloatPart.ToString("F", CultureInfo.InvariantCulture), serializedValue.SelectionValuePart);
        }

        public object Deserialize(string value, Type valueType)
        {
            return PrivateDeserialize(value, valueType);
        }

        public T Deserialize<T>(string value)
        {
            if (!typeof(T).Equals(typeof(CombinedValue)))
            {
                return default(T);
            }

            return (T)Convert.ChangeType(PrivateDeserialize(value, typeof(T)), typeof(T));
        }

        public string Serialize(object obj)
        {
            return PrivateSerialize(obj);
        }

        public string Serialize<T>(T obj)
        {
            return PrivateSerialize(obj);
        }
    }
}
