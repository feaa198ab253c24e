/*
 * Records on each database pool which created storages use it. Run does nothing and returns false
 * unless the constructor got a context with the StoragePoolsEnabled filter that is not a
 * FixedContext. For every OTX_STORAGE or OTX_STORAGE_COLLECTION item flagged as created, it loads
 * the pool named by ATX_POOL through the system-administration context's storage. It then writes
 * into a per-storage attribute on that pool a JSON context token holding the storage's proxy and,
 * when the context is a storage collection context, a secondary proxy.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
   public class SetStorageInfoToDatabasePools : CustomStorageOperationBase
   {
      private readonly IContext _context;
      /// <summary>
      /// Falls back to the context itself when it has no BaseContext. Pools are loaded through this
      /// context's storage.
      /// </summary>
      private readonly IContext _sysAdminContext;

      public SetStorageInfoToDatabasePools(IContext context, OperationSetting settings)
      {
         // within the FixedContext the DataProvider may not be available, so we have to skip it
         if (context is FixedContext || !context.GetFilters(null).Contains("StoragePoolsEnabled"))
         {
            // Both fields stay null here, which makes Run return false without touching storage.
            return;
         }

         _context              = context;
         _sysAdminContext      = context.BaseContext ?? context;
      }

      /// <summary>
      /// Set related info to storage pool entity.
      /// </summary>

      public override
      bool Run(IStorage storage, ConverterOptions options)
      {
         if (_context is not { } || _sysAdminContext is not { })
         {
            return false;
         }

         IEnumerable<IItem> storages = storage.FindEntities<IItem>(typeStringFilter: "OTX_STORAGE".Yield("OTX_STORAGE_COLLECTION"));

         foreach (IItem virtualStorage in storages.Where(i => i.GetAttributeValue<bool>("ATX_STORAGE_CREATED", CultureInfo.InvariantCulture)))
         {
            // A missing ATX_POOL value or an unknown origin key yields no pool, and that storage
            // is skipped.
            IItem poolAsEntity = _sysAdminContext.Storage.LoadByOriginKey<IItem>(virtualStorage.GetAttributeValue<string>("ATX_POOL", CultureInfo.InvariantCulture));

            if (poolAsEntity is not null)
            {
               Facet                     storageFacet        = _context.Rules.DetermineFacet(virtualStorage);
               ProxyBase                 storageProxy        = ProxyBase.Get(_context, virtualStorage);
               // Set only when the context is an IStorageCollectionContext; otherwise the
               // secondary object and proxy are null as well.
               StorageCollectionMetaData poolSecondaryInfo   = (_context as IStorageCollectionContext)?.StorageCollectionMetaData;
               IEntity                   pooLSecondaryObject = poolSecondaryInfo is { } ? poolSecondaryInfo.Context.Storage.LoadByOriginKey<IEntity>(poolSecondaryInfo.Key) : null;
               ProxyBase                 secondaryProxy      = poolSecondaryInfo is { } ? ProxyBase.Get(poolSecondaryInfo.Context, pooLSecondaryObject) : null;
               // The attribute name written below ends in the storage's origin key, so storage K
               // writes application/x-attribute.used-by-storage-K. Each storage using a pool gets
               // its own entry, and a rerun overwrites that same entry.
               ContextToken              contextToken        = ContextToken.CreateContextToken(storageFacet,
                                                                                               _context);

               // register the storage (containing the pool) for to prevent deleting the pool while the storage exists
               poolAsEntity.SetAttributeValue("application/x-attribute.used-by-storage-" + virtualStorage.OriginKey,
                                              ProxyBaseJsonSerializer.ToJson(contextToken,
                                                                             storageProxy.Yield(secondaryProxy),
                                                                             null,
                                                                             null,
                                                                             false,
                                                                             false,
                                                                             false,
                                                                             false,
                                                                             false,
                                                                             false,
                                                                             true,
                                                                             true,
                                                                             true,
                                                                             true));
            }
         }

         // Returns true whether or not any pool was found.
         return true;
      }
   }
}
