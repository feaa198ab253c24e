/*
 * One localized text, stored in XML as an Lcid attribute, a Variant attribute and the element's
 * text.
 */
using System.Globalization;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class DetailString
	{
		[XmlIgnore]
		public CultureInfo Culture { get; set; }

		/// <summary>
		/// The getter throws if Culture is unset. The setter resolves the culture, so an unknown
		/// LCID fails while the XML is being read.
		/// </summary>
		[XmlAttribute]
		public int Lcid
		{
			get
			{
				return Culture.LCID;
			}
			set
			{
				Culture = CultureInfo.GetCultureInfo(value);
			}
		}

		[XmlText]
		public string Value { get; set; }

		[XmlAttribute]
		public CultureVariant Variant { get; set; }
	}
}
