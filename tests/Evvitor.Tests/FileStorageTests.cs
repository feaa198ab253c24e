/*
 * Tests that storages kept in .symx files keep their content, and that the exporter and importer
 * plugins move content between storages through such a file. Fill writes one fixed set of entities
 * into a storage, and AssertFilled finds them again by their origin keys. Between those two calls
 * the content goes either through Save and a reopen on the same path, or through Export into a
 * file and Import into a second memory storage. Each plugin run needs its storage configured with
 * StorageConfiguration.Configure, a thread context, and then a FixedContext. Its settings XML
 * comes from WithFilePath, and its ContextToken comes from Token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.GarleTo.StorageExporterImporter;
using Evvitor.Plugin.MemoryStorage;
using Xunit;

namespace Evvitor.Tests
{
    // .symx file storages and their exchange through the registered plugins.
    public class FileStorageTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes into its own folder. The
        /// "N" format gives 32 hex digits with no hyphens.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "symx-tests-" + Guid.NewGuid().ToString("N"));

        public FileStorageTests()
        {
            Directory.CreateDirectory(_folder);
            // Registered by type so that LoadStorage can find "MemoryStorageProvider" by name, and
            // the Plugins lookups by "DatabaseStorageExporter" and "DatabaseStorageImporter"
            // resolve. This runs once per test, because it sits in the constructor.
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            PluginManager.RegisterPlugin(typeof(DatabaseStorageExporter));
            PluginManager.RegisterPlugin(typeof(DatabaseStorageImporter));
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still held open does not fail the teardown.
            // Any other exception from Delete still propagates.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // Items, a diagram with a shape of one item, and a file, saved to .symx and opened again.
        [Fact]
        public void FileStorage_SavedToSymx_ReopensWithItsContent()
        {
            var path = Path.Combine(_folder, "plant.symx");
            var storage = PluginExtensions.CreateFileStorage(path, noBackup: true);
            Fill(storage);
            // Save must report success, and the storage must be disposed, before the second
            // storage opens the same path and reads back what was written.
            Assert.True(storage.Save());
            storage.Dispose();

            using (var reopened = PluginExtensions.CreateFileStorage(path))
            {
                AssertFilled(reopened);
            }
        }

        // A method whose lane type names the function shape, saved to .symx and opened again: the lane keeps the shape.
        [Fact]
        public void FileStorage_SavedToSymx_ReopensWithTheShapesOfItsLanes()
        {
            var path = Path.Combine(_folder, "lanes.symx");
            var storage = PluginExtensions.CreateFileStorage(path, noBackup: true);
            // The MXML declares the shape type ST_FUNC and a lane type LT_ROLE that lists it.
            // After the reopen, the lane's ShapeTypes keys must be exactly ["ST_FUNC"].
            storage.SetMethod((Method)new DotNetFrameworkXmlSerializer().Deserialize(@"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <ShapeTypes><ShapeType Key=""ST_FUNC"" /></ShapeTypes>
  <LaneTypes><LaneType Key=""LT_ROLE""><Shapes><Shape Key=""ST_FUNC"" /></Shapes></LaneType></LaneTypes>
</MXML>", typeof(Method)));
            Assert.True(storage.Save());
            storage.Dispose();

            using (var reopened = PluginExtensions.CreateFileStorage(path))
            {
                Assert.Equal(new[] { "ST_FUNC" }, reopened.GetObject<IMethod>().LaneTypes["LT_ROLE"].ShapeTypes.Keys);
            }
        }

        // The exporter writes the source storage to a .symx; the importer copies that file into another storage.
        [Fact]
        public void DatabaseStorageExporter_ThenImporter_CopiesIntoAnotherStorage()
        {
            var symx = Path.Combine(_folder, "export.symx");
            // Each memory storage here is given a new Guid as its identity, so the source and the
            // target are two separate storages.
            var source = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(source);
            // The thread context is created before the FixedContext, and the using blocks dispose
            // them in reverse order.
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(source))
            {
                // The selection comes from the context's storage, as the program's selections do.
                var entities = Fill(context.Storage);
                var exporter = (IExporter)PluginManager.GetInstance().Plugins["DatabaseStorageExporter"].GetInstance();
                var settings = WithFilePath(exporter, "TargetFilePath", symx);
                // The settings XML carries TargetFilePath pointing at the .symx path. The
                // selection passed in is the list Fill returned, so every filled entity is
                // exported.
                Assert.True(exporter.Export(Token(context), settings, entities, new PluginOptions(new RecordingEventLog(), null)));
            }
            // Checked only after the export's contexts are disposed, and before the target is set
            // up to import from the file.
            Assert.True(File.Exists(symx));

            var target = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(target);
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(target))
            {
                var importer = (IImporter)PluginManager.GetInstance().Plugins["DatabaseStorageImporter"].GetInstance();
                var settings = WithFilePath(importer, "ImportFilePath", symx);
                // After the import, AssertFilled checks the target by origin key: the entities
                // Fill put into the source must have arrived.
                Assert.True(importer.Import(Token(context), settings, target, new PluginOptions(new RecordingEventLog(), null)));
                AssertFilled(target);
            }
        }

        // A file of another configuration template is not copied into a filled storage: the import reports failure.
        [Fact]
        public void DatabaseStorageImporter_FileOfAnotherTemplate_Fails()
        {
            var symx = Path.Combine(_folder, "other.symx");
            var source = PluginExtensions.CreateFileStorage(symx, noBackup: true);
            // The file holds nothing but a template object with Id "other". The target below gets
            // its configuration from StorageConfiguration.Configure and is then filled, so the
            // import meets a storage that already has content.
            source.SetObject(new EvvitorConfigurationTemplate { Id = "other", Name = "Other" });
            Assert.True(source.Save());
            source.Dispose();

            var target = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(target);
            Fill(target);
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(target))
            {
                var importer = (IImporter)PluginManager.GetInstance().Plugins["DatabaseStorageImporter"].GetInstance();
                var settings = WithFilePath(importer, "ImportFilePath", symx);
                Assert.False(importer.Import(Token(context), settings, target, new PluginOptions(new RecordingEventLog(), null)));
            }
        }

        // ImportFilePath is required: left empty, the import is refused with its message.
        [Fact]
        public void DatabaseStorageImporter_WithoutImportFile_IsRefusedWithItsMessage()
        {
            var target = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(target);
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(target))
            {
                var importer = (IImporter)PluginManager.GetInstance().Plugins["DatabaseStorageImporter"].GetInstance();
                var log = new RecordingEventLog();

                // The default settings leave ImportFilePath unset, so Import returns false. The
                // log must hold the resource message, and the importer, which is a SimpleImporter,
                // must have imported nothing.
                Assert.False(importer.Import(Token(context), importer.GetDefaultSettings(), target, new PluginOptions(log, null)));
                // RecordingEventLog keeps the template rather than a formatted text, so the
                // comparison holds whatever values were logged with it.
                Assert.Contains(Base.Resources.Error_NoImportFilePath, log.Messages);
                Assert.Empty(((SimpleImporter)importer).ImportedEntities);
            }
        }

        // A base64 name, which the file system behaviour counts as present, opens with the bytes it encodes.
        [Fact]
        public void FileSystemBehaviour_Base64Name_OpensWithItsBytes()
        {
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                var files = new FileSystemBehaviour(context, null);
                var name = "base64://" + Convert.ToBase64String(new byte[] { 1, 2, 3 });

                Assert.True(files.Exists(name));
                Assert.True(files.TryOpen(name, out var stream));
                Assert.Equal(new byte[] { 1, 2, 3 }, ((MemoryStream)stream).ToArray());
            }
        }

        /// <summary>
        /// Builds two function items, a diagram, a shape that places the "order" item on that
        /// diagram, and a three-byte file. Each gets an origin key that AssertFilled looks up. All
        /// of them are stored in one call, and the list is returned for use as an export selection.
        /// </summary>
        private static List<IEntity> Fill(IStorage storage)
        {
            var order = storage.CreateTransientItem(ItemKind.OBJ);
            order.Type = "OT_FUNC";
            order.OriginKey = "order";
            var invoice = storage.CreateTransientItem(ItemKind.OBJ);
            invoice.Type = "OT_FUNC";
            invoice.OriginKey = "invoice";
            var diagram = storage.CreateTransientDiagram();
            diagram.Type = "MT_EEPC";
            diagram.OriginKey = "process";
            var shape = storage.CreateTransientShape();
            shape.Type = "ST_FUNC";
            shape.OriginKey = "order-shape";
            shape.Item = order;
            shape.Diagram = diagram;
            var file = storage.CreateTransientFile("note.txt", new byte[] { 1, 2, 3 });
            file.OriginKey = "note";

            var entities = new List<IEntity> { order, invoice, diagram, shape, file };
            // Cast throws InvalidCastException if an entity is not an IStorable.
            // StoreWithDependencies takes the whole list at once.
            storage.StoreWithDependencies(entities.Cast<IStorable>().ToList());
            return entities;
        }

        /// <summary>
        /// The invoice only has to exist. The diagram must hold exactly one shape, because
        /// Assert.Single fails otherwise, and that shape must point at the item with origin key
        /// "order". The file must hold the bytes 1, 2, 3.
        /// </summary>
        private static void AssertFilled(IStorage storage)
        {
            var order = storage.LoadByOriginKey<IItem>("order");
            Assert.Equal("OT_FUNC", order.Type);
            Assert.NotNull(storage.LoadByOriginKey<IItem>("invoice"));
            var shape = Assert.Single(storage.LoadByOriginKey<IDiagram>("process").GetShapes());
            Assert.Equal("order", shape.Item.OriginKey);
            Assert.Equal(new byte[] { 1, 2, 3 }, storage.LoadByOriginKey<IFile>("note").GetData());
        }

        /// <summary>
        /// Reads the plugin's default settings XML into a collection, changes the value of one
        /// setting, and writes the collection back as XML under the plugin's name. The setting must
        /// exist under that name: "TargetFilePath" for the exporter, "ImportFilePath" for the
        /// importer.
        /// </summary>
        private static string WithFilePath(IPlugin plugin, string settingName, string path)
        {
            var builder = new SettingsBuilder();
            builder.FromXml(plugin.GetDefaultSettings());
            var settings = builder.ToSettingCollection();
            settings.GetSetting(settingName).Value = path;
            builder.FromSettingCollection(settings);
            return builder.ToXml(plugin.GetPluginName());
        }

        private static ContextToken Token(IContext context)
        {
            // Each call stores a new user "tester" in the context's storage. The token then
            // carries that user with the Administrator role.
            var user = context.Storage.CreateTransientUser("tester");
            context.Storage.StoreWithDependencies(user);
            // As the program's background operations do: the plugin runs under a context service for its context.
            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
            return new ContextToken(context, Role.Administrator, user, null, null);
        }

        /// <summary>
        /// Keeps the message templates in the order they were logged. Property values and
        /// exceptions are dropped, so tests can compare only against template strings.
        /// </summary>
        private sealed class RecordingEventLog : IEventLog
        {
            public List<string> Messages { get; } = new List<string>();

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
            {
                Messages.Add(messageTemplate);
            }

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
            {
                Messages.Add(messageTemplate);
            }
        }
    }
}
