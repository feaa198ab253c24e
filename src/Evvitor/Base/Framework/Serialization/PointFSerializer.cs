/*
 * Holds a PointF as X and Y XML attributes; the implicit operators copy both coordinates between
 * the two forms, so either can be assigned to the other.
 */
using System.Drawing;
using System.Xml.Serialization;

#nullable disable

namespace Evvitor.Base.Framework.Serialization
{
	public class PointFSerializer
	{
		[XmlAttribute]
		public float X { get; set; }

		[XmlAttribute]
		public float Y { get; set; }

		public static implicit operator PointF(PointFSerializer point)
		{
			return new PointF(point.X, point.Y);
		}

		public static implicit operator PointFSerializer(PointF point)
		{
			return new PointFSerializer() { X = point.X, Y = point.Y };
		}
	}
}
