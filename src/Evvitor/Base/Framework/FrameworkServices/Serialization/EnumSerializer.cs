/*
 * Converts enum values to and from their text form; non-enum types give null, or default of T in
 * the generic Deserialize. Text that does not parse becomes the enum's zero value instead of
 * raising an error.
 */
using System;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class EnumSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        public object Deserialize(string value, Type valueType)
        {
            object result = null;

            if (valueType.IsEnum)
            {
                try
                {
                    // Enum.Parse is case-sensitive here and accepts member names, comma-separated
                    // flag names and numeric text.
                    result = Enum.Parse(valueType, value);
                }
                catch (Exception)
                {
                    // Null or unknown text gives the zero value of the enum, even when no member
                    // is defined as zero.
                    result = Activator.CreateInstance(valueType);
                }
            }

            return result;
        }

        public T Deserialize<T>(string value)
        {
            T result = default(T);

            if (typeof(T).IsEnum)
            {
                try
                {
                    result = (T)Enum.Parse(typeof(T), value);
                }
                catch (Exception)
                {
                    result = default(T);
                }
            }

            return result;
        }

        public string Serialize(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            if (obj.GetType().IsEnum)
            {
                // Undefined values come out as their number, and flag combinations as
                // comma-separated names, which Enum.Parse reads back.
                return obj.ToString();
            }

            return null;
        }

        public string Serialize<T>(T obj)
        {
            if (typeof(T).IsEnum)
            {
                return obj.ToString();
            }

            return null;
        }
    }
}
