/*
 * Fills ATX_BASE_URL on storage-collection items and storage items that lack it, using the value
 * that ApplicationLayerStorageUtility.GetStorageBaseUrl derives from a proxy of each item.
 * Collections are processed before storages. Both lists are read in full before any attribute is
 * set. The first item whose URL cannot be derived ends the run with false, and items already
 * updated keep their new value. True means every item now has a base URL.
 */
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;


namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class SetStorageBaseUrl : CustomStorageOperationBase
    {
        private readonly IContext _context;
        public SetStorageBaseUrl(IContext context, OperationSetting settings)
        {
            _context = context;
        }

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            var storageCollections = storage.FindEntities<IItem>(
                permissionType: PermissionType.OpenElement,
                typeStringFilter: StorageUtility.YieldThis("OTX_STORAGE_COLLECTION")).ToList();

            var storageInstances = storage.FindEntities<IItem>(
                permissionType: PermissionType.OpenElement,
                typeStringFilter: StorageUtility.YieldThis("OTX_STORAGE")).ToList();

            foreach (var sc in storageCollections)
            {
                ProxyBase proxySc = ProxyBase.Get(_context, sc, null);
                string baseUrlSc = sc.GetAttributeValue<string>("ATX_BASE_URL", CultureInfo.InvariantCulture);
                // A null, empty or whitespace-only value counts as missing. An existing URL is
                // never overwritten.
                if (string.IsNullOrWhiteSpace(baseUrlSc))
                {
                    string storageBaseUrlSc = ApplicationLayerStorageUtility.GetStorageBaseUrl(proxySc);
                    if (string.IsNullOrWhiteSpace(storageBaseUrlSc))
                    {
                        return false;
                    }

                    sc.SetAttributeValue("ATX_BASE_URL", storageBaseUrlSc);
                }
            }

            foreach (var si in storageInstances)
            {
                // The proxy is needed because GetStorageBaseUrl works on ProxyBase rather than on
                // the raw item.
                ProxyBase proxySi = ProxyBase.Get(_context, si, null);

                string baseUrlSi = si.GetAttributeValue<string>("ATX_BASE_URL", CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(baseUrlSi))
                {
                    string storageBaseUrlSi = ApplicationLayerStorageUtility.GetStorageBaseUrl(proxySi);
                    if (string.IsNullOrWhiteSpace(storageBaseUrlSi))
                    {
                        return false;
                    }

                    si.SetAttributeValue("ATX_BASE_URL", storageBaseUrlSi);
                }
            }

            return true;
        }
    }
}
