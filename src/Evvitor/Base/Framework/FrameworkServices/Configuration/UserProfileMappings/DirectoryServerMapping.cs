/*
 * XML-serialized property collection that pairs a directory server attribute key with an Evvitor
 * attribute key for user profile mapping.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings
{
  [XmlRoot("DirectoryServerMapping", Namespace = NamespaceUriConstants.V3, IsNullable = true)]
  [XmlType(Namespace = NamespaceUriConstants.V3)]
  [DotNetFrameworkXmlSerializer(true)]
  public class DirectoryServerMapping : PropertyCollection
  {
    [XmlAttribute]
    public string DSAttributeKey { get; set; }

    [XmlAttribute]
    public string EvvitorAttributeKey { get; set; }
  }
}
