namespace Evvitor.Base.Framework.Configuration
{
  /// <summary>
  /// A named group of plugin settings, as read by <see cref="SettingsBuilder.ToSettingsSection"/>.
  /// </summary>
  public class SettingsSection
  {
    public SettingsSection(string name, SettingCollection settings)
    {
      Name = name;
      Settings = settings;
    }

    public string Name { get; }

    public SettingCollection Settings { get; }
  }
}
