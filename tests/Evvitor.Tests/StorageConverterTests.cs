using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;
using Xunit;

namespace Evvitor.Tests
{
    // The storage converter's steps and operations over a whole storage, as a configured conversion runs them: on a memory
    // storage of the test's own with its method and release cycle (as ApiTestHost configures a storage), through its
    // context, with an event log of the test's own.
    public class StorageConverterTests : IDisposable
    {
        // Functions with a description and a mark; processes (with their layouts) whose shapes show versions of a release
        // cycle element kept in a container; the versions' reason for revision is mandatory.
        private const string METHOD = @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes>
    <AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_DESC"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_MARK"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""AT_STATE_1"" DataType=""SelectionValue"" LanguageIndependent=""true""><Values><Value Key=""AVT_RELEASED"" /></Values></AttributeType>
    <AttributeType Key=""ATX_REASON_FOR_REVISION"" DataType=""SingleLineText"" LanguageIndependent=""true"" />
    <AttributeType Key=""ATX_COMPRESSED_LAYOUTS"" DataType=""MultiLineText"" LanguageIndependent=""true"" />
  </AttributeTypes>
  <DiagramTypes>
    <DiagramType Key=""MTX_PROCESS""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_STATE_1"" /><AttributeType Key=""ATX_COMPRESSED_LAYOUTS"" /></AttributeTypes></DiagramType>
  </DiagramTypes>
  <ItemTypes>
    <ItemType Key=""OT_FUNC"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_DESC"" /><AttributeType Key=""AT_MARK"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_VERSION"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /><AttributeType Key=""AT_STATE_1"" /><AttributeType Key=""ATX_REASON_FOR_REVISION"" Kind=""Mandatory"" /></AttributeTypes></ItemType>
    <ItemType Key=""OTX_CONTAINER"" Kind=""OBJ""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes><DiagramMapping DiagramKey=""MTX_PROCESS""><Shape Key=""ST_VERSION"" /></DiagramMapping></ItemType>
  </ItemTypes>
  <ShapeTypes><ShapeType Key=""ST_VERSION"" /></ShapeTypes>
  <ValueTypes><ValueType Key=""AVT_RELEASED"" /></ValueTypes>
</MXML>";

        private const string RULE_SET = @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes><FacetType Name=""Processes"" DefaultView=""Grid""><FacetViews><FacetView Key=""Grid"" Type=""Grid"" /></FacetViews></FacetType></FacetTypes>
</RuleSet>";

        private const string VIEWS = @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"" />";

        private const string STRINGS = @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"" />";

        private readonly IDisposable _thread = ThreadManager.CreateCurrentThreadContext();
        private readonly IStorage _storage;
        private readonly IStorageContext _context;
        private readonly RecordingEventLog _log = new RecordingEventLog();

        public StorageConverterTests()
        {
            _storage = ApiTestHost.CreateStorage();
            ApiTestHost.Configure(_storage, METHOD, RULE_SET, VIEWS, STRINGS);
            var behaviours = new Behaviours();
            behaviours.ReleaseBehaviourSetting.OrderedTypes.Add(new ReleaseCycleElementType { Key = "Element", VersionType = "OTX_VERSION", ElementContainerType = "OTX_CONTAINER", StateAttribute = "AT_STATE_1" });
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

        // Two functions with the same mark are merged into one; a function whose mark only begins with it stays.
        [Fact]
        public void ConsolidateRootElements_MergesOnlyTheSameKey()
        {
            Item("OT_FUNC", "first", i => i.SetAttributeValue("AT_MARK", CultureInfo.InvariantCulture, "Order"));
            Item("OT_FUNC", "second", i => i.SetAttributeValue("AT_MARK", CultureInfo.InvariantCulture, "Order"));
            Item("OT_FUNC", "other", i => i.SetAttributeValue("AT_MARK", CultureInfo.InvariantCulture, "Orders"));
            var functions = _context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OT_FUNC" }).Where(i => i.OriginKey != "other").ToList();

            Assert.True(new ConsolidateRootElements(Settings(("RootAttributeTypes", "AT_MARK"))).Run(functions, null));

            Assert.Equal(new[] { "Order", "Orders" }, _context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OT_FUNC" })
                .Select(i => i.GetAttributeValue<string>("AT_MARK", CultureInfo.InvariantCulture)).OrderBy(m => m, StringComparer.Ordinal));
        }

        // Without settings no attribute type names a root key: two functions with the same mark both stay.
        [Fact]
        public void ConsolidateRootElements_WithoutSettings_MergesNothing()
        {
            Item("OT_FUNC", "first", i => i.SetAttributeValue("AT_MARK", CultureInfo.InvariantCulture, "Order"));
            Item("OT_FUNC", "second", i => i.SetAttributeValue("AT_MARK", CultureInfo.InvariantCulture, "Order"));

            Assert.True(new ConsolidateRootElements(null).Run(_context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OT_FUNC" }).ToList(), null));

            Assert.Equal(2, _context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OT_FUNC" }).Count());
        }

        // A user copied within its storage with no name given would keep the original's name; the copy is refused.
        [Fact]
        public void UserCopy_WithinItsStorageWithoutAName_IsRefused()
        {
            var user = _storage.CreateTransientUser("reviewer");
            _storage.StoreWithDependencies(user);

            Assert.Throws<InvalidOperationException>(() => _storage.CopyTo(_storage, user));
        }

        // A process in the given state that shows a version whose container is gone.
        private void Process(string originKey, string state = null)
        {
            var version = ApiTestHost.Item(_storage, "OTX_VERSION", originKey + "-version");
            var diagram = _storage.CreateTransientDiagram();
            diagram.Type = "MTX_PROCESS";
            diagram.OriginKey = originKey;
            diagram.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, originKey);
            diagram.SetAttributeValue("AT_STATE_1", CultureInfo.InvariantCulture, state);
            var shape = _storage.CreateTransientShape();
            shape.Type = "ST_VERSION";
            shape.Item = _storage.LoadByOriginKey<IItem>(version.OriginKey);
            shape.Diagram = diagram;
            _storage.StoreWithDependencies(diagram);
        }

        private static OperationSetting Settings(params (string Name, string Value)[] settings)
        {
            var setting = new OperationSetting();
            foreach (var (name, value) in settings)
            {
                setting.Settings.Add(new KeyValueSetting(name, value));
            }
            return setting;
        }

        // With a batch size, the processes without a layout are read page by page: every one of them is handled (here,
        // with no graphic service connected, each is logged as getting no graphic), not only the first page.
        [Fact]
        public void GetGraphicResultOperation_WithABatchSize_HandlesEveryPage()
        {
            Process("order");
            Process("delivery");
            Process("invoice");
            var operation = new GetGraphicResultOperation(_context, Settings(("EntityTypeStrings", "MTX_PROCESS"), ("BatchSize", "2")));

            Assert.True(operation.Run(_context.Storage, new ConverterOptions(_log)));

            Assert.Equal(new[] { "delivery", "invoice", "order" }, _log.Messages
                .Where(m => m.StartsWith("GetGraphicResultOperation: No graphic (ResultJSON) created for: ", StringComparison.Ordinal))
                .Select(m => m.Substring(m.LastIndexOf(' ') + 1)).OrderBy(k => k, StringComparer.Ordinal));
        }

        // Run on a tenant's storage, the pools are looked for in the administrator context's storage: its pool without a
        // connection string is reported as left unchanged.
        [Fact]
        public void ChangeDatabasePoolToAzurePool_OnATenantStorage_ChecksThePoolsOfTheAdministratorContext()
        {
            using (var adminStorage = ApiTestHost.CreateStorage())
            using (var adminContext = new SysAdminContext())
            {
                ApiTestHost.Item(adminStorage, "OTX_EVVITOR_DATABASE_POOL", "pool");
                adminContext.SetStorage(adminStorage);
                var operation = new OperationSetting { Implementation = "ChangeDatabasePoolToAzurePool" }.GetInstance(adminContext);

                Assert.False(operation.Run(_context.Storage, new ConverterOptions(_log)));

                Assert.Single(_log.Messages, m => m.StartsWith("Don't change database pool \"", StringComparison.Ordinal) && m.EndsWith("No connection string maintained.", StringComparison.Ordinal));
            }
        }

        // Without a state filter, the storage-wide run takes the processes of the type in any state: each shown version
        // whose container is gone is reported.
        [Fact]
        public void UpdateReferencedCoronaToContainer_WithoutAStateFilter_TakesEveryState()
        {
            Process("order", "released");
            Process("delivery");
            var operation = new UpdateReferencedCoronaToContainer(_context, Settings(("TypeStringFilter", "MTX_PROCESS")));

            Assert.False(operation.Run(_context.Storage, new ConverterOptions(_log)));

            Assert.Equal(new[] { "delivery-version", "order-version" }, _log.Messages
                .Where(m => m.StartsWith("Missing container entity for version entity ", StringComparison.Ordinal))
                .Select(m => m.Split('\'')[1]).OrderBy(k => k, StringComparer.Ordinal));
        }

        // A shape showing a version whose container has no released version yet: the shape now shows the container and the
        // process counts as changed.
        [Fact]
        public void UpdateReferencedCoronaToContainer_ContainerWithoutReleasedVersion_CountsTheChange()
        {
            var container = _storage.CreateTransientItem(ItemKind.ElementContainer);
            container.Type = "OTX_CONTAINER";
            container.OriginKey = "order-container";
            _storage.StoreWithDependencies(container);
            Process("order");
            _storage.LoadByOriginKey<IItem>("order-version").SetAttributeValue("application/x-attribute.release-cycle.element-container-originkey", CultureInfo.InvariantCulture, "order-container");
            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService("SYSTEM", _context.Storage.GetSystemUser()));
            var operation = new UpdateReferencedCoronaToContainer(_context, Settings(("TypeStringFilter", "MTX_PROCESS")));

            Assert.True(operation.Run(_context.Storage.LoadByOriginKey<IDiagram>("order"), new ConverterOptions(_log)));

            Assert.Equal("order-container", _context.Storage.LoadByOriginKey<IDiagram>("order").GetShapes().Single().Item.OriginKey);
        }

        // The messages logged, their templates filled in with the values given.
        private sealed class RecordingEventLog : IEventLog
        {
            public List<string> Messages { get; } = new List<string>();

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
            {
                var values = new Queue<object>(propertyValues ?? new object[0]);
                Messages.Add(Regex.Replace(messageTemplate, @"\{\w+\}", m => values.Count > 0 ? Convert.ToString(values.Dequeue(), CultureInfo.InvariantCulture) : m.Value));
            }

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
            {
                LogEvent(eventSource, eventType, eventId, messageTemplate, propertyValues);
            }
        }
    }
}
