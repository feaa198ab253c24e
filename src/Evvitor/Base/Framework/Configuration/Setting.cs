namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// One setting of a plugin: its value and how it is shown and edited. A plugin declares its
  /// settings with a <see cref="SettingsBuilder"/> and reads them back from the settings XML.
  /// </summary>
  public class Setting
  {
    private SettingType _settingType;

    public Setting(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public string Value { get; set; }

    public bool IsRequired { get; set; }

    public string DisplayName { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// The category the setting is shown in, e.g. "General".
    /// </summary>
    public string CategoryPath { get; set; }

    public void SetSettingType(SettingType type)
    {
      _settingType = type;
    }

    /// <summary>
    /// The type of the setting, or null when none was set.
    /// </summary>
    public SettingType GetSettingType()
    {
      return _settingType;
    }
  }
}
