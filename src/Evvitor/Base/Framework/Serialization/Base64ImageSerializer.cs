/*
 * Wraps an image string so XmlSerializer writes it as the Image attribute.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Serialization
{
	public struct Base64ImageSerializer
	{
		[XmlAttribute("Image")]
		public string Image { get; set; }
	}
}
