/*
 * XML-serialized property collection that pairs an Active Directory attribute key with an Evvitor
 * attribute key for user profile mapping.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings
{
  [XmlRoot("ActiveDirectoryMapping", Namespace = NamespaceUriConstants.V3, IsNullable = true)]
  [XmlType(Namespace = NamespaceUriConstants.V3)]
  [DotNetFrameworkXmlSerializer(true)]
  public class ActiveDirectoryMapping : PropertyCollection
  {
    [XmlAttribute]
    public string ADAttributeKey { get; set; }

    [XmlAttribute]
    public string EvvitorAttributeKey { get; set; }
  }
}
