/*
 * A storage context bound to one storage collection. Its id, key, name, and URL parts all come
 * from that collection's metadata. Open obtains the storage from the selection service only while
 * no storage is set, so it succeeds at most once per instance. The other members build web URLs
 * for the collection or resolve the storage context of a tenant through the web application
 * registry.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.WebUtilities
{
    public class StorageCollectionContext : StorageContext, IStorageCollectionContext
    {
        /// <summary>
        /// The base context is the metadata's context when it is a StorageContext, and null
        /// otherwise.
        /// </summary>
        internal StorageCollectionContext(IStorageProvider provider, StorageCollectionMetaData storageCollectionInfo)
            : base(provider, storageCollectionInfo.Context as StorageContext)
        {
            StorageCollectionMetaData = storageCollectionInfo;
        }

        /// <inheritdoc/>
        public override string Id => StorageCollectionMetaData.Key;
        
        /// <inheritdoc/>
        public override string Key => StorageCollectionMetaData.Key;

        /// <inheritdoc/>
        public override string Name => StorageCollectionMetaData?.Name ?? Id;

        /// <summary>
        /// Returns the ID of the currently selected <see cref="StorageCollection"/>.
        /// </summary>
        public string StorageCollectionId => StorageCollectionMetaData?.Id;

        public StorageCollectionMetaData StorageCollectionMetaData { get; }

        /// <inheritdoc/>
        public override string EvvitorWebViewMode
        {
            get
            {
                // The current role lower-cased, for example "viewer", which becomes the view-mode
                // segment of generated URLs.
                return WebApplication.CurrentRole.ToString().ToLower();
            }
        }

        /// <inheritdoc/>
        protected override string CollectionIdUrlPart
        {
            get
            {
                return this.StorageCollectionMetaData.Id;
            }
        }

        /// <inheritdoc/>
        protected override string StorageIdUrlPart
        {
            get
            {
                // A fixed segment, so every storage collection context shares the same storage
                // part in its URLs.
                return "_admin";
            }
        }

        /// <inheritdoc/>
        public IStorageContext GetStorageContext(string tenant)
        {
            // Get context
            return WebApplication.GetWebApplication(this, tenant)?.StorageContext as IStorageContext;
        }

        public IStorageContext GetStorageContext(IEntity tenantEntity)
        {
            // Only entities whose type is OTX_STORAGE (compared case-insensitively) with a
            // non-blank AT_ID are used as tenants. Anything else yields null.
            if (tenantEntity != null && "OTX_STORAGE".Equals(tenantEntity.Type, System.StringComparison.InvariantCultureIgnoreCase))
            {
                var id = tenantEntity.GetAttributeValue<string>("AT_ID");

                if (!string.IsNullOrWhiteSpace(id))
                {
                    return GetStorageContext(id);
                }
            }

            return null;
        }

        /// <inheritdoc/>
        public override bool Open()
        {
            var selectionService = ServiceLocator.Current.GetService<IStorageSelectionService>();

            // Returns false once Storage is already set or the lookup fails. The storage found is
            // wrapped for this context before being stored.
            if (Storage == null && selectionService.TryGetStorageCollection(StorageCollectionMetaData, out var storageProvider, out var storage))
            {
                Storage = storage.EnableApplicationLayerStorage(this);

                return true;
            }

            return false;
        }

        /// <inheritdoc/>
        public override string EvvitorWebFileProtocolDownloadUrl(ContextToken evvitorWebViewModeToken = null)
        {
            string role = EvvitorWebViewMode;
            if (evvitorWebViewModeToken != null)
            {
                // A token overrides the current role: any role above Viewer becomes "editor" and
                // anything else becomes "viewer".
                role = evvitorWebViewModeToken.Role > Role.Viewer ? "editor" : "viewer";
            }

            // The doubled braces keep {locator} and {protocol} as literal placeholders in the
            // returned template.
            return $"{EvvitorWebAppUrl.TrimEnd('/')}/{role}/{Evvitor.Base.Framework.FrameworkServices.ExternalServices.GetDataCulture().LCID}/BasePlugin/File/GetFile/{{locator}}.{{protocol}}";
        }
    }
}
