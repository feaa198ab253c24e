/*
 * Base for keyed items that carry localized strings. ApiName is derived from Key as "custom"
 * followed by the Pascal-cased key, and it is never serialized.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class Localizable
	{
		[XmlIgnore]
		public string ApiName
		{
			get
			{
				return "custom" + CommonUtility.ToPascalCase(Key);
			}
		}

		[XmlAttribute]
		public string Key { get; set; }

		[XmlElement(Order = 1)]
		public DetailStrings Strings { get; set; }
	}
}
