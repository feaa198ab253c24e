/*
 * A storage operation that applies the configuration template again to the selected storages and
 * compiles them. The constructor reads the "Storages" setting. Run turns its entries into
 * (collection, storage) pairs, goes through each created collection whose id the pairs select, and
 * passes it to UpdateStorages. UpdateStorages matches each storage by its "collection/storage"
 * name against a regular expression built from the same pairs. UpdateStorage works in a new
 * thread: it registers fixed user and context services, applies the template with validation and
 * logs success or the failure report. Run returns true even when single storages fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.WebUtilities.ConverterOperations
{
    public class UpgradeEvvitorStorageConfiguration : CustomStorageOperationBase
    {
        #region Constants

        private const string REPORT_ITEM_REPORT_HTML = "ATX_SYS_CONFIG_VALIDATION_REPORT";

        #endregion

        #region Fields

        private readonly HashSet<string> _storages;

        private readonly ISysAdminContext _sysAdminContext;
        #endregion

        #region CTORs

        public UpgradeEvvitorStorageConfiguration(IContext context, OperationSetting setting)
        {
            // Only a sys-admin context can list the storage collections, so any other context is
            // rejected at construction.
            var adminContext = context as ISysAdminContext ?? throw new InvalidOperationException($"The context has to be a SysAdminContext. ({nameof(UpgradeEvvitorStorageConfiguration)})");

            _sysAdminContext = adminContext;
            // A missing setting leaves the set empty, which later means every collection and every
            // storage is selected.
            _storages = setting.TryGetValue("Storages", out var sv) ? sv.SplitValueToHashSet() : new HashSet<string>();
        }

        #endregion

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
            var userService = ServiceLocator.Current.GetService<IUserService>();
            var currentUserName = userService?.CurrentUserName;
            var currentUserEntity = userService?.CurrentUserEntity;

            // Entries with a slash become (collection, storage) pairs from the first two segments,
            // so "Main/Orders" gives ("Main", "Orders") and any third segment is dropped; entries
            // without a slash become ("*", name), meaning that storage in any collection.
            var parameters = new List<(string key, string value)> (_storages
                    .Where(s => s.Contains("/"))
                    .Select(s => (s.Split('/')[0], s.Split('/')[1])));
            parameters.AddRange(_storages
                .Where(s => !s.Contains("/"))
                .Select(s => ("*", s)));

            foreach (var collectionMetaData in StorageCollectionMetaData.Get(_sysAdminContext))
            {
                // The collection must be selected by an explicit key or by "*" (or the selection
                // is empty), must already be created, and must resolve through the selection service.
                if ((parameters.IsEmpty() || parameters.Select(x => x.key).Any(x => x.Equals("*") || x.Equals(collectionMetaData.Id, StringComparison.OrdinalIgnoreCase))) &&
                    collectionMetaData.IsCreated && storageSelectionService.TryGetStorageCollection(collectionMetaData, out var collection))
                {
                    var collectionApplication = WebApplication.GetWebApplication(collectionMetaData.Id, "_admin");

                    // All pairs are passed on, because this check only used the collection part;
                    // the storage part is matched per storage.
                    UpdateStorages(options, currentUserName, currentUserEntity, parameters, collectionMetaData, collectionApplication);
                }
            }
            return true;
        }
        private static void UpdateStorages(ConverterOptions options, string currentUserName, IUser currentUserEntity, List<(string key, string value)> matches, StorageCollectionMetaData collectionMetaData, WebApplication collectionApplication)
        {
            //Update storages
            foreach (var storageMetaData in StorageMetaData.Get(collectionApplication.StorageContext))
            {
                // The result is null if the collection's context is not a StorageCollectionContext
                // or does not yield an IStorageContext.
                var storageContext = ((collectionApplication.StorageContext as StorageCollectionContext)?.GetStorageContext(storageMetaData.Id)) as IStorageContext;

                // Pairs ("Main","Orders") and ("*","Log") build ^(Main/Orders|[^/]+/Log)$: a "*"
                // key matches any collection name without a slash, and a "*" value matches any
                // storage name. Names go in unescaped, so regex characters in them act as pattern
                // syntax. This test uses the collection Name and is case-sensitive, while Run
                // compared the collection Id without regard to case.
                if (matches.IsEmpty() || Regex.IsMatch($"{collectionMetaData.Name}/{storageMetaData.Name}", "^(" + string.Join("|", matches.Select(m => ((m.key == "*" ? "[^/]+" : m.key) + "/" + (m.value == "*" ? ".*" : m.value)))) + ")$", RegexOptions.Compiled))
                {
                    UpdateStorage(storageContext, storageMetaData, collectionMetaData, currentUserName, currentUserEntity, options);
                }
            }
        }
        private static void UpdateStorage(IStorageContext storageContext, StorageMetaData storageMetaData, StorageCollectionMetaData collectionMetaData, string currentUserName, IUser currentUserEntity, ConverterOptions options)
        {
            LoggingUtility.LogInformation(options.EventLog, 0, "Start update of configuration for storage {StorageMetaData} in collection {CollectionMetaData}.", storageMetaData.Name, collectionMetaData.Name);
            // The caller's user, captured in Run, and this storage's context with the
            // Administrator role are registered first, so the template work that follows runs with
            // them.
            ThreadManager.RunInNewThread(() =>
            {
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(currentUserName, currentUserEntity));
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(storageContext, () => Role.Administrator));
                var validationResults = new List<OperationDataResult<Framework.FrameworkServices.Configuration.StorageValidator.IValidator>>();
                storageContext.ResetValidity();
                // The comparison with true treats both false and null as failure.
                if (storageContext.TryApplyTemplate(storageMetaData, new LoadTemplateContentOptions
                    {
                        IgnoreStorageHash = true,
                        ValidationResults = validationResults,
                        EventLog = options.EventLog,
                    }) != true)
                {
                    // On failure, the report item, if there is one, holds the HTML validation
                    // report, which is logged as the message text.
                    var reportItem = EvvitorConfigurationTemplateUtility.GetReportItem(storageContext.StorageMetaData);
                    if (reportItem == null)
                    {
                        LoggingUtility.LogError(options.EventLog, 0, "The configuration of storage {StorageMetaData} in collection {CollectionMetaData} has not been applied. No direct reasons could be found. Please check messages above.", storageMetaData.Name, collectionMetaData.Name);
                    }
                    else
                    {
                        LoggingUtility.LogError(options.EventLog, 0, "The configuration of storage {StorageMetaData} in collection {CollectionMetaData} has not been applied. See reasons below.", storageMetaData.Name, collectionMetaData.Name);
                        LoggingUtility.LogError(options.EventLog, 0, StorageUtility.GetAttributeValue<string>(reportItem, REPORT_ITEM_REPORT_HTML, CultureInfo.InvariantCulture), Array.Empty<object>());
                    }
                }
                else
                {
                    // Validity is reset again after a successful apply and before compiling.
                    storageContext.ResetValidity();
                    storageContext.Compile();
                    LoggingUtility.LogInformation(options.EventLog, 0, "The configuration of storage {StorageMetaData} in collection {CollectionMetaData} has been applied successfully.", storageMetaData.Name, collectionMetaData.Name);
                }
            }, true);
        }
    }
}
