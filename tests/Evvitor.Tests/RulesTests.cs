/*
 * Reads configuration XML with DotNetFrameworkXmlSerializer into typed objects and checks how they
 * are looked up afterwards. The property collection answers key lookups that differ only in case,
 * converts values to a requested type and falls back to a given default. Plugin configurations are
 * indexed by name regardless of case, and each keeps its settings blocks in document order.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Serialization;
using Xunit;

namespace Evvitor.Tests
{
    public class RulesTests
    {
        // The storage properties a context reads typed, e.g. how many days an element counts as new.
        [Fact]
        public void StorageProperties_AreReadTypedAndByKeyIgnoringCase()
        {
            var properties = (PropertyCollection)new DotNetFrameworkXmlSerializer().Deserialize(
                @"<PropertyCollection xmlns=""http://schemas.example/configuration/v3"">
                    <Property Key=""Filter.Settings.IsNewInDays"" Value=""14"" />
                    <Property Key=""Title"" Value=""Processes"" />
                  </PropertyCollection>", typeof(PropertyCollection));

            // The lowercase key still finds "Filter.Settings.IsNewInDays", and the stored text
            // "14" comes back as the int 14.
            Assert.Equal(14, properties.GetValue<int>("filter.settings.isnewindays"));
            Assert.Equal("Processes", properties.GetProperty("Title", "Storage"));
            // No property has the key "Missing", so the second argument comes back as the result.
            Assert.Equal("Storage", properties.GetProperty("Missing", "Storage"));
            // "Processes" cannot be read as an int, and the assertion expects int's default of 0
            // rather than an exception.
            Assert.Equal(0, properties.GetValue<int>("Title"));
        }

        // A plugin action names its plugin configuration; the plugin runs with the settings of the
        // entity type, else with those for all types.
        [Fact]
        public void PluginConfiguration_IsFoundByName_WithItsSettingsPerType()
        {
            var configurations = (PluginConfigurations)new DotNetFrameworkXmlSerializer().Deserialize(
                @"<PluginConfigurations xmlns=""http://schemas.vendor.example/configuration/v3"">
                    <PluginConfiguration Name=""ProcessExport"" Plugin=""XlsExporter"">
                      <Settings Type=""MT_PROCESS""><Setting key=""Sheet"" value=""Processes"" /></Settings>
                      <Settings><Setting key=""Sheet"" value=""Elements"" /></Settings>
                    </PluginConfiguration>
                  </PluginConfigurations>", typeof(PluginConfigurations));

            // The lowercase name still finds the configuration declared as "ProcessExport".
            var configuration = configurations.Configurations["processexport"];

            Assert.Equal("XlsExporter", configuration.PluginName);
            // A Settings element without a Type attribute reads back with a null Type.
            Assert.Equal(new[] { "MT_PROCESS", null }, new[] { configuration.Settings[0].Type, configuration.Settings[1].Type });
            Assert.Equal("Elements", configuration.Settings[1].Settings[0].Value);
        }
    }
}
