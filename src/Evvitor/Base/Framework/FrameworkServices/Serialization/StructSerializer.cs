/*
 * Writes values as invariant-culture text and reads them back with Convert.ChangeType. The list of
 * supported primitive types is only consulted by IsTypeSupported; Serialize and Deserialize
 * themselves accept any value type, and the non-generic Serialize formats any non-null object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class StructSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        /// <summary>
        /// Keyed by the full type name; it is filled once in the static constructor and only read
        /// afterwards.
        /// </summary>
        private static Dictionary<string, Type> _supportedTypes;

        static StructSerializer()
        {
            _supportedTypes = new Dictionary<string, Type>();
            _supportedTypes.Add(typeof(bool).FullName, typeof(bool));
            _supportedTypes.Add(typeof(short).FullName, typeof(short));
            _supportedTypes.Add(typeof(int).FullName, typeof(int));
            _supportedTypes.Add(typeof(long).FullName, typeof(long));
            _supportedTypes.Add(typeof(float).FullName, typeof(float));
            _supportedTypes.Add(typeof(double).FullName, typeof(double));
            _supportedTypes.Add(typeof(ushort).FullName, typeof(ushort));
            _supportedTypes.Add(typeof(uint).FullName, typeof(uint));
            _supportedTypes.Add(typeof(ulong).FullName, typeof(ulong));
            _supportedTypes.Add(typeof(byte).FullName, typeof(byte));
        }

        public static bool IsTypeSupported(Type type)
        {
            if (type == null)
            {
                return false;
            }
            // Matches by full name, so typeof(int) is found as "System.Int32", while decimal,
            // char, sbyte and DateTime are not listed.
            return _supportedTypes.ContainsKey(type.FullName);
        }

        public object Deserialize(string value, Type valueType)
        {
            if (valueType.IsValueType)
            {
                // Parsing goes through IConvertible with invariant culture, so "3.25" reads as
                // 3.25 for double whatever the current culture, while "1.5" for int throws a
                // FormatException and out-of-range text throws an OverflowException.
                return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            }

            return null;
        }

        public T Deserialize<T>(string value)
        {
            if (typeof(T).IsValueType)
            {
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }

            return default(T);
        }

        public string Serialize(object obj)
        {
            // Any non-null object is formatted, not only value types.
            return obj != null ? string.Format(CultureInfo.InvariantCulture, "{0}", obj) : null;
        }

        public string Serialize<T>(T obj)
        {
            // Only value types are written, e.g. true as "True" and 1.5f as "1.5"; reference types
            // give null.
            return typeof(T).IsValueType ? string.Format(CultureInfo.InvariantCulture, "{0}", obj) : null;
        }
    }
}
