/*
 * Settings for an outgoing request, all read from XML attributes. Null strings are left out when
 * writing, and Method defaults to Post and is written only when it differs.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class RequestSettings
	{
		[XmlAttribute]
		[DefaultValue(null)]
		public string BasicAuthPassword { get; set; }

		[XmlAttribute]
		[DefaultValue(null)]
		public string BasicAuthUsername { get; set; }

		[XmlAttribute]
		[DefaultValue(null)]
		public string HttpHeaders { get; set; }

		[XmlAttribute]
		[DefaultValue(HttpVerbs.Post)]
		public HttpVerbs Method { get; set; } = HttpVerbs.Post;

		[XmlAttribute]
		public string Url { get; set; }
	}
}
