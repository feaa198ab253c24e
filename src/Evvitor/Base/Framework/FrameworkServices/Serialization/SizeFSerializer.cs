/*
 * Stores a SizeF as "width;height" in invariant culture. Reading tolerates missing or bad parts by
 * using 0 for them, and blank text reads as SizeF.Empty; non-SizeF types give default or null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{
	public class SizeFSerializer : Evvitor.Base.Framework.Serialization.ISerializer
	{
        public object Deserialize(string value, Type valueType)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // Blank text gives SizeF.Empty, whose width and height are both 0.
                return SizeF.Empty;
            }

			var segments = value?.Split(';').ToList();
			if (segments?.Count < 1)
            {
                return SizeF.Empty;
            }

			// Missing or unparsable parts become 0 and extra segments are ignored, e.g. "3.5" and
			// "3.5;abc" both read as width 3.5 and height 0.
			var width = float.TryParse(segments.ElementAtOrDefault(0), NumberStyles.Float, CultureInfo.InvariantCulture, out var f1) ? f1 : 0;
			var height = float.TryParse(segments.ElementAtOrDefault(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var f2) ? f2 : 0;

			return new SizeF(width, height);
        }

        public T Deserialize<T>(string value)
        {
            if (typeof(T).Equals(typeof(SizeF)))
            {
                var result = Deserialize(value, typeof(SizeF));

				return (T)result;
			}

            return default(T);
        }

        public string Serialize(object obj)
        {
            if (obj is SizeF sizeF)
            {
                // A size of 1.5 by 2 is written as "1.5;2".
                return string.Format(CultureInfo.InvariantCulture, "{0};{1}", sizeF.Width, sizeF.Height);
            }

            return null;
        }

        public string Serialize<T>(T obj)
        {
            // Boxes the value and reuses the non-generic overload, so both overloads write the
            // same text.
            return Serialize((object)obj);
        }
    }
    
}
