/*
 * Creates storages through storage provider plugins and runs exporter and importer plugins, either
 * to completion or, through the IContext extensions, in the background. Storage creation goes from
 * CreateExportStorage or CreateFileStorage to LoadStorage with a provider name. That method
 * resolves the provider plugin with LoadStorageProvider, opens or creates the storage, and then
 * applies every registered IAfterStorageCreatedService to it. Export and Import validate their
 * arguments, call the plugin's Begin method and at once call its End method. Import routes data
 * through a BulkData container when both importer and storage support bulk import. The remaining
 * helpers read plugin attributes, create plugin instances by name and forward log messages to the
 * options' event log.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evvitor
{
    /// <summary>
    /// Extension methods for plugin interface implementations (exporter, importer, storage provider).
    /// </summary>
    public static class PluginExtensions
    {
        /// <summary>
        /// In memory, each call gets its own store because the identity is a fresh GUID; otherwise
        /// the store is a new file named by GetStorageTempFilename.
        /// </summary>
        public static IStorage CreateExportStorage(this IPlugin plugin, bool onlyInMemory = true)
        {
            if (onlyInMemory)
            {
                return LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid().ToString()}");
            }

            return plugin.CreateFileStorage(plugin.GetStorageTempFilename());
        }

        public static IStorage CreateFileStorage(this IPlugin plugin, string fullFilename)
        {
            // The plugin is not used; the call binds to the string overload with all flags false.
            return CreateFileStorage(fullFilename);
        }

        /// <summary>
        /// The optional flags are added only when true, so the provider sees its own defaults
        /// otherwise. Both are written in lower case, e.g. "nobackup=true". File stores are also
        /// served by MemoryStorageProvider and differ only in the filename setting.
        /// A file opened to be imported or only read is a source: it is neither backed up nor
        /// written back.
        /// </summary>
        public static IStorage CreateFileStorage(this string fullFilename, bool noBackup = false, bool withoutFileWriting = false, bool import = false, bool readOnly = false)
        {
            if (import || readOnly)
            {
                noBackup = true;
                withoutFileWriting = true;
            }

            var parameter = new System.Collections.Generic.Dictionary<string, string>
            {
                { "filename", fullFilename }
            };
            if (noBackup)
            {
                parameter.Add("nobackup", noBackup.ToString().ToLower());
            }
            if (withoutFileWriting)
            {
                parameter.Add("withoutFileWriting", withoutFileWriting.ToString().ToLower());
            }

            // The dictionary becomes the single settings string that LoadStorage hands to the
            // provider.
            var settings = CommonUtility.BuildConnectionString(parameter);

            return LoadStorage("MemoryStorageProvider", settings);
        }

        /// <summary>
        /// Runs an export and waits for it. A null exporter gives false and null settings become
        /// empty, while a missing selection, options or event log throws ParameterException.
        /// </summary>
        public static bool Export(this IExporter exporter, ContextToken contextToken, string settings, IEnumerable<IEntity> selection, PluginOptions options)
        {
            if (exporter == null)
            {
                return false;
            }

            if (settings == null)
            {
                settings = string.Empty;
            }

            if (selection == null)
            {
                throw new ParameterException(nameof(selection), nameof(Export));
            }

            if (options == null)
            {
                throw new ParameterException(nameof(options), nameof(Export));
            }
            if (options.EventLog == null)
            {
                throw new ParameterException($"{nameof(options.EventLog)}", nameof(Export));
            }

            // the main export logic is synchronous for now, but the calls to IExport have to be asynchronous
            var async = exporter.BeginExport(contextToken, settings, selection, options, null, contextToken?.Context);
            // No callback was passed, so the result comes only from EndExport, called right away
            // on the returned operation. The context passed along is the token's, or null without
            // a token.
            return exporter.EndExport(async);
        }

        /// <summary>
        /// Gets an array containing the plugin icon (16x16) in PNG format.
        /// </summary>
        /// <param name="plugin">The plugin that shall provide the icon.</param>
        /// <returns>Returns an array containing the plugin icon (16x16) in PNG format or null.</returns>
        public static byte[] GetPluginIcon(this IPlugin plugin)
        {
            if (plugin == null) return null;

            // Only an IconAttribute on the plugin's own type counts, since inherited attributes
            // are not searched; without one the result is null.
            IconAttribute attribute = plugin.GetType().GetCustomAttributes(typeof(IconAttribute), false).FirstOrDefault() as IconAttribute;
            if (attribute == null) return null;

            return attribute.Data;
        }

        /// <summary>
        /// Gets the unique name of the specified plugin (as specified in its attribute).
        /// </summary>
        /// <param name="plugin">The plugin that shall provide its name.</param>
        /// <returns>The unique name of the specified plugin or an empty string.</returns>
        public static string GetPluginName(this IPlugin plugin)
        {
            if (plugin == null) return string.Empty;

            // The same lookup as GetPluginIcon, for DiscoverablePluginAttribute; a plugin without
            // it gets an empty name rather than null.
            DiscoverablePluginAttribute attribute = plugin.GetType().GetCustomAttributes(typeof(DiscoverablePluginAttribute), false).FirstOrDefault() as DiscoverablePluginAttribute;
            if (attribute == null) return string.Empty;

            return attribute.UniquePluginName;
        }

        public static string GetStorageTempFilename(this IPlugin plugin)
        {
            // The plugin is not used. The name is a GUID in "N" format (32 hex digits, no hyphens)
            // plus ".symx", in the folder named by the TEMP variable. Path.Combine throws
            // ArgumentNullException if TEMP is unset.
            var tempPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), $"{Guid.NewGuid().ToString("N")}.symx");

            return tempPath;
        }

        /// <summary>
        /// Same contract as Export: a null importer gives false and null settings become empty,
        /// while a missing storage, options or event log throws.
        /// </summary>
        public static bool Import(this IImporter importer, ContextToken contextToken, string settings, IStorage storage, PluginOptions options)
        {
            if (importer == null)
            {
                return false;
            }

            if (settings == null)
            {
                settings = string.Empty;
            }

            if (storage == null)
            {
                throw new ParameterException(nameof(storage), nameof(Import));
            }

            if (options == null)
            {
                throw new ParameterException(nameof(options), nameof(Import));
            }
            if (options.EventLog == null)
            {
                throw new ParameterException($"{nameof(options.EventLog)}", nameof(Import));
            }

            IAsyncOperation async = null;

            // Bulk import needs all four conditions: an IBulkImporter that reports support, and a
            // storage that implements IStorageBulkImport and can run it. Otherwise the importer
            // writes into the storage directly.
            if ((importer is IBulkImporter bulkImporter) && (storage is IStorageBulkImport storageAsBulkImportStorage) && bulkImporter.IsBulkImportSupported && storageAsBulkImportStorage.CanRunBulkImport)
            {
                // The container, built over the target storage, gathers what the importer produces
                // in place of the storage itself.
                var tempDataContainer = new BulkData(storageAsBulkImportStorage);

                // The importer fills the container, and the completion callback then pushes it
                // into storage with one RunBulkImport call. Any result other than Success becomes
                // an InvalidOperationException carrying the result message. The container is
                // disposed in finally, whether the bulk run succeeds, fails or throws.
                async = importer.BeginImport(contextToken, settings, tempDataContainer, options,
                    result =>
                    {
                        try
                        {
                            var importResult = storageAsBulkImportStorage.RunBulkImport(tempDataContainer);
                            if (importResult.Type != OperationResultType.Success)
                            {
                                throw new InvalidOperationException($"Bulk Import failed: {importResult.Message}.");
                            }
                        }
                        finally
                        {
                            tempDataContainer.Dispose();
                        }
                    },
                    null);
            }
            else
            {
                // The plain path passes neither a callback nor context state.
                async = importer.BeginImport(contextToken, settings, storage, options, null, null);
            }

            // the main import logic is synchronous for now, but the calls to IImport have to be asynchronous
            return importer.EndImport(async);
        }

        /// <summary>
        /// Resolves the provider by plugin name and hands it the settings; blank settings become
        /// empty. Any exception is logged to the system event log and rethrown with its stack
        /// intact, so a failure inside the provider overload below is logged there and again here.
        /// </summary>
        public static IStorage LoadStorage(string provider, string settings)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(settings))
                {
                    settings = string.Empty;
                }

                var plugin = LoadStorageProvider(provider);

                return plugin.LoadStorage(settings);
            }
            catch (Exception e)
            {
                LoggingUtility.LogException(ExternalServices.SystemEventLog, e, 0, null, System.Diagnostics.TraceEventType.Error, false);
                throw;
            }
        }

        public static IStorage LoadStorage(this IStorageProvider provider, string settings)
        {
            try
            {
                if (provider == null)
                {
                    throw new ArgumentException("The storage provider has to be specified.", nameof(provider));
                }

                if (string.IsNullOrWhiteSpace(settings))
                {
                    settings = string.Empty;
                }

                IStorage instance = null;

                // Opens the storage when the provider reports it can; otherwise it creates one
                // from the same settings.
                if (provider.CanOpenStorage(settings))
                {
                    instance = provider.OpenStorage(settings);
                }
                else
                {
                    instance = provider.CreateStorage(settings);
                }

                // Each IAfterStorageCreatedService from the service locator applies its action to
                // the new storage before it is returned. An exception in an action is logged and
                // rethrown, and the storage is then not returned. A null instance skips the
                // services and is returned as null.
                if (instance != null)
                {
                    var services = ServiceLocator.Current.GetAllServices<Evvitor.Base.Framework.Services.IAfterStorageCreatedService>();
                    foreach (var service in services)
                    {
                        var action = service.GetAction();
                        action.Invoke(instance);
                    }
                }

                return instance;
            }
            catch (Exception e)
            {
                LoggingUtility.LogException(ExternalServices.SystemEventLog, e, 0, null, System.Diagnostics.TraceEventType.Error, false);
                throw;
            }
        }

        /// <summary>
        /// Looks the name up in the PluginManager's plugin list and requires a non-null entry, a
        /// non-null instance and an IStorageProvider. Each failure throws ArgumentException naming
        /// the parameter.
        /// </summary>
        public static IStorageProvider LoadStorageProvider(string provider)
        {
            if (string.IsNullOrWhiteSpace(provider))
            {
                throw new ArgumentException("The storage provider has to be specified, but the value was null, empty or contained only whitespace.", nameof(provider));
            }

            var plugin = PluginManager.GetInstance().Plugins[provider];
            if (plugin == null)
            {
                throw new ArgumentException("The specified plugin for storage provider could not be found.", nameof(provider));
            }

            var instance = plugin.GetInstance();
            if (instance == null)
            {
                throw new ArgumentException("The instance of the specified plugin for storage provider could not be created.", nameof(provider));
            }

            if (!(instance is IStorageProvider))
            {
                throw new ArgumentException("The specified plugin for storage provider don't implement the interface 'IStorageProvider'.", nameof(provider));
            }

            return instance as IStorageProvider;
        }

        /// <summary>
        /// All four log helpers do nothing when options or its event log is missing. Otherwise they
        /// log with event id 0, the plugin's runtime type as source, and the template and values
        /// unchanged.
        /// </summary>
        public static void LogError(this IPlugin plugin, PluginOptions options, string messageTemplate, params object[] propertyValues)
        {
            if (options?.EventLog != null)
            {
                options.EventLog.LogEvent(plugin.GetType(), System.Diagnostics.TraceEventType.Error, 0, messageTemplate, propertyValues);
            }
        }

        public static void LogInformation(this IPlugin plugin, PluginOptions options, string messageTemplate, params object[] propertyValues)
        {
            if (options?.EventLog != null)
            {
                options.EventLog.LogEvent(plugin.GetType(), System.Diagnostics.TraceEventType.Information, 0, messageTemplate, propertyValues);
            }
        }

        public static void LogVerbose(this IPlugin plugin, PluginOptions options, string messageTemplate, params object[] propertyValues)
        {
            if (options?.EventLog != null)
            {
                options.EventLog.LogEvent(plugin.GetType(), System.Diagnostics.TraceEventType.Verbose, 0, messageTemplate, propertyValues);
            }
        }

        public static void LogWarning(this IPlugin plugin, PluginOptions options, string messageTemplate, params object[] propertyValues)
        {
            if (options?.EventLog != null)
            {
                options.EventLog.LogEvent(plugin.GetType(), System.Diagnostics.TraceEventType.Warning, 0, messageTemplate, propertyValues);
            }
        }

        public static IExporter TryCreateExporterInstance(this PluginManager pluginManager, string nameOfExporter)
        {
            // The as cast gives null when the plugin exists but is not an exporter.
            return TryCreatePluginInstance(pluginManager, nameOfExporter) as IExporter;
        }

        public static IImporter TryCreateImporterInstance(this PluginManager pluginManager, string nameOfImporter)
        {
            // The as cast gives null when the plugin exists but is not an importer.
            return TryCreatePluginInstance(pluginManager, nameOfImporter) as IImporter;
        }

        /// <summary>
        /// Every failure returns null rather than throwing: no manager, a blank name, an unknown
        /// name, a null entry or a null instance. ContainsKey is checked before the indexer is
        /// used.
        /// </summary>
        public static IPlugin TryCreatePluginInstance(this PluginManager pluginManager, string pluginName)
        {
            if (pluginManager == null || string.IsNullOrWhiteSpace(pluginName))
            {
                return null;
            }

            if (!pluginManager.Plugins.ContainsKey(pluginName))
            {
                return null;
            }

            var plugin = pluginManager.Plugins[pluginName];
            if (plugin == null)
            {
                return null;
            }

            var pluginInstance = plugin.GetInstance();
            if (pluginInstance == null)
            {
                return null;
            }

            return pluginInstance;
        }
            /// <summary>
        /// Starts an export of the selection in the background (the plugin behaviour's stateful exporters); the
        /// callback gets the exporter's operation, which <see cref="EndExport(IContext, IExporter, IAsyncOperation)"/>
        /// ends. The selection is read when the export starts.
        /// </summary>
        public static IAsyncOperation BeginExport(this IContext context, ContextToken contextToken, IExporter exporter,
            PluginConfigurations.PluginConfiguration configuration, string settings, Func<IEnumerable<IEntity>> getSelection,
            PluginOptions options, Action started, AsyncCallback callback)
        {
            if (exporter == null) throw new ParameterException(nameof(exporter), nameof(BeginExport));
            // Null options and options without an event log both fail as the options parameter.
            if (options?.EventLog == null) throw new ParameterException(nameof(options), nameof(BeginExport));

            // The log names the configuration, or the exporter's type when there is no
            // configuration.
            options.EventLog.LogInformation(0, "Export {Configuration} started", configuration?.Name ?? exporter.GetType().Name);
            // Pairs the exporter with the operation it returned so EndExport can pass the inner
            // operation back. A null selection function, or a null selection, becomes an empty
            // selection.
            var operation = new AsyncOperationContext<IExporter>(exporter,
                exporter.BeginExport(contextToken, settings ?? string.Empty, getSelection?.Invoke() ?? Enumerable.Empty<IEntity>(), options, callback, context));
            // The started action runs only after BeginExport has returned, so the operation
            // already exists when it fires.
            started?.Invoke();
            return operation;
        }

        /// <summary>
        /// Waits for an export begun with <see cref="BeginExport(IContext, ContextToken, IExporter, PluginConfigurations.PluginConfiguration, string, Func{IEnumerable{IEntity}}, PluginOptions, Action, AsyncCallback)"/>
        /// and returns whether it succeeded.
        /// </summary>
        public static bool EndExport(this IContext context, IExporter exporter, IAsyncOperation operation)
        {
            if (exporter == null) throw new ParameterException(nameof(exporter), nameof(EndExport));

            // Unwraps an operation made by the BeginExport above; any other operation is passed on
            // unchanged, so one taken straight from IExporter.BeginExport works too.
            return exporter.EndExport((operation as AsyncOperationContext<IExporter>)?.AsyncOperation ?? operation);
        }

        /// <summary>
        /// Starts an import into the context's storage in the background (the plugin behaviour's stateful
        /// importers); the callback gets the importer's operation, which
        /// <see cref="EndImport(IContext, IImporter, IAsyncOperation, ProxyBase)"/> ends.
        /// </summary>
        public static IAsyncOperation BeginImport(this IContext context, ContextToken contextToken, IImporter importer,
            PluginConfigurations.PluginConfiguration configuration, string settings, PluginOptions options, Action started,
            AsyncCallback callback)
        {
            // Unlike BeginExport, a null context throws here, since its Storage is the import
            // target.
            if (context == null) throw new ParameterException(nameof(context), nameof(BeginImport));
            if (importer == null) throw new ParameterException(nameof(importer), nameof(BeginImport));
            if (options?.EventLog == null) throw new ParameterException(nameof(options), nameof(BeginImport));

            options.EventLog.LogInformation(0, "Import {Configuration} started", configuration?.Name ?? importer.GetType().Name);
            // Same pairing as BeginExport; the importer writes into context.Storage directly,
            // without the BulkData route that Import can take.
            var operation = new AsyncOperationContext<IImporter>(importer,
                importer.BeginImport(contextToken, settings ?? string.Empty, context.Storage, options, callback, context));
            // The started action fires only after the importer has begun.
            started?.Invoke();
            return operation;
        }

        /// <summary>
        /// Waits for an import begun with <see cref="BeginImport(IContext, ContextToken, IImporter, PluginConfigurations.PluginConfiguration, string, PluginOptions, Action, AsyncCallback)"/>;
        /// the task item, if given, receives what the importer attaches to it.
        /// </summary>
        public static bool EndImport(this IContext context, IImporter importer, IAsyncOperation operation, ProxyBase taskProxy = null)
        {
            if (importer == null) throw new ParameterException(nameof(importer), nameof(EndImport));

            // Unwraps the operation the same way as EndExport and forwards the task item, which
            // may be null.
            return importer.EndImport((operation as AsyncOperationContext<IImporter>)?.AsyncOperation ?? operation, taskProxy);
        }
    }
}
