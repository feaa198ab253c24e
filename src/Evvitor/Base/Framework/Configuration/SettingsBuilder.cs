using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// Builds the settings of a plugin and converts them to and from the settings XML that
  /// plugins are given:
  /// <c>&lt;Settings name=".."&gt;&lt;Setting name=".." type=".." required="true" displayName=".." description=".." category=".."&gt;&lt;Value&gt;..&lt;/Value&gt;&lt;/Setting&gt;&lt;/Settings&gt;</c>.
  /// A setting without a value has no Value element, so a null value stays null.
  /// </summary>
  public class SettingsBuilder
  {
    private const string RootElement = "Settings";
    private const string SettingElement = "Setting";
    private const string ValueElement = "Value";

    private SettingCollection _settings = new SettingCollection();
    private string _name;

    /// <summary>
    /// Adds a new setting of this name and returns it for its properties to be set.
    /// </summary>
    public Setting AddNewSetting(string name)
    {
      var setting = new Setting(name);
      _settings.AddSetting(setting);
      return setting;
    }

    public SettingCollection ToSettingCollection()
    {
      return _settings;
    }

    public void FromSettingCollection(SettingCollection settings)
    {
      _settings = settings ?? new SettingCollection();
    }

    public SettingsSection ToSettingsSection()
    {
      return new SettingsSection(_name, _settings);
    }

    public void FromSettingsSection(SettingsSection section)
    {
      _name = section?.Name;
      _settings = section?.Settings ?? new SettingCollection();
    }

    /// <summary>
    /// Writes the settings as XML under the given name.
    /// </summary>
    public string ToXml(string name)
    {
      _name = name;
      var root = new XElement(RootElement);
      if (name != null)
      {
        root.SetAttributeValue("name", name);
      }

      foreach (var setting in _settings)
      {
        var element = new XElement(SettingElement, new XAttribute("name", setting.Name ?? string.Empty));
        element.SetAttributeValue("type", setting.GetSettingType()?.ToString());
        if (setting.IsRequired)
        {
          element.SetAttributeValue("required", XmlConvert.ToString(true));
        }

        element.SetAttributeValue("displayName", setting.DisplayName);
        element.SetAttributeValue("description", setting.Description);
        element.SetAttributeValue("category", setting.CategoryPath);
        if (setting.Value != null)
        {
          element.Add(new XElement(ValueElement, setting.Value));
        }

        root.Add(element);
      }

      return root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Replaces the settings by those of the settings XML; a blank text gives no settings.
    /// </summary>
    public void FromXml(string xml)
    {
      _settings = new SettingCollection();
      _name = null;
      if (string.IsNullOrWhiteSpace(xml))
      {
        return;
      }

      var root = XElement.Parse(xml);
      _name = (string)root.Attribute("name");
      foreach (var element in root.Elements(SettingElement))
      {
        var setting = new Setting((string)element.Attribute("name"))
        {
          IsRequired = (bool?)element.Attribute("required") ?? false,
          DisplayName = (string)element.Attribute("displayName"),
          Description = (string)element.Attribute("description"),
          CategoryPath = (string)element.Attribute("category"),
          Value = (string)element.Elements(ValueElement).FirstOrDefault()
        };
        if (SettingType.TryParse((string)element.Attribute("type"), out var settingType))
        {
          setting.SetSettingType(settingType);
        }

        _settings.AddSetting(setting);
      }
    }
  }
}
