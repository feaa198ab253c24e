using System;
using System.Globalization;
using System.IO;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Xunit;

namespace Evvitor.Tests
{
    // Loading a configuration template into a storage whose context has not compiled yet: the template's method gets
    // its API names while the context has no strings (they come with the compile that follows the load).
    public class TemplateLoadTests : IDisposable
    {
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ"" />
  </ItemTypes>
</MXML>";

        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Processes"" DefaultView=""Grid"">
      <FacetViews>
        <FacetView Key=""Grid"" Type=""Grid"" />
      </FacetViews>
    </FacetType>
  </FacetTypes>
</RuleSet>";

        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"">
  <String Key=""ItemType.OT_FUNC.ApiName"">function</String>
  <String Key=""FacetType.Processes.ApiName"">processes</String>
</Strings>";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "template-tests-" + Guid.NewGuid().ToString("N"));
        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage = ApiTestHost.CreateStorage();
        private readonly SysAdminContext _context = new SysAdminContext();

        public void Dispose()
        {
            _context.Dispose();
            _storage.Dispose();
            _thread.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // A storage made from an earlier version of its template (another hash) is opened by its context for the first
        // time, as the storage selection services set the system administration storage: the new version is loaded
        // and the context compiles it, its item type found by its API name. (The load failed on the method's API names,
        // which the context without strings gave as null.) Its strings for English, the fallback culture, which the
        // template does not hold, give the key (they fell back to themselves, and the first lookup recursed until the
        // process died).
        [Fact]
        public void FirstOpen_LoadsTheChangedTemplate()
        {
            var template = Template("2");
            _storage.SetObject(new EvvitorConfigurationTemplate { Id = "processes", Name = "Processes", Filename = template });
            _storage.SetObject("SHA1Hash", "1");

            _context.SetStorage(_storage);

            Assert.True(_context.IsValid);
            Assert.Equal("OT_FUNC", _context.Method.ItemTypesByApiName["function"].Key);
            Assert.Equal("FacetType.Processes.ApiName", _context.GetStrings(CultureInfo.GetCultureInfo(1033)).Localize("FacetType.Processes.ApiName"));
        }

        // Two item types whose API names differ only in letter case: the first one keeps the name, found in either case.
        [Fact]
        public void ApiNamesDifferingInCase_KeepTheFirstType()
        {
            var template = Template("2", METHOD.Replace("</ItemTypes>", @"  <ItemType Key=""OT_FUNC_2"" Kind=""OBJ"" />
  </ItemTypes>"), STRINGS.Replace("</Strings>", @"  <String Key=""ItemType.OT_FUNC_2.ApiName"">Function</String>
</Strings>"));
            _storage.SetObject(new EvvitorConfigurationTemplate { Id = "processes", Name = "Processes", Filename = template });
            _storage.SetObject("SHA1Hash", "1");

            _context.SetStorage(_storage);

            Assert.True(_context.IsValid);
            Assert.Equal("OT_FUNC", _context.Method.ItemTypesByApiName["Function"].Key);
        }

        // The template file (a file storage): its entry, method, rule set and invariant strings, and its hash.
        private string Template(string hash, string method = METHOD, string strings = STRINGS)
        {
            Directory.CreateDirectory(_folder);
            var path = Path.Combine(_folder, "processes.symx");
            var storage = PluginExtensions.CreateFileStorage(path, noBackup: true);
            var serializer = new DotNetFrameworkXmlSerializer();
            storage.SetObject(new EvvitorConfigurationTemplate { Id = "processes", Name = "Processes", Filename = path });
            storage.SetMethod((Method)serializer.Deserialize(method, typeof(Method)));
            storage.SetObject((RuleSet)serializer.Deserialize(RULE_SET, typeof(RuleSet)));
            storage.SetObject(typeof(Strings), CultureInfo.InvariantCulture.TwoLetterISOLanguageName, (Strings)serializer.Deserialize(strings, typeof(Strings)));
            storage.Save();
            storage.Dispose();
            return TestHost.WriteTemplateHash(path, hash);
        }
    }
}
