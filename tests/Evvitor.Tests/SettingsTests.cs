using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Xunit;

namespace Evvitor.Tests
{
    public class SettingsTests
    {
        // A plugin writes its default settings with SettingsBuilder.ToXml; the host reads them back into a
        // SettingCollection, fills values and hands the XML on to the plugin.
        [Fact]
        public void SettingsXml_WrittenByBuilder_ReadsBackIntoSettingCollection()
        {
            var builder = new SettingsBuilder();
            var input = builder.AddNewSetting("InputFilePaths");
            input.SetSettingType(SettingType.CreateFilePathType(true, null, "Xml|*.xml", SettingType.WebHandlingType.ImportFile));
            input.DisplayName = "Input files";
            input.CategoryPath = "General";
            input.IsRequired = true;
            input.Value = SettingType.EncodeFilePaths(new[] { @"C:\in\a.xml", @"C:\in\b.xml" });
            var option = builder.AddNewSetting("LCID_1031");
            option.SetSettingType(SettingType.CreateOptionType("LCID"));
            builder.AddNewSetting("Comment").SetSettingType(SettingType.CreateTextType(true));

            var reader = new SettingsBuilder();
            reader.FromXml(builder.ToXml("XmlImporter"));
            var settings = reader.ToSettingCollection();

            Assert.Equal(new[] { "InputFilePaths", "LCID_1031", "Comment" }, settings.Select(s => s.Name));
            var read = settings.GetSetting("InputFilePaths");
            Assert.True(read.IsRequired);
            Assert.Equal("Input files", read.DisplayName);
            Assert.Equal("General", read.CategoryPath);
            Assert.Equal(new[] { @"C:\in\a.xml", @"C:\in\b.xml" }, SettingType.DecodeFilePaths(read.Value, read.GetSettingType().SubType == "multi-file"));
            Assert.Equal(SettingType.WebHandlingType.ImportFile, read.GetSettingType().GetWebHandlingType(null));
            Assert.Equal("Xml|*.xml", read.GetSettingType().Properties["filter"]);
            Assert.Equal("LCID", settings.GetSetting("LCID_1031").GetSettingType().Properties["selection"]);
            Assert.Null(settings.GetSetting("Comment").Value);
            Assert.False(settings.GetSetting("Comment").IsRequired);
        }

        // PluginExtensions.Import/Export pass an empty string when no settings were given.
        [Fact]
        public void FromXml_OfEmptySettings_GivesNoSettings()
        {
            var builder = new SettingsBuilder();
            builder.AddNewSetting("Left over");
            builder.FromXml(string.Empty);

            Assert.Empty(builder.ToSettingCollection());
        }

        // Tasks files give the type of an override setting as text; an unknown web handling must not pass as one.
        [Fact]
        public void SettingType_WithUnknownWebHandling_HasNone()
        {
            Assert.True(SettingType.TryParse("folder-path/single-folder;web=Teleport", out var settingType));

            Assert.False(settingType.TryGetWebHandlingType(null, out _));
            Assert.Equal(SettingType.WebHandlingType.None, settingType.GetWebHandlingType(null));
        }

        // A single-file setting holds one path as it is, even one containing the list separator.
        [Fact]
        public void DecodeFilePaths_OfSingleFileSetting_KeepsTheWholeValue()
        {
            Assert.Equal(new[] { "a|b.xml" }, SettingType.DecodeFilePaths("a|b.xml", false));
        }
    }
}
