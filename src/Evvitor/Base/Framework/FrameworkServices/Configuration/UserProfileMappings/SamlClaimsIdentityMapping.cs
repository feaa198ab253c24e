/*
 * XML-serialized mapping from SAML claim types to user profile keys, with a shared Default
 * instance built once in the static constructor.
 */
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.UserProfileMappings
{
  [XmlRoot("SamlClaimsIdentityMapping", Namespace = NamespaceUriConstants.V3, IsNullable = true)]
  [XmlType(Namespace = NamespaceUriConstants.V3)]
  [DotNetFrameworkXmlSerializer(true)]
  public class SamlClaimsIdentityMapping : PropertyCollection
  {
    [XmlIgnore]
    public static SamlClaimsIdentityMapping Default { get; private set; }

    /// <summary>
    /// The default uses the UPN claim as the unique key and a Group claim for groups. Its three
    /// ordered properties map the profile name and email keys to the surname, given name and email
    /// address claim types. Default is shared, so changing its collection affects every user of it.
    /// </summary>
    static SamlClaimsIdentityMapping()
    {
      Default = new SamlClaimsIdentityMapping
      {
        UniqueKeyClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn",
        GroupClaimType = "http://schemas.xmlsoap.org/claims/Group"
      };
      Default.OrderedProperties.Add(new Property { Key = "ATX_LAST_NAME", Value = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/surname" });
      Default.OrderedProperties.Add(new Property { Key = "ATX_FIRST_NAME", Value = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname" });
      Default.OrderedProperties.Add(new Property { Key = "ATX_PROFILE_EMAIL", Value = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress" });
    }

    [XmlAttribute]
    public string GroupClaimType { get; set; }

    [XmlAttribute]
    public string UniqueKeyClaimType { get; set; }
  }
}
