/*
 * Moves storage collections onto database pools, based on two app settings. The abstract base
 * holds what both paths share: it checks that the pool item type exists and reads the default
 * pool's connection string. It also indexes existing pool items by connection string and offers
 * helpers to open SQL connections, get or create pool items and rename tenants through a stored
 * procedure. The collections converter acts only when the web database mode is "Pool". "Single"
 * points every created collection at the default pool and renames its tenant from its id to its
 * key in that database. Any other target mode gives each collection its own database and pool
 * item, and renames a fixed tenant name to the collection key there.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Web.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;

internal class CreateDatabasePoolsForCollections : CreateDatabasePools {
    private readonly IContext _context;
    private readonly IStorageSelectionService _storageSelectionService;

    /// <summary>
    /// A FixedContext leaves _context null, which makes Run return false. A context with a base
    /// context is rejected, so only the root site can run this.
    /// </summary>
    public CreateDatabasePoolsForCollections(IContext context, OperationSetting settings) : base(context) {
        if (context is FixedContext) {
            _context = null;
            return;
        }
        if (context.BaseContext != null) {
            throw new ArgumentException("The converter CreateDatabasePoolsForCollections can only be called for the _sysadmin site!");
        }
        _context = context;
        _storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>(null);
    }

    public override bool Run(IStorage storage, ConverterOptions options) {
        if (_context == null) {
            return false;
        }
        // Only run when using database pools
        var evvitorWebDbMode = WebConfigurationManager.AppSettings["EVVITOR_WEB_DB_MODE"] ?? @"Pool";
        if (!evvitorWebDbMode.Equals(@"Pool", StringComparison.OrdinalIgnoreCase)) {
            return false;
        }
        // Only collections that are already created are converted.
        var collections = StorageCollectionMetaData.Get(_context).Where(c => c.IsCreated);
        // The default "Multiple" sets neither flag below and takes the per-collection database
        // path with tenant name "Default".
        var evvitorWebDbModeToConvert = WebConfigurationManager.AppSettings["EVVITOR_WEB_DB_MODE_TO_CONVERT"] ?? @"Multiple";
        var isSinglePool = evvitorWebDbModeToConvert.Equals(@"Single", StringComparison.OrdinalIgnoreCase);
        var isPerCollectionPool = evvitorWebDbModeToConvert.Equals(@"PerCollection", StringComparison.OrdinalIgnoreCase);
        if (isSinglePool) {
            foreach (var collection in collections) {
                // Every collection is pointed at the default pool item.
                collection.Item.SetAttributeValue(POOL_RELATION_ATTRIBUTE, DEFAULT_POOL_ORIGIN_KEY);
                // Without a key override the lookup key is the collection id, so a storage still
                // open under the old tenant name is closed before the rename.
                if (_storageSelectionService.TryGetStorageCollection(new KeyOverrideStorageCollectionMetaData(collection), out var existingStorage)) {
                    existingStorage.Close(false);
                }
                // Renames the tenant from the collection id to the collection key in the default
                // pool's database.
                RenameTenant(collection.Key, collection.Id);
            }
            return collections.IsNotEmpty();
        }
        foreach (var collection in collections) {
            CreateAndUseSelectionPool(collection, isPerCollectionPool);
        }
        return collections.IsNotEmpty();
    }

    private void CreateAndUseSelectionPool(StorageCollectionMetaData collection, bool isPerCollection) {
        // Example: Database "Evv" with collection id "42" gives "Evv_42". The system form is used
        // for the rename, and the plain form is stored on the pool item.
        var parts = CommonUtility.ParseConnectionString(ConnectionString);
        parts["Database"] = $"{parts["Database"]}_{collection.Id}";
        var systemConnectionString = CommonUtility.BuildSystemConnectionString(parts);
        var connectionString = CommonUtility.BuildConnectionString(parts);
        // The pool is named after the collection, with the name resolved per culture.
        var poolItem = GetOrCreatePoolItem(connectionString, c => collection.Item.GetAttributeValue<string>("AT_NAME", c));
        collection.Item.SetAttributeValue(POOL_RELATION_ATTRIBUTE, poolItem.OriginKey);
        // The open storage is looked up under the tenant name that is about to be renamed,
        // "_Default" or "Default", and closed first.
        if (_storageSelectionService.TryGetStorageCollection(new KeyOverrideStorageCollectionMetaData(collection, isPerCollection ? "_Default" : "Default"), out var existingStorage)) {
            existingStorage.Close(false);
        }
        // The rename runs inside the collection's own database, turning the fixed tenant name into
        // the collection key.
        RenameTenant(collection.Key, isPerCollection ? "_Default" : "Default", systemConnectionString);
    }

    private class KeyOverrideStorageCollectionMetaData : StorageCollectionMetaData {
        public KeyOverrideStorageCollectionMetaData(StorageCollectionMetaData metaData, string key = null) : base(metaData.Context, metaData.Item) {
            _key = key;
        }

        private readonly string _key;

        /// <summary>
        /// Falls back to the collection id when no override key was given.
        /// </summary>
        public override string Key => _key ?? @Id;
    }
}

internal abstract class CreateDatabasePools : CustomStorageOperationBase {
    protected const string DATABASE_POOL_ITEM_TYPE_STRING = "OTX_EVVITOR_DATABASE_POOL";
    /// <summary>
    /// Origin key of the default pool item; its connection string is the base for all derived
    /// connection strings.
    /// </summary>
    protected const string DEFAULT_POOL_ORIGIN_KEY = "E5E85FED-BD69-49DF-ADC0-3CA4DAED5305";
    protected const string POOL_RELATION_ATTRIBUTE = "ATX_POOL";
    private const string DATABASE_POOL_CONNECTION_STRING_ATTRIBUTE = "ATX_CONNECTION_STRING";
    private readonly IItemType _databasePoolItemType;
    private readonly Dictionary<string, IItem> _existingPools;

    protected CreateDatabasePools(IContext context) {
        Context = context;
        // Fails at construction when the method lacks the pool item type, before any storage is
        // touched.
        if (!Context.Method.ItemTypes.TryGetValue(DATABASE_POOL_ITEM_TYPE_STRING, out _databasePoolItemType)) {
            throw new ArgumentException("The converter CreateDatabasePools need the item type OTX_EVVITOR_DATABASE_POOL in the contexts method!");
        }
        var defaultItem = Context.Storage.LoadByOriginKey<IItem>(DEFAULT_POOL_ORIGIN_KEY);
        ConnectionString = defaultItem.GetAttributeValue<string>(DATABASE_POOL_CONNECTION_STRING_ATTRIBUTE, CultureInfo.InvariantCulture);
        // Pools are grouped by connection string, and only the first item per string is kept;
        // pools without a string share the empty key.
        _existingPools = Context.Storage.FindEntities<IItem>(null, DATABASE_POOL_ITEM_TYPE_STRING.YieldThis(), null, null, null, null, PermissionType.OpenElement).ToLookup(p => p.GetAttributeValue<string>(DATABASE_POOL_CONNECTION_STRING_ATTRIBUTE, string.Empty, CultureInfo.InvariantCulture)).ToDictionary(g => g.Key, g => g.FirstOrDefault());
    }

    protected string ConnectionString { get; }
    protected IContext Context { get; }

    protected static SqlConnection GetConnection(string connectionString) {
        var connection = new SqlConnection(connectionString);
        // The connection is opened before the handler is attached; only info messages that carry
        // errors are written to the system event log.
        connection.Open();
        connection.InfoMessage += (sender, e) => {
            if (e.Errors.Count > 0) {
                ExternalServices.SystemEventLog.LogError(0, e.Message);
            }
        };
        return connection;
    }

    protected IItem GetOrCreatePoolItem(string connectionString, Func<CultureInfo, object> nameProvider) {
        // Pools are reused per connection string. A new one is created, stored, marked with a
        // create status and kept in _existingPools, so repeated calls in one run reuse it.
        return _existingPools.GetOrAdd(connectionString, _ => {
            var newPoolItem = Context.Storage.CreateTransientItem(_databasePoolItemType.DefaultKind).EnsureOriginKey();
            newPoolItem.Type = DATABASE_POOL_ITEM_TYPE_STRING;
            newPoolItem.SetAttributeValue(DATABASE_POOL_CONNECTION_STRING_ATTRIBUTE, connectionString);
            newPoolItem.SetAttributeValue("AT_NAME", nameProvider);
            Context.Storage.StoreWithDependencies(newPoolItem);
            newPoolItem.SetAttributeValue("ATX_POOL_STATUS", "AVTX_CREATE");
            return newPoolItem;
        });
    }


    protected void RenameTenant(string newName, string oldName, string connectionString = null) {
        var oldTenant = oldName;
        var newTenant = newName;
        // Without an explicit connection string, the rename targets the default pool's database
        // through its system connection string.
        var usedConnectionString = connectionString ?? CommonUtility.BuildSystemConnectionString(CommonUtility.ParseConnectionString(ConnectionString));
        using (var connection = GetConnection(usedConnectionString)) {
            // CommandTimeout is in seconds.
            using var command = new SqlCommand("evvitor.RenameTenant", connection) {
                CommandTimeout = 18000,
                CommandType = System.Data.CommandType.StoredProcedure
            };
            command.Parameters.AddWithValue("@oldTenant", oldTenant);
            command.Parameters.AddWithValue("@newTenant", newTenant);
            command.ExecuteNonQuery();
        }
    }
}
