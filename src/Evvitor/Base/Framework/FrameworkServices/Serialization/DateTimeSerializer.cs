/*
 * Writes DateTime values as invariant-culture text after converting them to UTC, and reads text
 * back assuming UTC and keeping the result in UTC. Text that fails to parse reads as
 * DateTime.MinValue.
 */
using System;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class DateTimeSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        public object Deserialize(string value, Type valueType)
        {
            // The valueType argument is ignored; AssumeUniversal treats text without a zone as UTC
            // and AdjustToUniversal keeps the result in UTC, while failed parsing leaves MinValue.
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime result);

            return result;
        }

        public T Deserialize<T>(string value)
        {
            if (typeof(T) != typeof(DateTime))
            {
                return default(T);
            }

            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result);
            return (T)(object)result;
        }

        public string Serialize(object obj)
        {
            if (obj is DateTime)
            {
                var dateObj = (DateTime)obj;
                // Local and Unspecified kinds are both converted, and ToUniversalTime treats
                // Unspecified as local time.
                obj = dateObj.Kind != DateTimeKind.Utc ? dateObj.ToUniversalTime() : obj;
            }

            // Non-DateTime objects are formatted too, and a null object gives an empty string.
            return string.Format(CultureInfo.InvariantCulture, "{0}", obj);
        }

        public string Serialize<T>(T obj)
        {
            if (obj is DateTime)
            {
                var dateObj = (DateTime)(object)obj;
                dateObj = dateObj.Kind != DateTimeKind.Utc ? dateObj.ToUniversalTime() : dateObj;

                // Invariant "{0}" formatting writes month/day/year and whole seconds, so fractions
                // of a second are lost on a round trip.
                return string.Format(CultureInfo.InvariantCulture, "{0}", dateObj);
            }

            // Unlike the non-generic overload, anything that is not a DateTime gives null here.
            return null;
        }
    }
}
