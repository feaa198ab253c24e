using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Xunit;

namespace Evvitor.Tests
{
    // The storage converter's steps and operations, run on a memory storage of the test's own with its method (as
    // ApiTestHost configures it) through the application layer of its context.
    public class StorageConverterTests : IDisposable
    {
        // Functions with a description and a mark; the versions of a release cycle element, whose reason for revision
        // is mandatory.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_MARK"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_STATE_1"" DataType=""SelectionValue"" LanguageIndependent=""true""><Values><Value Key=""AVT_RELEASED"" /></Values></AttributeType>
    <AttributeType Key=""ATX_REASON_FOR_REVISION"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_DESC"" /><AttributeType Key=""AT_MARK"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_VERSION"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_STATE_1"" /><AttributeType Key=""ATX_REASON_FOR_REVISION"" Kind=""Mandatory"" /></AttributeTypes></ItemType>
  </ItemTypes>
  <ValueTypes><ValueType Key=""AVT_RELEASED"" /></ValueTypes>
</MXML>";

        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"" />";

        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"" />";

        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"" />";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private readonly IStorageContext _context;

        public StorageConverterTests()
        {
            _storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(_storage, METHOD, RULE_SET, VIEWS, STRINGS);
            var behaviours = new Behaviours();
            behaviours.ReleaseBehaviourSetting.OrderedTypes.Add(new ReleaseCycleElementType { Key = "Version", VersionType = "OTX_VERSION", StateAttribute = "AT_STATE_1" });
            _storage.SetObject(behaviours);
            _context = ApiTestHost.RegisterServices(_storage);
        }

        public void Dispose() => ApiTestHost.Dispose(_context, _storage, _thread);

        private IItem Item(string type, string originKey, Action<IItem> setUp = null) => ApiTestHost.Item(_storage, type, originKey, setUp);

        private string Mark(string originKey) =>
            _context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OT_FUNC" }).Single(i => i.OriginKey == originKey).GetAttributeValue<string>("AT_MARK", CultureInfo.InvariantCulture);

        // A storage-wide selection by an attribute without culture picks the functions that have a description, and
        // with IsInverse those that have none.
        [Fact]
        public void SelectWithAttribute_OnTheStorage_SelectsByValueOrItsLack()
        {
            Item("OT_FUNC", "described", i => i.SetAttributeValue("AT_DESC", CultureInfo.InvariantCulture, "Checks the order"));
            Item("OT_FUNC", "bare");
            var withValue = new SelectWithAttribute { AttributeType = "AT_DESC", Type = "OT_FUNC" };
            withValue.OrderedEntries.Add(new SetAttributeValue { Type = "AT_MARK", ValueFromAttribute = "with" });
            var withoutValue = new SelectWithAttribute { AttributeType = "AT_DESC", Type = "OT_FUNC", IsInverse = true };
            withoutValue.OrderedEntries.Add(new SetAttributeValue { Type = "AT_MARK", ValueFromAttribute = "without" });

            Assert.True(withValue.Run(_context.Storage, null));
            Assert.Equal("with", Mark("described"));
            Assert.Null(Mark("bare"));
            Assert.True(withoutValue.Run(_context.Storage, null));
            Assert.Equal("without", Mark("bare"));
            Assert.Equal("with", Mark("described"));
        }

        // A released version (an item) whose mandatory reason for revision is blank gets "Initial"; a reason given
        // stays.
        [Fact]
        public void EnsureReasonForRevision_FillsTheBlankReasonOfReleasedVersions()
        {
            Item("OTX_VERSION", "blank", i => i.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, "AVT_RELEASED"));
            Item("OTX_VERSION", "given", i =>
            {
                i.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, "AVT_RELEASED");
                i.SetAttributeValue("ATX_REASON_FOR_REVISION", CultureInfo.InvariantCulture, "Reworked");
            });

            Assert.True(new EnsureReasonForRevision(_context, null).Run(_context.Storage, null));

            var versions = _context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OTX_VERSION" }).ToDictionary(i => i.OriginKey);
            Assert.Equal("Initial", versions["blank"].GetAttributeValue<string>("ATX_REASON_FOR_REVISION", CultureInfo.InvariantCulture));
            Assert.Equal("Reworked", versions["given"].GetAttributeValue<string>("ATX_REASON_FOR_REVISION", CultureInfo.InvariantCulture));
        }
    }
}
