/*
 * Holds a SizeF as Height and Width XML attributes; the implicit operators copy both values and
 * pass Width first, which is the order the SizeF constructor expects.
 */
using System.Drawing;
using System.Xml.Serialization;

#nullable disable

namespace Evvitor.Base.Framework.Serialization
{
	public class SizeFSerializer
	{
		[XmlAttribute]
		public float Height { get; set; }

		[XmlAttribute]
		public float Width { get; set; }

		public static implicit operator SizeF(SizeFSerializer size)
		{
			return new SizeF(size.Width, size.Height);
		}

		public static implicit operator SizeFSerializer(SizeF size)
		{
			return new SizeFSerializer() { Height = size.Height, Width = size.Width };
		}
	}
}
