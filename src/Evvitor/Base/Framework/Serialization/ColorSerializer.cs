/*
 * Stores a Color as its HTML notation in an XML attribute; GetColor parses it back and returns an
 * empty Color when Value is blank.
 */
using System.Drawing;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Serialization
{
	public struct ColorSerializer
	{
		public ColorSerializer(Color color)
			: this()
		{
			this.Value = ColorTranslator.ToHtml(color);
		}

		[XmlAttribute("Value")]
		public string Value { get; set; }

		internal Color GetColor()
		{
			if (!string.IsNullOrWhiteSpace(this.Value))
				return ColorTranslator.FromHtml(this.Value);
			return new Color();
		}
	}
}
