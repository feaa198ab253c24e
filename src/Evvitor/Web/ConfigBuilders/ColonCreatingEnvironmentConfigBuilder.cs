/*
 * Lets environment variables supply configuration keys containing colons by writing them with
 * double dots. Values read in bulk have ".." turned into ":", so "Logging..Level" becomes
 * "Logging:Level". Single lookups and mapped keys turn ":" back into "..", and MapKey applies the
 * base mapping before that replacement.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Configuration.ConfigurationBuilders;

namespace Evvitor.Web.ConfigBuilders
{
    /// <summary>
    /// Represents an implementation of <see cref="EnvironmentConfigBuilder"/>, converting all keys with double dots to colons.
    /// </summary>
    public class ColonCreatingEnvironmentConfigBuilder : EnvironmentConfigBuilder
    {
        /// <inheritdoc/>
        public override ICollection<KeyValuePair<string, string>> GetAllValues(string prefix)
        {
            var unmappedValues = base.GetAllValues(prefix);

            return unmappedValues
                .Select(kvp => new KeyValuePair<string, string>(kvp.Key.Replace("..", ":"), kvp.Value))
                .ToList();
        }

        /// <inheritdoc/>
        public override string GetValue(string key)
        {
            return base.GetValue(key?.Replace(":", ".."));
        }
        /// <inheritdoc/>
        public override string MapKey(string key)
        {
            key = base.MapKey(key);
            return key?.Replace(":", "..");
        }
    }
}
