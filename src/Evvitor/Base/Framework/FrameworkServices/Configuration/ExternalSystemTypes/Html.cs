/*
 * Detail item for HTML content. Its maximum text length defaults to 1,000,000 and is written to
 * XML only when it differs.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class Html : DetailItemBase
	{
		private const int MAX_TEXT_LENGTH = 1000000;

		[XmlAttribute]
		[DefaultValue(MAX_TEXT_LENGTH)]
		public int MaxTextLength
		{
			get;
			set;
		} = MAX_TEXT_LENGTH;
	}
}
