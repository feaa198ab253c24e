// Stands in for EnvironmentConfigBuilder of Microsoft.Configuration.ConfigurationBuilders.Environment (not
// served): the key/value source is the process's environment variables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Configuration.ConfigurationBuilders
{
    public class EnvironmentConfigBuilder : KeyValueConfigBuilder
    {
        public override string GetValue(string key) => key == null ? null : Environment.GetEnvironmentVariable(key);

        public override ICollection<KeyValuePair<string, string>> GetAllValues(string prefix)
        {
            return Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                .Select(e => new KeyValuePair<string, string>((string)e.Key, (string)e.Value))
                .Where(p => p.Key.StartsWith(prefix ?? "", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
