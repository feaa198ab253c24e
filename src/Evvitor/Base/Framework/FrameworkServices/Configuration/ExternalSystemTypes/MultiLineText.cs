/*
 * Detail item for multi-line text. Its maximum length defaults to 1000 and is written to XML only
 * when it differs.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class MultiLineText : DetailItemBase
	{
		private const int MAX_TEXT_LENGTH = 1000;

		[XmlAttribute]
		[DefaultValue(MAX_TEXT_LENGTH)]
		public int MaxTextLength
		{
			get;
			set;
		} = MAX_TEXT_LENGTH;
	}
}
