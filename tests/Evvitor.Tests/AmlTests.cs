using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Plugin.AmlSerialization;
using Xunit;

namespace Evvitor.Tests
{
    // AML import (with the AML converter's operations) asks for its licence ("am"): created the program's way, both
    // importers are refused, and no test reaches past that check.
    public class AmlTests
    {
        public AmlTests()
        {
            PluginManager.RegisterPlugin(typeof(AmlConvertingImporter));
            PluginManager.RegisterPlugin(typeof(AmlImporter));
        }

        [Fact]
        public void Importers_CreatedAsPlugins_AreRefusedWithoutLicence()
        {
            Assert.Null(PluginManager.GetInstance().Plugins["AmlImporter"].GetInstance());
            Assert.Null(PluginManager.GetInstance().Plugins["AmlConvertingImporter"].GetInstance());
        }
    }
}
