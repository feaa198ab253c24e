/*
 * Converts TimeSpan values to and from text: writing uses the invariant "{0}" form such as
 * "01:30:00" for ninety minutes, and reading parses with the current culture. Text that does not
 * parse reads as zero.
 */
using System;
using System.Globalization;
using TimeSpan = System.TimeSpan;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class TimeSpanSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        public object Deserialize(string value, Type valueType)
        {
            // The valueType argument is ignored; unparsable or null text gives TimeSpan.Zero.
            if (TimeSpan.TryParse(value, out var t))
            {
                return t;
            }

            return TimeSpan.Zero;
        }

        public T Deserialize<T>(string value)
        {
            // Other target types and unparsable text both give default of T, which for TimeSpan is
            // also zero.
            if (typeof(T).Equals(typeof(TimeSpan)) && TimeSpan.TryParse(value, out var t))
            {
                return (T)Convert.ChangeType(t, typeof(T));
            }

            return default(T);
        }

        public string Serialize(object obj)
        {
            // Any non-null object is formatted, not only TimeSpan values.
            return obj != null ? string.Format(CultureInfo.InvariantCulture, "{0}", obj) : null;
        }

        public string Serialize<T>(T obj)
        {
            return obj != null ? string.Format(CultureInfo.InvariantCulture, "{0}", obj) : null;
        }
    }
}
