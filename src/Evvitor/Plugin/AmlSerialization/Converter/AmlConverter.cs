using System.Xml.Serialization;

using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
	/// <summary>
	/// Serialization confgiruation of the converter that transforms old AAML to the new AML format.
	/// </summary>
	[XmlType(Namespace = "http://schemas.vendor.example/configuration/v3")]
	[XmlRoot(Namespace = "http://schemas.vendor.example/configuration/v3", ElementName = "Converter", IsNullable = true)]
	[DotNetFrameworkXmlSerializer(false)]
	public class AmlConverter : Base.Framework.FrameworkServices.Configuration.StorageConverter.Converter
	{

	}
}
