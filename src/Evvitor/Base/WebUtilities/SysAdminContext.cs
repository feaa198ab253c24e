/*
 * Represents the system administration storage context, which opens the sysadmin storage and hands
 * out contexts for the storage collections beneath it. Collection contexts are resolved through
 * the registered IStorageSelectionService. Both lookup overloads cache them per collection id in
 * one shared dictionary, so a context built by one overload is returned by the other. MaintainPool
 * walks the created collections and their tenant storages through that cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.WebUtilities {
	public class SysAdminContext : StorageContext, ISysAdminContext {
		public const string INSTANCE_ID = "InstanceId";

		private readonly Dictionary<string, IStorageCollectionContext> _storageCollectionContexts = new Dictionary<string, IStorageCollectionContext>();

        public override string Id {
            get {
                return "SysAdminContext";
            }
        }

        public override string Key {
            get {
                // Read from the opened storage on each access, so Storage must already be set by
                // Open or SetStorage.
                return Storage.GetObject<string>(INSTANCE_ID);
            }
        }

        public override string EvvitorWebViewMode {
            get {
                return WebApplication.SysAdminApplication.ToString().ToLower();
            }
        }

        protected override string CollectionIdUrlPart {
            get {
                return "_sysadmin";
            }
        }

        protected override string StorageIdUrlPart {
            get {
                return "_admin";
            }
        }

		public IStorageCollectionContext GetStorageCollectionContext(IEntity entity)
		{
			// Any entity that is not an IItem, including null, is rejected with an
			// ArgumentException.
			var item = entity as IItem;
			if (item == null)
				throw new ArgumentException(nameof(entity));

			var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
			if (storageSelectionService == null)
				throw new InvalidOperationException("There was no IStorageSelectionService registered.");

			var storageCollectionId = item.GetAttributeValue<string>( "AT_ID", CultureInfo.InvariantCulture );
			var storageCollectionInfo = StorageCollectionMetaData.Get( this, storageCollectionId );

			// The collection is resolved before the cache is consulted, so every call fails for an
			// id the selection service cannot resolve, even if a context for it is already cached.
			if( !storageSelectionService.TryGetStorageCollection( storageCollectionInfo, out IStorage storageCollection ))
				throw new InvalidOperationException($"The requested storage collection with id {storageCollectionId} was not found in storage collection {Id}.");

			var storageCollectionUrl = entity.GetAttributeValue<string>( "ATX_BASE_URL", CultureInfo.InvariantCulture );

			// Cached by collection id; the first caller's URL wins, and later calls with a
			// different ATX_BASE_URL reuse the earlier context. Access to the dictionary is locked.
			lock( _storageCollectionContexts ) return _storageCollectionContexts.GetOrAdd( storageCollectionId, _=>
			{
				// The template is applied and the context compiled inside the factory, so contexts
				// enter the cache already compiled.
				var context = new FixedCollectionContext( storageCollectionInfo, storageCollection, this, true, storageCollectionUrl );

				context.TryApplyTemplate();
				context.Compile();

				return context;
			} );
		}

		public IStorageCollectionContext GetStorageCollectionContext(string id) {
            if (string.IsNullOrWhiteSpace(id)) {
                throw new ParameterException("id", "GetStorageCollectionContext");
            }
            var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
            if (storageSelectionService == null) {
                throw new InvalidOperationException("There was no IStorageSelectionService registered.");
            }

			var storageCollectionMetaData = StorageCollectionMetaData.Get(this, id);
			if (!storageSelectionService.TryGetStorageCollection(storageCollectionMetaData, out IStorage storageCollection)) {
				throw new InvalidOperationException($"The requested storage collection with id {id} was not found in storage collection {Id}.");
			}

			// Shares the cache with the entity overload; a context created here is built without a
			// base URL argument, and a later entity call for the same id reuses it.
			lock( _storageCollectionContexts ) return _storageCollectionContexts.GetOrAdd( id, _=>
			{
				var context = new FixedCollectionContext(storageCollectionMetaData, storageCollection, this, true);

				context.TryApplyTemplate();
				context.Compile();

				return context;
			} );
		}

		public bool MaintainPool(IItem pool) {
			if (pool == null) {
				throw new ParameterException("pool", "MaintainPool");
			}

			try {
				// Every created storage collection and tenant storage whose database lives in the
				// pool gets its database maintained.
				foreach (var storageCollection in StorageCollectionMetaData.Get(this).Where(c => c.IsCreated)) {
					// Each created collection's context is fetched, and cached, even when only its
					// tenants belong to the pool, because tenant storages are listed through it.
					var storageCollectionContext = GetStorageCollectionContext(storageCollection.Id);
					if (pool.OriginKey == storageCollection.PoolKey) {
						storageCollectionContext.Storage.Maintain();
					}

					foreach (var storage in StorageMetaData.Get(storageCollectionContext).Where(s => s.IsCreated && pool.OriginKey == s.PoolKey)) {
						storageCollectionContext.GetStorageContext(storage.Id).Storage.Maintain();
					}
				}
			}
			catch (Exception e) {
				// The first failure stops the walk; storages already maintained stay maintained
				// and the caller sees only false.
				e.LogException();
				return false;
			}

			return true;
		}

		public bool UpdateExternalSystem(IItem item) {
			return ExternalSystemUtility.UpdateExternalSystem(this, item);
		}

        public override bool Open() {
            var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
			// Opens only once: with storage already set, or when no sysadmin storage is found, it
			// returns false and changes nothing.
			if( Storage == null && storageSelectionService.TryGetSysAdmin( out var _, out var sysadminStorage ) ) {
				Storage = sysadminStorage.EnableApplicationLayerStorage(this);
                return true;   
            }
            return false;
        }

        public void SetStorage(IStorage storage) {
            // Replaces any existing storage without the Open checks, wrapping it in the
            // application layer for this context.
            Storage = storage.EnableApplicationLayerStorage(this);
        }

        public override string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null) {
            var localizedEvvitorPath = EvvitorWebAppUrl;
            var viewMode = EvvitorWebViewMode;
			if( evvitorWebViewModeToken != null )
				viewMode = evvitorWebViewModeToken.Role <= Role.Viewer ? "viewer" : "editor";

            return
                string.Format(
                    "{0}/{1}/{2}/BasePlugin/File/GetFile/{{locator}}.{{protocol}}.html",
                    localizedEvvitorPath.TrimEnd('/'),
                    viewMode,
                    ExternalServices.GetDataCulture().LCID);
        }
    }
}
