/*
 * Describes a single-line text item whose maximum length is read from and written to an XML
 * attribute, 1000 by default.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class SingleLineText : DetailItemBase
	{
		private const int MAX_TEXT_LENGTH = 1000;

		/// <summary>
		/// DefaultValue makes XmlSerializer omit the attribute when it equals 1000, and the
		/// initializer restores 1000 when it is absent.
		/// </summary>
		[XmlAttribute]
		[System.ComponentModel.DefaultValue(MAX_TEXT_LENGTH)]
		public int MaxTextLength { get; set; } = MAX_TEXT_LENGTH;
	}
}
