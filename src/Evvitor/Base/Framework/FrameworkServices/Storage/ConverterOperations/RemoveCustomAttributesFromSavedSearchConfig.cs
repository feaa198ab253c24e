/*
 * Removes every ordered index attribute whose key starts with "ATX_CUSTOM_", ignoring case, from
 * the search configuration held in application-layer storage. It then writes the configuration
 * back and returns true only when something was removed.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using System.Linq;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using static Evvitor.LinqUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class RemoveCustomAttributesFromSavedSearchConfig : CustomStorageOperationBase
	{
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var searchConfig = storage.GetFromApplicationLayerStorage(als =>
			{
				return als.Context.Configuration.Search;
			});

			// ToList takes a snapshot, so the loop below can remove entries from
			// OrderedIndexAttributes without changing the collection it is enumerating.
			var indexAttributesWithCustomKey = searchConfig.OrderedIndexAttributes.Where(x => x.Key.StartsWith("ATX_CUSTOM_", System.StringComparison.OrdinalIgnoreCase)).ToList();

			// Returning false here skips SetObject, so storage is only written when at least one
			// attribute matched.
			if (indexAttributesWithCustomKey.IsEmpty())
			{
				return false;
			}

			foreach (var attr in indexAttributesWithCustomKey)
			{
				searchConfig.OrderedIndexAttributes.Remove(attr);
			}

			storage.SetObject(searchConfig);

			return true;
		}
	}
}
