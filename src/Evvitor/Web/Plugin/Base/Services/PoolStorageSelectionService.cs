/*
 * Creates, opens and removes SQL Server storages held in database pools: one per storage
 * collection, one per tenant, plus the system administration storage. Pool items are loaded from
 * the system administration storage by pool key. Their connection string is combined with a tenant
 * name and per-kind file sizing settings. Every opened storage is cached in one dictionary keyed
 * by the final connection string, so create, get and remove calls for the same collection or
 * tenant meet on the same entry. Creation applies a configuration template on a new thread under
 * an administrator context, and a failed tenant or collection creation is removed again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor;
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
using System.Web.Configuration;

namespace Evvitor.Web.Plugin.Base.Services
{
    public class PoolStorageSelectionService : IStorageSelectionService
    {
        /// <summary>
        /// Shared cache of loaded storages, keyed by the full connection string including tenant
        /// and sizing values. Entries are added only through GetOrAdd and removed only after a
        /// successful delete.
        /// </summary>
        private readonly ThreadsafeDictionary<string, IStorage> _storages = new ThreadsafeDictionary<string, IStorage>();

        private const string PROVIDER_KEY = "SqlServerStorageProvider";
        public int Sequence => 100;
        public string ServiceName => "Storage selection service for database pools";

        /// <summary>
        /// Returns true only when no OTX_STORAGE tenant item in the collection storage has
        /// ATX_STORAGE_CREATED set. It deletes nothing itself and returns false on null or invalid
        /// input. An empty tenant list gives true.
        /// </summary>
        private static bool DeleteStorages(StorageCollectionMetaData storageCollection, IStorage storageCollectionStorage)
        {
            if (storageCollectionStorage == null || storageCollection == null || !storageCollection.IsValid)
                return false;

            IEnumerable<IItem> tenants = StorageFindEntitiesUtility.FindEntities<IItem>(storageCollectionStorage, null, new[] { "OTX_STORAGE" }, null, null, null, null, PermissionType.ShowElement);

            foreach (var tenant in tenants)
            {
                // A single created tenant storage is enough to block removal of the collection.
                if (tenant.GetAttributeValue<bool>("ATX_STORAGE_CREATED"))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Adds the tenant name and four sizing values to the parsed connection string, then
        /// rebuilds it.
        /// </summary>
        private static string GetConnectionString(string connectionString, string tenant, bool isCollection)
        {
            var settings = CommonUtility.ParseConnectionString(connectionString);

            // An empty tenant falls back to "Default".
            settings["common.tenant"] = string.IsNullOrWhiteSpace(tenant) ? "Default" : tenant;

            // Selects which group of app settings supplies the sizes. For example, isCollection
            // false reads "SqlServer.Pool.Tenant.DataSize".
            var connection = isCollection ? "StorageCollection":"Tenant";
            var dataSize = WebConfigurationManager.AppSettings[$"SqlServer.Pool.{connection}.DataSize"];
            var logSize = WebConfigurationManager.AppSettings[$"SqlServer.Pool.{connection}.LogSize"];
            var dataFileGrowth = WebConfigurationManager.AppSettings[$"SqlServer.Pool.{connection}.DataFileGrowth"];
            var logFileGrowth = WebConfigurationManager.AppSettings[$"SqlServer.Pool.{connection}.LogFileGrowth"];

            settings["common.datasize"] = dataSize;
            settings["common.logsize"] = logSize;
            settings["common.datafilegrowth"] = dataFileGrowth;
            settings["common.logfilegrowth"] = logFileGrowth;

            return CommonUtility.BuildConnectionString(settings);
        }

        public bool TryCreateStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage) =>
            TryCreateStorage(storageCollection, tenant, out IStorageProvider provider, out storage);

        /// <summary>
        /// Returns tenant.IsCreated rather than whether a storage was found. A cached storage for a
        /// tenant whose IsCreated is still false therefore yields false.
        /// </summary>
        public bool TryCreateStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorageProvider provider, out IStorage storage)
        {
            // tenant?.PoolKey lets a null tenant reach the check below instead of throwing here.
            var pool = WebApplication.SysAdminApplication.StorageContext.Storage.LoadByOriginKey<IItem>(tenant?.PoolKey);
            provider = Evvitor.PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
            storage = null;

            if (pool == null || provider == null || tenant == null || !tenant.IsValid)
                return false;

            var connectionString = GetConnectionString(pool, tenant.Key, false);
            // A lambda cannot capture an out parameter, so the provider is copied into a local
            // first.
            var newprovider = provider;

            // The factory runs only when no storage is cached for this connection string, so a
            // cache hit applies no template.
            storage = _storages.GetOrAdd(connectionString, k =>
            {
                var newStorage = newprovider.LoadStorage(connectionString);
                if (newStorage != null)
                {
                    var tenantTemplateFilename = tenant.Filename;
                    IEvvitorConfigurationTemplate sourceConfigurationTemplate;

                    // A tenant with a file name is used as its own template. Otherwise the named
                    // standard template is looked up, and if none is found the template step is
                    // skipped.
                    if (!string.IsNullOrWhiteSpace(tenantTemplateFilename))
                    {
                        sourceConfigurationTemplate = tenant;
                    }
                    else
                    {
                        sourceConfigurationTemplate = ExternalServices.GetEvvitorConfigurationTemplates().FirstOrDefault(t => t.Name == "Evvitor Web Standard (BPMN)");
                    }
                 
                    if (sourceConfigurationTemplate != null)
                    {
                        // The template is applied only when the tenant's context is a
                        // StorageCollectionContext.
                        if (tenant.Context is StorageCollectionContext webContext)
                        {
                            var context = WebApplication.GetWebApplication(webContext, tenant.Id, newStorage)?.StorageContext;
                            // The template is applied with the new storage's system user and an
                            // administrator context registered with the service locator.
                            ThreadManager.RunInNewThread(() =>
                            {
                                var systemUser = context.Storage.GetSystemUser();
                                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(systemUser.Name, systemUser), null);
                                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                                if (context.TryApplyTemplate(sourceConfigurationTemplate).GetValueOrDefault())
                                {
                                    tenant.IsCreated = true;
                                }
                            }, true, false, true, null, "TryCreateStorage");
                            // Compiles the context only if the template step has set IsCreated by
                            // the time RunInNewThread returns.
                            if (tenant.IsCreated)
                            {
                                context.Compile();
                            }
                        }
                    }
                }
                return newStorage;
            }, true, true);

            // Rolls back a storage that was opened but not set up, through the tenant delete path
            // that asks the provider to keep an empty database.
            if (!tenant.IsCreated && storage != null)
            {
                TryRemoveStorage(storageCollection, tenant);
            }
            return tenant.IsCreated;
        }

        /// <summary>
        /// Mirrors TryCreateStorage for a collection: it uses the StorageCollection sizing settings
        /// and the "_storageCollection" template, and rolls back through
        /// TryRemoveStorageCollection.
        /// </summary>
        public bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection, out IStorageProvider provider, out IStorage storage)
        {
            var pool = WebApplication.SysAdminApplication.StorageContext.Storage.LoadByOriginKey<IItem>(storageCollection?.PoolKey);
            provider = Evvitor.PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
            storage = null;

            if (pool == null || provider == null || storageCollection == null || !storageCollection.IsValid)
                return false;

            var connectionString = GetConnectionString(pool, storageCollection.Key, true);
            var newprovider = provider;

            storage = _storages.GetOrAdd(connectionString, k =>
            {
                var newStorage = newprovider.LoadStorage(connectionString);
                if (newStorage != null)
                {
                    var storageCollectionTemplate = ExternalServices.GetEvvitorConfigurationTemplates().FirstOrDefault(t => t.Name == "_storageCollection");

                    if (storageCollectionTemplate != null)
                    {
                        var context = WebApplication.GetWebApplication(storageCollection.Id, newprovider, newStorage)?.StorageContext;
                        // The calling user is read on the current thread before the new thread
                        // starts, then used in privileged form inside it.
                        IUser currentUser = ServiceLocator.Current.GetService<IUserService>().CurrentUserEntity;

                        ThreadManager.RunInNewThread(() =>
                        {
                            IUser privilegedUser = currentUser.AsPrivileged();
                            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(privilegedUser.Name, privilegedUser), null);
                            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator));
                            if (context.TryApplyTemplate(storageCollectionTemplate).GetValueOrDefault())
                            {
                                storageCollection.IsCreated = true;
                            }
                        }, true, false, true, null, "TryCreateStorageCollection");

                        if (storageCollection.IsCreated)
                        {
                            context.Compile();
                        }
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

        public bool TryCreateStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage) =>
            TryCreateStorageCollection(storageCollection, out IStorageProvider provider, out storage);

        /// <summary>
        /// Creates the system administration storage from the application-wide storage settings,
        /// with tenant "Default" and the StorageCollection sizing settings.
        /// </summary>
        public bool TryCreateSysAdmin(out IStorageProvider provider, out IStorage storage)
        {
            // init the systemadministration application
            _ = WebApplication.SysAdminApplication.StorageContext;

            var connectionString = WebConfigurationManager.AppSettings["EVVITOR_STORAGE_SETTINGS"];

            provider = Evvitor.PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
            storage = null;

            if (provider == null)
                return false;

            connectionString = GetConnectionString(connectionString, "Default", true);

            var newprovider = provider;

            // This flag is set only inside the factory, so when the storage is already cached the
            // method returns false even though storage is set.
            var isCreated = false;
            storage = _storages.GetOrAdd(connectionString, k =>
            {
                var newStorage = newprovider.LoadStorage(connectionString);

                if (newStorage != null)
                {
                    var storageCollectionTemplate = ExternalServices.GetEvvitorConfigurationTemplates().FirstOrDefault(t => t.Name == "_systemAdministration");
                    if (storageCollectionTemplate != null)
                    {
                        var sysAdminContext = WebApplication.SysAdminApplication.StorageContext as SysAdminContext;
                        // The system administration context receives the new storage before the
                        // template is applied to it.
                        sysAdminContext.SetStorage(newStorage);
                        ThreadManager.RunInNewThread(() =>
                        {
                            var systemUser = sysAdminContext.Storage.GetSystemUser();
                            ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(systemUser.Name, systemUser), null);
                            ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(sysAdminContext, () => Role.Administrator));
                            if (sysAdminContext.TryApplyTemplate(storageCollectionTemplate).GetValueOrDefault())
                            {
                                isCreated = true;
                            }
                        }, true, false, true, null, "TryCreateSysAdmin");
                        // There is no rollback here: when the template step fails, the loaded
                        // storage stays cached.
                        if (isCreated)
                        {
                            sysAdminContext.Compile();
                        }
                    }
                }
                return newStorage;
            }, true, true);

            return isCreated;
        }

        public bool TryCreateSysAdmin(out IStorage storage) => TryCreateSysAdmin(out IStorageProvider provider, out storage);

        public bool TryGetStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorage storage) =>
            TryGetStorage(storageCollection, tenant, out IStorageProvider provider, out storage);

        /// <summary>
        /// Uses the same key derivation as TryCreateStorage, so it returns the storage cached by
        /// creation or loads one without applying any template.
        /// </summary>
        public bool TryGetStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant, out IStorageProvider provider, out IStorage storage)
        {
            var pool = WebApplication.SysAdminApplication.StorageContext.Storage.LoadByOriginKey<IItem>(tenant?.PoolKey);
            provider = Evvitor.PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
            storage = null;

            if (pool == null || provider == null || tenant == null || !tenant.IsValid)
                return false;

            var connectionString = GetConnectionString(pool, tenant.Key, false);
            var newprovider = provider;
            // Success means only that the provider returned a storage.
            storage = _storages.GetOrAdd(connectionString, k => newprovider.LoadStorage(connectionString), true, true);

            return storage != null;
        }

        public bool TryGetStorageCollection(StorageCollectionMetaData storageCollection, out IStorageProvider provider, out IStorage storage)
        {
            var pool = WebApplication.SysAdminApplication.StorageContext.Storage.LoadByOriginKey<IItem>(storageCollection?.PoolKey);
            provider = Evvitor.PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
            storage = null;

            if (pool == null || provider == null || storageCollection == null || !storageCollection.IsValid)
                return false;

            var connectionString = GetConnectionString(pool, storageCollection.Key, true);
            var newprovider = provider;
            storage = _storages.GetOrAdd(connectionString, k => newprovider.LoadStorage(connectionString), true, true);

            return storage != null;
        }

        public bool TryGetStorageCollection(StorageCollectionMetaData storageCollection, out IStorage storage) =>
            TryGetStorageCollection(storageCollection, out IStorageProvider provider, out storage);

        public bool TryGetSysAdmin(out IStorage storage) =>
            TryGetSysAdmin(out IStorageProvider provider, out storage);

        /// <summary>
        /// Builds the same connection string as TryCreateSysAdmin, so both methods share one cache
        /// entry.
        /// </summary>
        public bool TryGetSysAdmin(out IStorageProvider provider, out IStorage storage)
        {
            var connectionString = WebConfigurationManager.AppSettings["EVVITOR_STORAGE_SETTINGS"];

            provider = Evvitor.PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
            storage = null;

            if (provider == null)
                return false;

            connectionString = GetConnectionString(connectionString, "Default", true);

            var newprovider = provider;

            storage = _storages.GetOrAdd(connectionString, k => newprovider.LoadStorage(connectionString), true, true);

            return storage != null;
        }

        /// <summary>
        /// Deletes a tenant database in the pool and drops it from the cache. Returns false on null
        /// or invalid input or when the provider refuses.
        /// </summary>
        public bool TryRemoveStorage(StorageCollectionMetaData storageCollection, StorageMetaData tenant)
        {
            IItem pool = WebApplication.SysAdminApplication.StorageContext.Storage.LoadByOriginKey<IItem>(tenant?.PoolKey);

            if (pool == null || tenant == null || !tenant.IsValid)
                return false;

            var connectionString = GetConnectionString(pool, tenant.Key, false);

            IDictionary<string, string> settings = CommonUtility.ParseConnectionString(connectionString);

            // The flag goes only into the string passed to the provider; the cache key stays the
            // plain string.
            settings["common.sql.keep-empty-db"] = bool.TrueString;

            string connectionStringDeleteResolution = CommonUtility.BuildConnectionString(settings);

            var provider = Evvitor.PluginExtensions.LoadStorageProvider(PROVIDER_KEY);
            // Deletion is attempted only if CanDeleteStorage allows it, and the cache entry is
            // removed only after DeleteStorage succeeds.
            if (provider.CanDeleteStorage(connectionStringDeleteResolution) && provider.DeleteStorage(connectionStringDeleteResolution))
            {
                DictionaryUtility.TryRemove(_storages, connectionString);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes a collection database only when no tenant in it has a created storage.
        /// </summary>
        public bool TryRemoveStorageCollection(StorageCollectionMetaData storageCollection)
        {
            IItem pool = WebApplication.SysAdminApplication.StorageContext.Storage.LoadByOriginKey<IItem>(storageCollection?.PoolKey);

            if (pool == null || storageCollection == null || !storageCollection.IsValid)
                return false;

            var connectionString = GetConnectionString(pool, storageCollection.Key, true);

            // The order matters: the collection storage is opened, and cached if needed, so its
            // tenants can be checked before the provider is asked to delete. Unlike tenant
            // removal, no keep-empty-db flag is added.
            if (TryGetStorageCollection(storageCollection, out IStorageProvider provider, out IStorage storage) && DeleteStorages(storageCollection, storage) &&
                provider.CanDeleteStorage(connectionString) && provider.DeleteStorage(connectionString))
            {
                DictionaryUtility.TryRemove(_storages, connectionString);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the pool's ATX_CONNECTION_STRING attribute with invariant culture as the base
        /// settings.
        /// </summary>
        private string GetConnectionString(IItem pool, string tenant, bool isCollection)
            => GetConnectionString(pool.GetAttributeValue<string>("ATX_CONNECTION_STRING", CultureInfo.InvariantCulture), tenant, isCollection);
    }
}
