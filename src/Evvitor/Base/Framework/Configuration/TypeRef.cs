using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// Reference to a configured type by its key. The subclasses add what the reference says about
  /// the type at the place where it is used; TypeRefComparer compares references by key.
  /// </summary>
  public class TypeRef
  {
    [XmlAttribute("Key")]
    public string Key { get; set; }
  }
}
