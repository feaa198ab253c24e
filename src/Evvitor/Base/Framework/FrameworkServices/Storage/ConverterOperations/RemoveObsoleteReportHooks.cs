/*
 * Cleans up the report hook items that belong to one tenant storage. If the storage has no report
 * pool, or the pool's key loads nothing of type OTX_ODS_REPORT_POOL, all of the tenant's hooks are
 * deleted. Otherwise the hooks are grouped by external-system key and event type, and only
 * duplicates are removed. The return value is true when at least one hook was deleted.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Hooks;
using Evvitor.Base.Framework.Storage.StorageCreation;
using System.Globalization;
using System.Linq;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class RemoveObsoleteReportHooks : CustomStorageOperationBase
	{
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			// Each context level must have its expected type: a storage context inside a storage
			// collection context inside a sys-admin context. If any level differs, the operation
			// does nothing and returns false.
			if (!(storage is ApplicationLayerStorage applicationLayerStorage) || !(applicationLayerStorage.Context is IStorageContext storageContext) || !(storageContext.BaseContext is IStorageCollectionContext storageCollectionLevel) || !(storageContext.BaseContext.BaseContext is ISysAdminContext internalContext))
			{
				return false;
			}

			// The report pool key is read from this storage's metadata item, which is looked up
			// through the collection-level context.
			var reportPool = StorageUtility.GetAttributeValue<string>(StorageMetaData.Get(storageCollectionLevel, storageContext.StorageId).Item, "ATX_ODS_REPORT_POOL", CultureInfo.InvariantCulture);

			var hasReportPool = !string.IsNullOrWhiteSpace(reportPool);

			var loadedPoolObject = internalContext.Storage.LoadByOriginKey<IItem>(reportPool);

			// If the key loads nothing, the null-conditional gives null, and the pool counts as
			// unavailable.
			var isReportPoolAvailable = loadedPoolObject?.Type == "OTX_ODS_REPORT_POOL";

			// Selects OTX_REPORT_HOOK items whose tenant key equals this storage's metadata key,
			// so hooks of other tenants are left alone.
			var viewQuery = new EntityViewQuery(null, entityTypeFilter: typeof(IItem).YieldThis(), typeStringFilter: new []{"OTX_REPORT_HOOK"},attributeFilter: new ViewAttributeFilter("application/x-attribute.tenant-key", storageContext.StorageMetaData.Key, ViewAttributeFilter.ViewAttributeFilterOperator.Equals));

			if (!storageContext.Storage.Execute(viewQuery))
			{
				return false;
			}

			if (!hasReportPool || !isReportPoolAvailable)
			{
				var result = false;
				
				foreach (var i in viewQuery.SearchResult.OfType<IItem>())
				{
					ReportHook.Delete(i);
					result = true;
				}

				return result;
			}

			// For example, with reportPool "P" and hooks A(P,T), B(P,T) and C(Q,T), the group
			// "P||T" keeps A and deletes B. The group "Q||T" deletes C. Order within a group
			// follows the search result order.
			var itemGroups = viewQuery.SearchResult.OfType<IItem>().Select(i => new { ExtSysKey = i.GetAttributeValue<string>("application/x-attribute.external-system-key", CultureInfo.InvariantCulture), HookType = i.GetAttributeValue<string>("ATX_HOOK_EVENT_TYPE", CultureInfo.InvariantCulture), Url = i.GetAttributeValue<string>("ATX_REQUEST_URL", CultureInfo.InvariantCulture), Item = i }).ToLookup(i => i.ExtSysKey + "||" + i.HookType);

			{
				var result = false;

				foreach (var itemGroup in itemGroups)
				{
					// A group whose external-system key equals the report pool skips its first
					// hook. Every hook in any other group is deleted.
					var keepOne = itemGroup.First().ExtSysKey != reportPool;
					
					foreach (var item in itemGroup.Skip(keepOne ? 0 : 1).Select(i=>i.Item))
					{
						ReportHook.Delete(item);
						result = true;
					}
				}

				return result;
			}
		}
	}
}
