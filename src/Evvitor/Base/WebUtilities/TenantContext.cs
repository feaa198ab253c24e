/*
 * Represents one tenant storage inside a storage collection, identified by the collection and
 * storage metadata it is built from. The constructor is private, so CreateAndOpen is the way to
 * build one: it wraps an optional storage. Then, in a delegate passed to
 * ThreadManager.RunInNewThread, it registers a context service fixed to this context with the
 * Administrator role and opens the context if it is still closed. Open resolves the tenant storage
 * through IStorageSelectionService, and identity and URL parts come from the two metadata objects.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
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
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.WebUtilities {
	public class TenantContext : StorageContext, IStorageContext {
		private readonly StorageMetaData _storageInfo;

		private TenantContext(StorageContext baseContext, StorageCollectionMetaData storageCollectionInfo, StorageMetaData storageInfo, IStorage tenantStorage = null)
            : base(baseContext) {
            // Storage info is required, but the collection metadata may be null, in which case
            // Open never attaches storage.
            if (storageInfo == null) {
                throw new ParameterException("storageInfo");
            }
            StorageCollectionMetaData = storageCollectionInfo;
            _storageInfo = storageInfo;
            Storage = tenantStorage.EnableApplicationLayerStorage(this);
        }

        public Role CurrentRole {
            get {
                // The role of the current request's route.
                return WebApplication.CurrentRole;
            }
        }

        public IUser CurrentUserEntity {
            get {
                return Storage.CurrentUserEntity;
            }
        }

        public string CurrentUserName {
            get {
                return Storage.CurrentUserName;
            }
        }

        public override string Id {
            get {
				// Example: collection key c1 and storage key s7 give the id c1_s7.
				return StorageCollectionMetaData.Key + "_" + StorageMetaData.Key;
            }
        }

        public override string Key {
            get {
                return StorageMetaData.Key;
            }
        }

        public override string Name {
            get {
                return _storageInfo?.Name ?? Id;
            }
        }

        public string StorageCollectionId {
            get {
                return StorageCollectionMetaData?.Id;
            }
        }

        public StorageCollectionMetaData StorageCollectionMetaData { get; }

        public string StorageId {
            get {
                return _storageInfo?.Id;
            }
        }

        public StorageMetaData StorageMetaData {
            get {
                return _storageInfo;
            }
        }

        public override string EvvitorWebViewMode {
            get {
                // Follows the current request's role, not a role stored with the tenant.
                return WebApplication.CurrentRole.ToString().ToLower();
            }
        }

        protected override string CollectionIdUrlPart {
            get {
                return StorageCollectionMetaData.Id;
            }
        }

        protected override string StorageIdUrlPart {
            get {
                return _storageInfo.Id;
            }
        }

        public override bool Open() {
            var storageSelectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();
            // Opens only when no storage is attached yet and all three inputs exist; it returns
            // true only when it attached a storage, so an already open context yields false.
            if (Storage == null && storageSelectionService != null && StorageCollectionMetaData != null && _storageInfo != null ) {
				if( storageSelectionService.TryGetStorage(StorageCollectionMetaData, _storageInfo, out var _, out var storage ) )
				{
					Storage = storage.EnableApplicationLayerStorage(this);
                	return true;
				}
            }
            return false;
        }
        
		public override string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null)
		{
			var localizedEvvitorPath = EvvitorWebAppUrl;
			var viewMode = EvvitorWebViewMode;
			if( evvitorWebViewModeToken != null )
				viewMode = evvitorWebViewModeToken.Role <= Role.Viewer ? "viewer" : "editor";

			return
				string.Format(
					"{0}/{1}/{2}/BasePlugin/File/GetFile/{{locator}}.{{protocol}}.html",
					localizedEvvitorPath.TrimEnd('/'),
					viewMode,
					ExternalServices.GetDataCulture().LCID );
		}
		
		public override bool? TryApplyTemplate(IEvvitorConfigurationTemplate template = null, LoadTemplateContentOptions options = null) {
            if (template == null) {
                // Without an explicit template, the tenant's own storage metadata serves as the
                // template.
                template = StorageMetaData;
            }
            return base.TryApplyTemplate(template, options);
        }

        internal static TenantContext CreateAndOpen(
			StorageContext baseContext, 
			StorageCollectionMetaData storageCollectionInfo, 
			StorageMetaData storageInfo, 
			IStorage tenantStorage = null
		) {
            var context = new TenantContext(baseContext, storageCollectionInfo, storageInfo, tenantStorage);
            ThreadManager.RunInNewThread(() => {
                // The context service registered here reports this context with the Administrator
                // role, and it is registered before Open is called.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(context, () => Role.Administrator), null);
                if (context.IsClosed) {
                    context.Open();
                }
            });
            // Returned whether or not Open succeeded; a failed open leaves the context closed with
            // no error raised here.
            return context;
        }
    }
}
