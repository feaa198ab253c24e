/*
 * Holds XML-bound settings: a key/value pair read from an attribute and the element text, and
 * request settings that add a list of cascading child names.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class AttributeDefault
	{
		[XmlAttribute]
		public string Key { get; set; }

		[XmlText]
		public string Value { get; set; }
	}

	public class ValuesEndpointSettings : RequestSettings
	{
		[XmlArray("Cascading")]
		[XmlArrayItem("Child")]
		public List<string> CascadingChildren { get; set; } = new List<string>();
	}
}
