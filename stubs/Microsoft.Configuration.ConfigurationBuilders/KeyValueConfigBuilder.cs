// Stands in for KeyValueConfigBuilder of Microsoft.Configuration.ConfigurationBuilders.Base (not served): a
// configuration builder that fills appSettings from GetValue (mode Strict, the default: only keys that exist) or
// GetAllValues (mode Greedy: every key under the prefix), with the prefix and stripPrefix options. It derives from
// ProviderBase, the base of System.Configuration.ConfigurationBuilder: Mono's System.Configuration has no
// ConfigurationBuilder, and a type deriving from it breaks Assembly.GetTypes() of every assembly that holds a subclass.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;

namespace Microsoft.Configuration.ConfigurationBuilders
{
    public abstract class KeyValueConfigBuilder : ProviderBase
    {
        public string KeyPrefix { get; private set; } = "";

        public bool StripPrefix { get; private set; }

        public bool Greedy { get; private set; }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name, config);
            KeyPrefix = config?["prefix"] ?? "";
            StripPrefix = bool.TryParse(config?["stripPrefix"], out var strip) && strip;
            Greedy = string.Equals(config?["mode"], "Greedy", StringComparison.OrdinalIgnoreCase);
        }

        public abstract string GetValue(string key);

        public abstract ICollection<KeyValuePair<string, string>> GetAllValues(string prefix);

        public virtual string MapKey(string key) => key;

        public virtual ConfigurationSection ProcessConfigurationSection(ConfigurationSection configSection)
        {
            if (!(configSection is AppSettingsSection appSettings))
                return configSection;
            var settings = appSettings.Settings;
            if (Greedy)
            {
                foreach (var pair in GetAllValues(KeyPrefix))
                {
                    var key = StripPrefix && pair.Key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase) ? pair.Key.Substring(KeyPrefix.Length) : pair.Key;
                    settings.Remove(key);
                    settings.Add(key, pair.Value);
                }
            }
            else
            {
                foreach (var key in settings.AllKeys)
                {
                    var value = GetValue(MapKey((StripPrefix ? KeyPrefix : "") + key));
                    if (value != null)
                        settings[key].Value = value;
                }
            }
            return appSettings;
        }
    }
}
