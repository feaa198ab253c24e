using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Reads typed values of plugin, operation and layouter settings; an absent setting gives the
    /// caller's default.
    /// </summary>
    public static class SettingHelper
    {
        public static bool GetValueBool(SettingsBase settings, string name, bool defaultValue = false)
        {
            return settings != null && settings.TryGetValue(name, out KeyValueSetting setting) ? setting.ValueToBool() : defaultValue;
        }

        public static int GetValueInt(SettingsBase settings, string name, int defaultValue)
        {
            return settings != null && settings.TryGetValue(name, out KeyValueSetting setting) ? setting.ValueToInt() : defaultValue;
        }
    }
}
