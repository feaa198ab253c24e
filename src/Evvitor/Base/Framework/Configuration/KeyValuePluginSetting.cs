using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// A plugin setting value given in a tasks file or by the caller of an automation; the optional
  /// type (see <see cref="SettingType.TryParse"/>) overrides how the plugin's own setting is
  /// handled.
  /// </summary>
  public class KeyValuePluginSetting : KeyValueSetting
  {
    [XmlAttribute("type")]
    public string Type { get; set; }
  }
}
