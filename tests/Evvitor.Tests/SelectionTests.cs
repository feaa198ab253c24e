/*
 * Builds in-memory storages, fills them with items and connections, runs a registered plugin on
 * them and checks which origin keys remain. The constructor creates a per-instance temporary
 * folder and registers the plugins, and Dispose removes the folder. NewStorage, Item and Connect
 * prepare the data. Run turns the plugin's default settings into settings XML with the test's
 * values and calls the plugin inside a context of the storage. The results are compared as sorted
 * origin keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.GarleTo.SelectionExporterImporter;
using Evvitor.Plugin.MemoryStorage;
using Xunit;

namespace Evvitor.Tests
{
    // Selections exchanged as .symx and the entity filter pruning a storage, through the plugins
    // registered by name as RegisterFrameworkPlugins does.
    public class SelectionTests : IDisposable
    {
        /// <summary>
        /// The mapping covers only OT_FUNC items and uses AT_NAME as the filter key that pairs
        /// imported items with existing ones.
        /// </summary>
        private const string Mapping =
            "<ImportMappings><TypeMapping Type=\"OT_FUNC\"><Filter key=\"AT_NAME\" /></TypeMapping></ImportMappings>";

        /// <summary>
        /// The GUID in "N" form is 32 hex digits. Because xUnit makes a new instance for each test,
        /// every test gets its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "selection-tests-" + Guid.NewGuid().ToString("N"));

        public SelectionTests()
        {
            Directory.CreateDirectory(_folder);
            // Run looks plugins up in the registry by name, so each plugin it uses must be
            // registered first.
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            PluginManager.RegisterPlugin(typeof(Evvitor.Plugin.EntityFilter.EntityFilter));
            PluginManager.RegisterPlugin(typeof(SelectionImporter));
            PluginManager.RegisterPlugin(typeof(SelectionExporter));
        }

        public void Dispose()
        {
            // The folder is deleted recursively, and an IOException is ignored so that a failed
            // cleanup does not fail the test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        // The selected "order" matches the target's "t-order" by AT_NAME through the mapping file, so it updates
        // that item instead of being added; the unmatched "invoice" is added.
        [Fact]
        public void SelectionExporter_ThenImporterWithMapping_MatchesExistingItems()
        {
            var symx = Path.Combine(_folder, "selection.symx");
            var source = NewStorage();
            Item(source, "order", "OT_FUNC", "Order");
            Item(source, "invoice", "OT_FUNC", "Invoice");
            Item(source, "unselected", "OT_FUNC", "Unselected");
            // Only "order" and "invoice" are loaded by origin key and passed to Export, so
            // "unselected" never reaches the .symx file.
            Run(source, "EvvitorSelectionExporter", settings => settings.GetSetting("TargetFilePath").Value = symx,
                (plugin, token, xml, log) => ((IExporter)plugin).Export(token, xml,
                    new[] { "order", "invoice" }.Select(k => token.Context.Storage.LoadByOriginKey<IItem>(k)).ToList(), log));

            var mapping = Path.Combine(_folder, "mapping.xml");
            File.WriteAllText(mapping, Mapping);
            var target = NewStorage();
            // This item has the same AT_NAME, "Order", as the exported "order", which gives the
            // mapping something to match.
            Item(target, "t-order", "OT_FUNC", "Order");
            Run(target, "EvvitorSelectionImporter", settings =>
            {
                settings.GetSetting("ImportFilePath").Value = symx;
                settings.GetSetting("MappingConfigFilePath").Value = mapping;
            }, (plugin, token, xml, log) => ((IImporter)plugin).Import(token, xml, token.Context.Storage, log));

            // The matched item keeps its target key "t-order", and the unmatched "invoice" arrives
            // under its own key. That is why "order" and "unselected" are absent.
            var keys = target.FindEntities<IItem>(null, new[] { "OT_FUNC" }).Select(i => i.OriginKey).OrderBy(k => k);
            Assert.Equal(new[] { "invoice", "t-order" }, keys);
        }

        // Functions whose connected organisational units all miss ORIGIN_KEYS go, with their connections; a function
        // connected to a listed unit, one without connections and the units themselves stay.
        [Fact]
        public void EntityFilter_DeletesTheSelectedEntities_AndKeepsTheRest()
        {
            var storage = NewStorage();
            Connect(storage, Item(storage, "f-keep", "OT_FUNC"), Item(storage, "org-listed", "OT_ORG"), "c-keep");
            Connect(storage, Item(storage, "f-drop", "OT_FUNC"), Item(storage, "org-other", "OT_ORG"), "c-drop");
            Item(storage, "f-lone", "OT_FUNC");

            Run(storage, "EntityFilter", settings =>
            {
                settings.GetSetting("CONNECTED_ITEM_TYPES").Value = "OT_ORG";
                settings.GetSetting("RELEVANT_ENTITY_TYPES").Value = "OT_FUNC";
                settings.GetSetting("ORIGIN_KEYS").Value = "org-listed";
            }, (plugin, token, xml, log) => ((IImporter)plugin).Import(token, xml, token.Context.Storage, log));

            // CT_EXEC_1 is searched as well, so the assertion also covers which connections are
            // gone.
            var keys = storage.FindEntities<IItem>(null, new[] { "OT_FUNC", "OT_ORG", "CT_EXEC_1" }).Select(i => i.OriginKey).OrderBy(k => k);
            // Only f-drop and its connection c-drop are missing. org-other stays even though its
            // function was deleted.
            Assert.Equal(new[] { "c-keep", "f-keep", "f-lone", "org-listed", "org-other" }, keys);
        }

        private static IStorage NewStorage()
        {
            // Every call passes a new GUID as the identity, so the two storages in the first test
            // are created with different identities.
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            StorageConfiguration.Configure(storage);
            return storage;
        }

        private static IItem Item(IStorage storage, string originKey, string type, string name = null, ItemKind kind = ItemKind.OBJ)
        {
            // The kind defaults to OBJ, and Connect passes CXN to create connections. The item is
            // stored before AT_NAME is set, and a null name leaves AT_NAME unset.
            var item = storage.CreateTransientItem(kind);
            item.Type = type;
            item.OriginKey = originKey;
            storage.StoreWithDependencies(item);
            if (name != null)
            {
                item.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, name);
            }

            return item;
        }

        private static void Connect(IStorage storage, IItem source, IItem target, string originKey)
        {
            var connection = Item(storage, originKey, "CT_EXEC_1", kind: ItemKind.CXN);
            connection.AddSourceItem(source);
            connection.AddTargetItem(target);
            // The connection was already stored by Item. It is stored again, together with both
            // ends, after its source and target have been added.
            storage.StoreWithDependencies(new List<IStorable> { connection, source, target });
        }

        // Runs the registered plugin on the storage the way automations do: its default settings filled in, a
        // context of the storage for the current thread.
        private static void Run(IStorage storage, string pluginName, Action<SettingCollection> fill,
            Func<IPlugin, ContextToken, string, PluginOptions, bool> run)
        {
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                // Code that asks the service locator for IContextService gets this context with
                // the Administrator role.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var plugin = PluginManager.GetInstance().Plugins[pluginName].GetInstance();
                var builder = new SettingsBuilder();
                // The defaults travel as XML into the builder and then into a SettingCollection
                // that fill can change.
                builder.FromXml(plugin.GetDefaultSettings());
                var settings = builder.ToSettingCollection();
                fill(settings);
                // The filled collection is written back into the builder before ToXml. Without
                // this step the test's values would not reach the plugin.
                builder.FromSettingCollection(settings);
                var token = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), null, null);
                var log = new RecordingEventLog();

                // If the plugin returns false, the failure message lists everything it logged.
                Assert.True(run(plugin, token, builder.ToXml(pluginName), new PluginOptions(log, null)), string.Join("\n", log.Messages));
            }
        }

        /// <summary>
        /// Collects each log call as one line of text, so a failing test can show what the plugin
        /// reported.
        /// </summary>
        private sealed class RecordingEventLog : IEventLog
        {
            public List<string> Messages { get; } = new List<string>();

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
            {
                // Calls that arrive at the same time append to the shared list one at a time.
                lock (Messages)
                {
                    // A null propertyValues becomes an empty array before the join.
                    Messages.Add($"{eventType}: {messageTemplate} | {string.Join(", ", propertyValues ?? new object[0])}");
                }
            }

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
            {
                // The exception's text is appended to the template, and the call is forwarded to
                // the overload without an exception.
                LogEvent(eventSource, eventType, eventId, messageTemplate + " " + exception, propertyValues);
            }
        }
    }
}
