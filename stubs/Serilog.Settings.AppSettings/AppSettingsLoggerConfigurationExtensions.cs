// Stands in for ReadFrom.AppSettings() of Serilog.Settings.AppSettings (not served): takes the appSettings keys
// that start with "serilog:", expands environment variables in the values and hands them on to Serilog's own
// key/value settings reader (minimum-level, using, write-to, enrich, ...).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Serilog.Configuration;

namespace Serilog
{
    public static class AppSettingsLoggerConfigurationExtensions
    {
        private const string Prefix = "serilog:";

        public static LoggerConfiguration AppSettings(this LoggerSettingsConfiguration settingConfiguration)
        {
            var appSettings = ConfigurationManager.AppSettings;
            var pairs = appSettings.AllKeys
                .Where(k => k.StartsWith(Prefix, StringComparison.Ordinal))
                .Select(k => new KeyValuePair<string, string>(k.Substring(Prefix.Length), Environment.ExpandEnvironmentVariables(appSettings[k] ?? "")))
                .ToList();
            return settingConfiguration.KeyValuePairs(pairs);
        }
    }
}
