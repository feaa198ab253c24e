/*
 * Checks that importers run through PluginExtensions.Import with their default settings plus
 * values set by a test, and that PluginManager withholds a licensed plugin while creating one
 * without a licence provider. RunImport drives both importer tests: it loads a temporary in-memory
 * storage, opens a thread and administrator context, fills the importer's default settings and
 * returns what Import reports. RecordingEventLog captures what an importer logs through the plugin
 * options, and RecordingSink captures Serilog events while the licence test swaps Log.Logger and
 * restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.Document.Importer;
using Evvitor.Plugin.GarleTo.StorageExporterImporter;
using Evvitor.Plugin.MemoryStorage;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

namespace Evvitor.Tests
{
    public class PluginTests
    {
        // Automations start an importer with its default settings, filled in, through PluginExtensions.Import;
        // the entity filter reads its types from them and runs its deletion pass on the (empty) storage.
        [Fact]
        public void Importer_RunThroughImport_ReadsItsSettings()
        {
            var log = new RecordingEventLog();
            var imported = RunImport(new Evvitor.Plugin.EntityFilter.EntityFilter(), log, settings =>
            {
                settings.GetSetting("CONNECTED_ITEM_TYPES").Value = "OT_ORG";
                settings.GetSetting("RELEVANT_ENTITY_TYPES").Value = "OT_FUNC";
                settings.GetSetting("ORIGIN_KEYS").Value = "k1 k2";
            });

            Assert.True(imported);
            // The storage is created empty by RunImport, so the one value logged with the deletion
            // count must be 0.
            Assert.Contains(log.Events, e => e.Template.Contains("DELETION ATTEMPT COUNT") && Equals(e.Values.Single(), 0));
        }

        // Without its import file the storage importer stops and says why, and Import reports the failure.
        [Fact]
        public void Importer_WithoutImportFile_Fails()
        {
            var log = new RecordingEventLog();
            // Clearing the path leaves the importer's default settings without an import file.
            var imported = RunImport(new DatabaseStorageImporter(), log, settings => settings.GetSetting("ImportFilePath").Value = null);

            Assert.False(imported);
            // The template is compared by equality with the resource text, so a change to that
            // resource changes what this test expects.
            Assert.Contains(log.Events, e => e.Type == TraceEventType.Warning && e.Template == Evvitor.Base.Resources.Error_NoImportFilePath);
        }

        // Plugins are created through the licence manager: without a verified key the document importer ("di")
        // is refused and logged, while a plugin without licence provider is created.
        [Fact]
        public void LicensedPlugin_IsRefused_WhileUnlicensedPluginIsCreated()
        {
            var sink = new RecordingSink();
            var previousLogger = Log.Logger;
            // A Verbose minimum level lets every event reach the sink, so the refusal message is
            // captured whatever level it is logged at.
            Log.Logger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger();
            try
            {
                PluginManager.RegisterPlugin(typeof(EvvitorDocumentImporter));
                PluginManager.RegisterPlugin(typeof(Evvitor.Plugin.EntityFilter.EntityFilter));

                var licensed = PluginManager.GetInstance().Plugins["EvvitorDocumentImporter"];
                var unlicensed = PluginManager.GetInstance().Plugins["EntityFilter"];

                Assert.False(licensed.IsAvailable);
                Assert.Null(licensed.GetInstance());
                Assert.Contains(sink.Events, e => e.MessageTemplate.Text.StartsWith("Unlicensed plugin"));
                Assert.True(unlicensed.IsAvailable);
                Assert.IsType<Evvitor.Plugin.EntityFilter.EntityFilter>(unlicensed.GetInstance());
            }
            finally
            {
                // Log.Logger is process-wide, so it is put back even when an assertion fails.
                Log.Logger = previousLogger;
            }
        }

        /// <summary>
        /// Returns the importer's own result from Import; fill receives the settings built from the
        /// importer's defaults before the builder turns them back into XML.
        /// </summary>
        private static bool RunImport(IImporter importer, IEventLog log, Action<SettingCollection> fill)
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            // A new Guid as identity gives each run a storage of its own instead of one shared
            // with other tests.
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            using (ThreadManager.CreateCurrentThreadContext())
            using (var context = new FixedContext(storage))
            {
                // The context service is registered on the global ServiceLocator and always
                // answers with the administrator role.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                var builder = new SettingsBuilder();
                builder.FromXml(importer.GetDefaultSettings());
                fill(builder.ToSettingCollection());
                // The token runs the import as the storage's system user with the administrator
                // role.
                var token = new ContextToken(context, Role.Administrator, context.Storage.GetSystemUser(), null, null);

                return importer.Import(token, builder.ToXml("Settings"), context.Storage, new PluginOptions(log, null));
            }
        }

        /// <summary>
        /// Keeps every LogEvent call as a tuple of event type, message template and property
        /// values, which the tests match by predicate.
        /// </summary>
        internal sealed class RecordingEventLog : IEventLog
        {
            public List<(TraceEventType Type, string Template, object[] Values)> Events { get; } = new List<(TraceEventType, string, object[])>();

            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, string messageTemplate, params object[] propertyValues)
            {
                // Adding happens under a lock on the list, so calls from more than one thread
                // cannot corrupt it.
                lock (Events)
                {
                    Events.Add((eventType, messageTemplate, propertyValues));
                }
            }

            /// <summary>
            /// The exception is dropped; the event is recorded like one without an exception.
            /// </summary>
            public void LogEvent(object eventSource, TraceEventType eventType, int eventId, Exception exception, string messageTemplate, params object[] propertyValues)
            {
                LogEvent(eventSource, eventType, eventId, messageTemplate, propertyValues);
            }
        }

        /// <summary>
        /// Collects Serilog events so the licence test can look for the message template of the
        /// refusal.
        /// </summary>
        private sealed class RecordingSink : ILogEventSink
        {
            public List<LogEvent> Events { get; } = new List<LogEvent>();

            public void Emit(LogEvent logEvent)
            {
                lock (Events)
                {
                    Events.Add(logEvent);
                }
            }
        }
    }
}
