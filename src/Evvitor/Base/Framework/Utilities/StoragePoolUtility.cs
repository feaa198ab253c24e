/*
 * Finds the storage pool items that a context may use and wraps each one as a proxy. A system
 * administration context queries all pool items of the known pool types whose status is created. A
 * storage collection context uses its selectable pool keys, or falls back to that query when there
 * are none. GetStoragePoolsAuto picks between the two according to the context's type, and every
 * path returns an empty sequence when no suitable context is available.
 */
namespace Evvitor.Base.Framework.Utilities
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.Framework.Services.ContextService;

    #endregion

    public static class StoragePoolUtility
    {
        #region Public Methods and Operators

        public static IEnumerable<ProxyBase> GetStoragePools(this ISysAdminContext sysAdminContext)
        {
            if (sysAdminContext == null) return Enumerable.Empty<ProxyBase>();

            // The base database pool type is always included, and the Azure pool type is added
            // only when the AzurePoolsFeature is activated.
            var poolKeys = new HashSet<string>
              {
                  "OTX_EVVITOR_DATABASE_POOL",
              };
            if (sysAdminContext.ActivatedFeatures.Contains("AzurePoolsFeature"))
            {
                poolKeys.Add("OTX_AZURE_DATABASE_POOL");
            }

            // Matches pool items of those types whose ATX_POOL_STATUS equals AVTX_CREATED, uses
            // the invariant culture and PermissionType.None, and wraps each result with
            // ProxyBase.Get.
            return sysAdminContext.Storage
                .UseFindArgs()
                .AppendEntityType<IItem>()
                .WithTypeStrings(poolKeys)
                .Filter(
                    new ViewAttributeFilter(
                        "ATX_POOL_STATUS",
                        "AVTX_CREATED",
                        ViewAttributeFilter.ViewAttributeFilterOperator.Equals))
                .WithCulture(CultureInfo.InvariantCulture)
                .WithPermissionType(PermissionType.None)
                .Execute()
                .Select(x => ProxyBase.Get(sysAdminContext, x));
        }

        public static IEnumerable<ProxyBase> GetStoragePools(this IStorageCollectionContext storageCollectionContext)
        {
            // The base context must be a system administration context, because its Storage is
            // used for all loads below.
            if (!(storageCollectionContext?.BaseContext is ISysAdminContext sysAdminContext)) return Enumerable.Empty<ProxyBase>();

            if (storageCollectionContext.StorageCollectionMetaData.SelectablePoolKeys.IsEmpty())
            {
                return GetStoragePools(sysAdminContext);
            }

            // Each key is loaded by origin key and keys that find no item are dropped. The status
            // filter and the feature check of the other overload do not apply on this path.
            return storageCollectionContext.StorageCollectionMetaData.SelectablePoolKeys
                .Select(x => StorageUtility.LoadByOriginKey<IItem>(sysAdminContext.Storage, x))
                .ExcludeNullValues()
                .Select(x => ProxyBase.Get(sysAdminContext, x));
        }

        public static IEnumerable<ProxyBase> GetStoragePoolsAuto(this IContext context)
        {
            // The system administration check comes first, so a context that implements both
            // interfaces takes this path.
            if (context is ISysAdminContext sysAdminContext) return GetStoragePools(sysAdminContext);

            if (context is IStorageCollectionContext storageCollectionContext) return GetStoragePools(storageCollectionContext);

            return Enumerable.Empty<ProxyBase>();
        }

        #endregion
    }
}
