namespace Evvitor.Base.Framework.Properties
{
    using System.Configuration;

    /// <summary>
    /// The application settings of the framework, read from the configuration file's
    /// applicationSettings section named after this class.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        /// <summary>
        /// The folder for log files; when it is empty or does not exist, the logs go below the
        /// common application data folder.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string LogFolder => (string)this[nameof(LogFolder)];
    }
}
