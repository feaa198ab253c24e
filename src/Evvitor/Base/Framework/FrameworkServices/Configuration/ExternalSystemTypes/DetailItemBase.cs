/*
 * Shared base for every detail item kind. LanguageIndependent defaults to true, and because of
 * DefaultValue it is written to XML only when it is false.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public abstract class DetailItemBase : Localizable
	{
		[XmlAttribute]
		[DefaultValue(true)]
		public bool LanguageIndependent { get; set; } = true;
	}
}
