using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Web.Plugin.Base.Services
{
    /// <summary>
    /// Resolves the system administration storage, the storage collections and their tenants in
    /// SQL Server databases. A subclass names the storage provider and builds the connection
    /// string of each level from EVVITOR_STORAGE_SETTINGS (one database for all, one per
    /// collection, one per collection and tenant). Each loaded storage is cached by its
    /// connection string, so repeated calls reuse one instance.
    /// </summary>
    public abstract class DatabaseStorageSelectionService : IStorageSelectionService
    {
        private readonly ThreadsafeDictionary<string, IStorage> _storages = new ThreadsafeDictionary<string, IStorage>();

        public int Sequence => 100;

        public string ServiceName => "Storage selection service for SQL Server databases";

        /// <summary>
        /// The name of the storage provider plugin, e.g. "SqlServerStorageProvider".
        /// </summary>
        protected abstract string ProviderKey { get; }

        /// <summary>
        /// The connection string of the system administration storage (no collection), of a
        /// storage collection (no tenant) or of a tenant of a collection.
        /// </summary>
        protected abstract string GetConnectionString(string storageCollectionId = null, string tenantId = null);

        public bool TryCreateStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage) =>
            TryCreateStorage(storageCollection, tenant, out IStorageProvider provider, out storage);

        public bool TryCreateStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorageProvider provider, out IStorage storage)
        {
            provider = Evvitor.PluginExtensions.LoadStorageProvider(ProviderKey);
            storage = null;

            if (provider == null || storageCollection == null || !storageCollection.IsValid || tenant == null || !tenant.IsValid)
                return false;

            var connectionString = GetConnectionString(storageCollection.Id, tenant.Id);
            var newProvider = provider;

            // The template is applied only when the storage is loaded here for the first time.
            storage = _storages.GetOrAdd(connectionString, k =>
            {
                var newStorage = newProvider.LoadStorage(connectionString);
                if (newStorage != null && tenant.Context is StorageCollectionContext webContext)
                {
                    // A tenant with its own template file is applied as the template itself;
                    // otherwise the standard BPMN template is used by name.
                    var template = !string.IsNullOrWhiteSpace(tenant.Filename)
                        ? (IEvvitorConfigurationTemplate)tenant
                        : ExternalServices.GetEvvitorConfigurationTemplates().FirstOrDefault(t => t.Name == "Evvitor Web Standard (BPMN)");
                    var context = WebApplication.GetWebApplication(webContext, tenant.Id, newStorage)?.StorageContext;
                    if (template != null && context != null &&
                        ApplyTemplate(context, template, () => context.Storage.GetSystemUser(), "TryCreateStorage"))
                    {
                        tenant.IsCreated = true;
                    }
                }
                return newStorage;
            }, true, true);

            // A storage whose template did not apply is deleted again, so no half-initialised
            // storage is left behind.
            if (!tenant.IsCreated && storage != null)
            {
                TryRemoveStorage(storageCollection, tenant);
            }
            return tenant.IsCreated;
        }

        public bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage) =>
            TryCreateStorageCollection(storageCollection, out IStorageProvider provider, out storage);

        public bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection, out IStorageProvider provider, out IStorage storage)
        {
            provider = Evvitor.PluginExtensions.LoadStorageProvider(ProviderKey);
            storage = null;

            if (provider == null || storageCollection == null || !storageCollection.IsValid)
                return false;

            var connectionString = GetConnectionString(storageCollection.Id);
            var newProvider = provider;

            storage = _storages.GetOrAdd(connectionString, k =>
            {
                var newStorage = newProvider.LoadStorage(connectionString);
                if (newStorage != null)
                {
                    var template = ExternalServices.GetEvvitorConfigurationTemplates().FirstOrDefault(t => t.Name == "_storageCollection");
                    var context = WebApplication.GetWebApplication(storageCollection.Id, newProvider, newStorage)?.StorageContext;
                    // Read on the calling thread: the template runs as an elevated copy of the
                    // current user.
                    IUser currentUser = ServiceLocator.Current.GetService<IUserService>().CurrentUserEntity;
                    if (template != null && context != null &&
                        ApplyTemplate(context, template, () => currentUser.AsPrivileged(), "TryCreateStorageCollection"))
                    {
                        storageCollection.IsCreated = true;
                    }
                }
                return newStorage;
            }, true, true);

            if (!storageCollection.IsCreated && storage != null)
            {
                TryRemoveStorageCollection(storageCollection);
            }
            return storageCollection.IsCreated;
        }

        public bool TryCreateSysAdmin(out IStorage storage) => TryCreateSysAdmin(out IStorageProvider provider, out storage);

        public bool TryCreateSysAdmin(out IStorageProvider provider, out IStorage storage)
        {
            // init the systemadministration application
            _ = WebApplication.SysAdminApplication.StorageContext;

            provider = Evvitor.PluginExtensions.LoadStorageProvider(ProviderKey);
            storage = null;

            if (provider == null)
                return false;

            var connectionString = GetConnectionString();
            var newProvider = provider;
            // Stays false when the storage was already cached, so a second call reports false.
            var isCreated = false;

            storage = _storages.GetOrAdd(connectionString, k =>
            {
                var newStorage = newProvider.LoadStorage(connectionString);
                if (newStorage != null)
                {
                    var template = ExternalServices.GetEvvitorConfigurationTemplates().FirstOrDefault(t => t.Name == "_systemAdministration");
                    if (template != null && WebApplication.SysAdminApplication.StorageContext is SysAdminContext sysAdminContext)
                    {
                        // The new storage is attached to the sysadmin context before the template
                        // is applied to it.
                        sysAdminContext.SetStorage(newStorage);
                        isCreated = ApplyTemplate(sysAdminContext, template, () => sysAdminContext.Storage.GetSystemUser(), "TryCreateSysAdmin");
                    }
                }
                return newStorage;
            }, true, true);

            return isCreated;
        }

        public bool TryGetStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage) =>
            TryGetStorage(storageCollection, tenant, out IStorageProvider provider, out storage);

        public bool TryGetStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorageProvider provider, out IStorage storage)
        {
            provider = Evvitor.PluginExtensions.LoadStorageProvider(ProviderKey);
            storage = null;

            if (provider == null || storageCollection == null || !storageCollection.IsValid || tenant == null || !tenant.IsValid)
                return false;

            storage = Load(provider, GetConnectionString(storageCollection.Id, tenant.Id));
            return storage != null;
        }

        public bool TryGetStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage) =>
            TryGetStorageCollection(storageCollection, out IStorageProvider provider, out storage);

        public bool TryGetStorageCollection(StorageCollectionMetaData storageCollection, out IStorageProvider provider, out IStorage storage)
        {
            provider = Evvitor.PluginExtensions.LoadStorageProvider(ProviderKey);
            storage = null;

            if (provider == null || storageCollection == null || !storageCollection.IsValid)
                return false;

            storage = Load(provider, GetConnectionString(storageCollection.Id));
            return storage != null;
        }

        public bool TryGetSysAdmin(out IStorage storage) => TryGetSysAdmin(out IStorageProvider provider, out storage);

        public bool TryGetSysAdmin(out IStorageProvider provider, out IStorage storage)
        {
            provider = Evvitor.PluginExtensions.LoadStorageProvider(ProviderKey);
            storage = null;

            if (provider == null)
                return false;

            storage = Load(provider, GetConnectionString());
            return storage != null;
        }

        public bool TryRemoveStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant)
        {
            if (storageCollection == null || tenant == null || !tenant.IsValid)
                return false;

            return Remove(GetConnectionString(storageCollection.Id, tenant.Id), GetConnectionString(storageCollection.Id));
        }

        public bool TryRemoveStorageCollection(StorageCollectionMetaData storageCollection)
        {
            if (storageCollection == null || !storageCollection.IsValid)
                return false;

            // A collection is removed only while none of its tenants is marked as created.
            if (!TryGetStorageCollection(storageCollection, out IStorage storage) ||
                StorageFindEntitiesUtility.FindEntities<IItem>(storage, null, new[] { "OTX_STORAGE" }, null, null, null, null, PermissionType.ShowElement)
                                          .Any(t => t.GetAttributeValue<bool>("ATX_STORAGE_CREATED")))
                return false;

            return Remove(GetConnectionString(storageCollection.Id), GetConnectionString());
        }

        /// <summary>
        /// Applies the template on a separate thread whose service locator gets the given user and
        /// the administrator role, so the caller's own user and context are not swapped; compiles
        /// the context when it applied.
        /// </summary>
        private static bool ApplyTemplate(StorageContext context, IEvvitorConfigurationTemplate template, Func<IUser> getUser, string threadName)
        {
            var applied = false;
            ThreadManager.RunInNewThread(() =>
            {
                var user = getUser();
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(user.Name, user), null);
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                applied = context.TryApplyTemplate(template).GetValueOrDefault();
            }, true, false, true, null, threadName);

            if (applied)
            {
                context.Compile();
            }
            return applied;
        }

        /// <summary>
        /// The connection string without its common.* keys, that is, what SQL Server sees of it.
        /// </summary>
        private static IDictionary<string, string> GetDatabaseSettings(string connectionString) =>
            CommonUtility.ParseConnectionString(connectionString)
                         .Where(p => !p.Key.StartsWith("common.", StringComparison.OrdinalIgnoreCase))
                         .ToDictionary(p => p.Key.ToLowerInvariant(), p => p.Value);

        private IStorage Load(IStorageProvider provider, string connectionString) =>
            _storages.GetOrAdd(connectionString, k => provider.LoadStorage(connectionString), true, true);

        /// <summary>
        /// Deletes the storage. A storage that shares its database with the level above it (the
        /// tenants of one database told apart by common.tenant) keeps the emptied database; the
        /// flag is added only for the delete call, the cache is cleared with the unchanged string.
        /// </summary>
        private bool Remove(string connectionString, string parentConnectionString)
        {
            var provider = Evvitor.PluginExtensions.LoadStorageProvider(ProviderKey);
            if (provider == null)
                return false;

            var databaseSettings = GetDatabaseSettings(connectionString);
            var parentDatabaseSettings = GetDatabaseSettings(parentConnectionString);
            var sharesDatabase = databaseSettings.Count == parentDatabaseSettings.Count && !databaseSettings.Except(parentDatabaseSettings).Any();

            var deleteConnectionString = connectionString;
            if (sharesDatabase)
            {
                var settings = CommonUtility.ParseConnectionString(connectionString);
                settings["common.sql.keep-empty-db"] = bool.TrueString;
                deleteConnectionString = CommonUtility.BuildConnectionString(settings);
            }

            if (provider.CanDeleteStorage(deleteConnectionString) && provider.DeleteStorage(deleteConnectionString))
            {
                // Evicts the cached instance so a later get or create loads the storage afresh.
                DictionaryUtility.TryRemove(_storages, connectionString);
                return true;
            }
            return false;
        }
    }
}
