/*
 * Loads a configuration template package into an application-layer storage, and skips the load
 * when the hash in the package matches the hash already recorded in the target.
 * LoadTemplateContent finds the file through GetTemplateFilename and checks CanLoad. It then loads
 * the package through the memory storage provider plugin and runs validators from the template at
 * four stages around the copy and the conversion step. A failing stage writes an HTML report onto
 * an item connected to the metadata item and stops the load. The hash is kept as a storage object
 * under a fixed key and is written only in the commit that follows a successful conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageValidator;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor
{
    /// <summary>
    /// Utility extension-class for <see cref="IEvvitorConfigurationTemplate"/>
    /// </summary>
    public static class EvvitorConfigurationTemplateUtility
    {
        /// <summary>
        /// The storage object key that holds the last loaded template hash, and the package part
        /// name that a template's hash is read from.
        /// </summary>
        const string HASH_KEY = "SHA1Hash";
        const string HASH_URI = "hash.sha1";

        /// <summary>
        /// Attribute names on the report item: a flag that lets warnings pass validation, and the
        /// generated HTML report. REPORT_ITEM_TYPE is the item type used to find or connect that
        /// item.
        /// </summary>
        const string REPORT_ITEM_IGNORE_WARNINGS = "ATX_SYS_CONFIG_VALIDATION_REPORT_IGNORE_WARNINGS";
        const string REPORT_ITEM_REPORT_HTML = "ATX_SYS_CONFIG_VALIDATION_REPORT";
        const string REPORT_ITEM_TYPE = "OTX_SYS_CONFIG_VALIDATION_REPORT";

        public static IItem GetReportItem(StorageMetaData storageMetaData)
        {
            // Callers treat a null result as "no report item yet"; Report then creates one.
            return storageMetaData.Item.GetConnectedItem(REPORT_ITEM_TYPE, null);
        }

        /// <summary>
        /// Gets the filename for the specified <see cref="IEvvitorConfigurationTemplate"/>;
        /// </summary>
        /// <param name="template"></param>
        /// <param name="context"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static bool GetTemplateFilename(this IEvvitorConfigurationTemplate template, IContext parentContext,
            out string filename, out FileProtocols fileProtocols)
        {
            // filename starts as the raw template name, so callers still receive it when an empty
            // name makes this return false.
            filename = template.Filename;
            fileProtocols = parentContext?.FileProtocols;

            if (String.IsNullOrEmpty(filename))
                return false;
            // A name handled by one of the context's file protocols is checked only through the
            // context's file system behaviour, never against the local disk fallbacks below.
            if (fileProtocols?.IsSupported(filename) ?? false)
                return parentContext.Behaviours.FileSystemBehaviour.Exists(filename);

            // Fallback order: the name as given, then under App_Data and Data in the application
            // base folder, then just the bare file name in those two folders; e.g. "cfg/a.pkg" is
            // tried as given, then App_Data/cfg/a.pkg, Data/cfg/a.pkg, App_Data/a.pkg, Data/a.pkg.
            if (!File.Exists(filename))
                filename = Path.Combine(ApplicationPaths.AppBaseFolderPath, "App_Data", template.Filename);
            if (!File.Exists(filename))
                filename = Path.Combine(ApplicationPaths.AppBaseFolderPath, "Data", template.Filename);
            if (!File.Exists(filename))
                filename = Path.Combine(ApplicationPaths.AppBaseFolderPath, "App_Data", Path.GetFileName(template.Filename));
            if (!File.Exists(filename))
                filename = Path.Combine(ApplicationPaths.AppBaseFolderPath, "Data", Path.GetFileName(template.Filename));
            // On false, filename still holds the last candidate tried.
            return File.Exists(filename);
        }

        /// <summary>
        /// Checks wether the <see cref="IEvvitorConfigurationTemplate"/> has a valid <see cref="IEvvitorConfigurationTemplate.Filename"/>.
        /// </summary>
        /// <param name="template"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        public static bool HasValidTemplateFilename(this IEvvitorConfigurationTemplate template, IContext parentContext)
        {
            return template.GetTemplateFilename(parentContext, out _, out _);
        }

        /// <summary>
        /// Loads content of the <see cref="IEvvitorConfigurationTemplate"/> into the <paramref name="targetStorage"/>.
        /// </summary>
        /// <param name="template"></param>
        /// <param name="context"></param>
        public static bool LoadTemplateContent(this IEvvitorConfigurationTemplate template, IContext parentContext, ApplicationLayerStorage targetStorage, StorageMetaData storageMetaData, LoadTemplateContentOptions options = null)
        {
            if (template == null)
                throw new ParameterException(nameof(template), nameof(LoadTemplateContent));
            if (targetStorage == null)
                throw new ParameterException(nameof(targetStorage), nameof(LoadTemplateContent));

            // Any exception inside the load is logged together with the filename and becomes a
            // false return; the parameter checks above still throw.
            try
            {
                // Captured before the copy and passed to it as AltTemplateFilename.
                var altTemplateFilename = template.Filename;

                // CanLoad returns false both when the file is missing and when the hashes match;
                // templateHash tells those two cases apart further down.
                if (CanLoad(template, parentContext, targetStorage, out var filename, out var templateHash, options?.IgnoreStorageHash ?? false))
                {
                    var templateStorage = GetTemplateStorage(parentContext, filename);

                    // Attribute creation in the target is switched off for the whole copy and
                    // validation sequence, and restored when the scope is disposed.
                    using (targetStorage.DisableCreateAttributes(null, true))
                    {
                        // Validators are looked up in the template storage by stage name.
                        // "Updating" runs before anything changes, so a failure here leaves the
                        // target untouched.
                        if (!ValidateTemplateStorage(template, parentContext, templateStorage, targetStorage, storageMetaData, "Updating", options))
                            return false;

                        try
                        {
                            // Before the copy, objects in the target are dropped by a pattern made
                            // of each obsolete type's full name plus "*". Only types from this
                            // assembly's configuration namespaces are considered.
                            foreach (var t in typeof(EvvitorConfigurationTemplateUtility).Assembly.GetTypes()
                                .Where(t => t.Namespace != null && t.Namespace.StartsWith("Evvitor.Base.Framework.FrameworkServices.Configuration", StringComparison.Ordinal)))
                            {
                                if (t.GetCustomAttributes(typeof(ObsoleteAttribute), true).IsNotEmpty())
                                {
                                    var regex = t.FullName + "*";
                                    targetStorage.DropObject(regex);
                                }
                            }

                            // Objects and entities are copied with conversions and a commit after
                            // each step, logging to the target's event log.
                            StorageCopyUtility.CopyTo(templateStorage, targetStorage, new StorageCopyOptions()
                            {
                                IncludeObjects = true,
                                IncludeEntities = true,
                                ApplyConversions = true,
                                CommitOnEachStep = true,
                                AltTemplateFilename = altTemplateFilename,
                                EventLog = targetStorage.Context.EventLog
                            });

                            // "Updated" checks the copied data. If it fails, the copy has already
                            // been committed but the hash has not been set yet, so a later load
                            // does not see the template as unchanged.
                            if (!ValidateTemplateStorage(template, parentContext, templateStorage, targetStorage, storageMetaData, "Updated", options))
                                return false;

                            if (!ValidateTemplateStorage(template, parentContext, templateStorage, targetStorage, storageMetaData, "Converting", options))
                                return false;

                            // The converters and the new hash commit together in one transaction,
                            // so the hash is recorded only alongside the converted state; Save
                            // then persists the storage.
                            using (var transaction = new TransactionScope(targetStorage))
                            {
                                // When storageMetaData is null, only the hash is written.
                                storageMetaData?.ApplyConverters(targetStorage);
                                targetStorage.SetConfigHash(templateHash);
                                transaction.Commit();
                                targetStorage.Save();
                            }

                            if (!ValidateTemplateStorage(template, parentContext, templateStorage, targetStorage, storageMetaData, "Converted", options))
                                return false;

                        }
                        finally
                        {
                            // The template storage is closed on every way out of the copy,
                            // including validation failures and exceptions.
                            templateStorage.Close();
                        }
                    }

                    return true;
                }

                // A non-null hash here means the package's hash part equalled the stored hash and
                // ignoring was off, so an unchanged configuration counts as success.
                if (templateHash != null)
                {
                    (options?.EventLog ?? targetStorage.Context.EventLog)
                        .LogEvent(template, TraceEventType.Information, 0, "The configuration file {TemplateFilename} is unchanged.", template.Filename);
                    return true;
                }

                (options?.EventLog ?? targetStorage.Context.EventLog)
                    .LogEvent(template, TraceEventType.Information, 0, "The configuration {TemplateFilename} cannot be loaded.", template.Filename);
            }
            catch (Exception ex)
            {
                (options?.EventLog ?? targetStorage.Context.EventLog)
                    .LogEvent(template, TraceEventType.Error, 0, "Error on loading template content from {TemplateFilename} to current storage.", template.Filename);
                (options?.EventLog ?? targetStorage.Context.EventLog).LogException(ex);
            }

            // Reached after the "cannot be loaded" log or after a caught exception.
            return false;
        }

        /// <summary>
        /// Examines if the <see cref="IEvvitorConfigurationTemplate"/> can be loaded into target `storage`.
        /// </summary>
        /// <param name="template"></param>
        /// <param name="parentContext"></param>
        /// <param name="targetStorage"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        static bool CanLoad(this IEvvitorConfigurationTemplate template, IContext parentContext, IStorage targetStorage, out string filename, out string templateHash, bool ignoreStorageHash)
        {
            // Stays null when the file is missing or the package has no hash part;
            // LoadTemplateContent relies on this to tell "unchanged" from "not loadable".
            templateHash = null;
            
            if (!template.GetTemplateFilename(parentContext, out filename, out var fileProtocols))
                return false;

            // The package is opened read-only here only to read its hash part; disposal closes
            // both the package and the stream.
            using (var packageStream = GetPackageStream(filename, parentContext, fileProtocols))
            using (var package = Package.Open(packageStream, FileMode.Open, FileAccess.Read))
            {
                var currentHash = targetStorage.GetConfigHash();
                var hashUri = PackUriHelper.CreatePartUri(new Uri(HASH_URI, UriKind.Relative));
                var hashPackagePart = package.PartExists(hashUri) ? package.GetPart(hashUri) : null;
                
                // A package without a hash part is always loaded, and no hash is recorded for it
                // because SetConfigHash skips null.
                if (hashPackagePart == null)
                    return true;

                using (var stream = hashPackagePart.GetStream(FileMode.Open))
                using (var streamReader = new StreamReader(stream))
                {
                    templateHash = streamReader.ReadToEnd();
                    // The comparison is an exact string match on the whole part content; e.g.
                    // stored "abc" and part "abc" with ignoreStorageHash off returns false with
                    // templateHash "abc", while ignoreStorageHash on loads anyway.
                    if (!ignoreStorageHash && currentHash != null && currentHash.Equals(templateHash))
                        return false;

                    return true;
                }
            }
        }

        /// <summary>
        /// Maps result severity to an alert CSS class for the HTML report; Success and any unlisted
        /// value get the info style.
        /// </summary>
        static string ConvertToBootstrapStyle(OperationResultType type)
        {
            switch (type)
            {
                case OperationResultType.Critical:
                case OperationResultType.Error:
                case OperationResultType.UnAuthorized:
                    return "alert alert-danger";
                case OperationResultType.Warning:
                    return "alert alert-warning";
                default:
                    return "alert alert-info";
            }
        }

        /// <summary>
        /// UnAuthorized maps to Error, and any unlisted value becomes Verbose.
        /// </summary>
        static TraceEventType ConvertToTraceEventType(OperationResultType type)
        {
            switch (type)
            {
                case OperationResultType.Critical: return TraceEventType.Critical;
                case OperationResultType.Error: return TraceEventType.Error;
                case OperationResultType.Warning: return TraceEventType.Warning;
                case OperationResultType.Success: return TraceEventType.Information;
                case OperationResultType.UnAuthorized: return TraceEventType.Error;
            }

            return TraceEventType.Verbose;
        }

        /// <summary>
        /// Success is always allowed; Warning is allowed only when the report item exists and its
        /// ignore-warnings attribute is true. Report resets that attribute to false, so accepting
        /// warnings lasts only until the next failing stage.
        /// </summary>
        static IEnumerable<OperationResultType> GetAllowedTypes(StorageMetaData storageMetaData, IStorage targetStorage)
        {
            // The sequence is lazy and is rebuilt for each validation result checked, so the
            // attribute is read again each time.
            yield return OperationResultType.Success;

            var item = GetReportItem(storageMetaData);

            if (item != null && item.GetAttributeValue<bool>(REPORT_ITEM_IGNORE_WARNINGS, CultureInfo.InvariantCulture))
            {
                yield return OperationResultType.Warning;
            }
        }

        static string GetConfigHash(this IStorage storage)
        {
            return storage.GetObject<string>(HASH_KEY);
        }

        /// <summary>
        /// Names handled by a protocol open through the context's file system behaviour, or through
        /// a new FileSystemBehaviour when the context has none; other names open as a local
        /// read-only FileStream owned by the caller.
        /// </summary>
        static Stream GetPackageStream(string filename, IContext context, FileProtocols fileProtocols)
        {
            if (fileProtocols != null && fileProtocols.IsSupported(filename))
            {
                var fileSystem = context?.Behaviours?.FileSystemBehaviour ?? new FileSystemBehaviour(context, null);
                return fileSystem.Open(filename);
            }

            return new FileStream(filename, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// When a parent context is given, a fixed context service with the Administrator role is
        /// registered in the service locator before the storage loads; stor is assigned inside the
        /// thread delegate.
        /// </summary>
        static IStorage GetTemplateStorage(IContext parentContext, string filename)
        {
            IStorage stor = null;
            ThreadManager.RunInNewThread(() =>
            {
                if (parentContext != null)
                {
                    ServiceLocator.Current.RegisterInstance<IContextService>(
                    new FixedContextService(parentContext, () => Role.Administrator), null);
                }

                stor = PluginExtensions.LoadStorage("MemoryStorageProvider", $"filename={filename}");
            }, true, false, true, null, nameof(GetTemplateStorage));

            return stor;
        }

        static void Report(IEvvitorConfigurationTemplate template, IStorageCollectionContext context, StorageMetaData storageMetaData, IEnumerable<OperationDataResult<IValidator>> results)
        {
            // The report is written only when the context's storage is the one holding the
            // metadata item; otherwise results are neither rendered nor logged here.
            if (context == null || storageMetaData == null || context.Storage != storageMetaData.Item.Storage)
                return;

            using (var transaction = new TransactionScope(context.Storage))
            {
                var item = GetReportItem(storageMetaData);
                // The first failure creates a SYS item of the report type, stores it, and connects
                // it to the metadata item.
                if (item == null)
                {
                    item = context.Storage.CreateTransientItem(ItemKind.SYS).EnsureOriginKey<IItem>();
                    item.Type = REPORT_ITEM_TYPE;
                    context.Storage.StoreWithDependencies(item);
                    storageMetaData.Item.Connect(item);
                }
                // Clears the ignore-warnings flag on every report, so warnings must be accepted
                // again after each new failing run.
                item.SetAttributeValue(REPORT_ITEM_IGNORE_WARNINGS, CultureInfo.InvariantCulture, false);

                var html = new StringBuilder();
                html.Append("<div class=\"pz-validation-report\">");
                // Results are ordered by their numeric severity value; each becomes one alert div
                // and one event log entry.
                foreach(var result in results.OrderBy(r => (int)r.Type))
                {
                    html.Append($"<div class=\"{ConvertToBootstrapStyle(result.Type)}\"><strong>{result.Type}!</strong>&nbsp;{result.Message}</div>");
                    storageMetaData.EventLog.LogEvent(result.Data, ConvertToTraceEventType(result.Type), 0, $"Validation ({result.Type}): {result.Message}");
                }
                html.Append("</div>");

                item.SetAttributeValue(REPORT_ITEM_REPORT_HTML, CultureInfo.InvariantCulture, html.ToString());
                transaction.Commit();
            }
        }

        static void SetConfigHash(this IStorage storage, string hash)
        {
            // A null hash leaves any previously stored hash in place.
            if (hash != null)
                storage.SetObject(HASH_KEY, hash);
        }

        /// <summary>
        /// A stage passes when the template has no validator under its key. Otherwise all results,
        /// including allowed ones, go into options.ValidationResults when it is set. Any result
        /// outside the allowed types fails the stage. A parent context that is not an
        /// IStorageCollectionContext fails the stage without writing a report.
        /// </summary>
        static bool ValidateTemplateStorage(IEvvitorConfigurationTemplate template, IContext parentContext,
            IStorage templateStorage, ApplicationLayerStorage targetStorage, StorageMetaData storageMetaData, string validatorKey, LoadTemplateContentOptions options)
        {
            var validator = templateStorage.GetObject<Validator>(validatorKey);
            if (validator != null)
            {
                var validationResults = validator.Validate(templateStorage, targetStorage);

                if (options?.ValidationResults != null)
                    options.ValidationResults.AddRange(validationResults);

                // E.g. with ignore-warnings off, a single Warning fails the stage; with it on,
                // Warning passes but Error still fails.
                if (validationResults.Any(v => !v.Type.In(GetAllowedTypes(storageMetaData, targetStorage))))
                {
                    Report(template, parentContext as IStorageCollectionContext, storageMetaData, validationResults);

                    return false;
                }
            }

            return true;
        }
    }
}
