using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.External;
using Evvitor.Base.Framework.Storage.StorageCreation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	/// <summary>
	/// Links storages with the external systems of the system administration. A storage's item
	/// (see <see cref="StorageMetaData"/>) lists the origin keys of its external system items under
	/// the configuration attribute of each kind of system; the system items live in the system
	/// administration storage, and the <see cref="IExternalSystem"/> whose configuration item type is
	/// the item's type links, unlinks and updates them.
	/// </summary>
	public static class ExternalSystemUtility
	{
		/// <summary>
		/// The storages, in all storage collections, whose item lists the external system under the
		/// system's configuration attribute.
		/// </summary>
		public static IEnumerable<IStorageContext> GetAllConnectedStorageContexts(IExternalSystem system, IItem externalSystem)
		{
			var sysAdminContext = ServiceLocator.Current.GetService<IContextService>()?.SysAdminContext;
			if (system == null || externalSystem == null || sysAdminContext == null)
			{
				yield break;
			}

			foreach (var collection in StorageCollectionMetaData.Get(sysAdminContext))
			{
				var collectionItem = collection.Item;
				var collectionContext = collectionItem == null ? null : sysAdminContext.GetStorageCollectionContext(collectionItem);
				if (collectionContext == null)
				{
					continue;
				}

				foreach (var storage in StorageMetaData.Get(collectionContext))
				{
					var storageItem = storage.Item;
					if (storageItem == null || !storageItem.GetOriginKeys(system.ConfigurationAttributeType, CultureInfo.InvariantCulture).Contains(externalSystem.OriginKey))
					{
						continue;
					}

					var storageContext = collectionContext.GetStorageContext(storageItem);
					if (storageContext != null)
					{
						yield return storageContext;
					}
				}
			}
		}

		/// <summary>
		/// The external system items that the storage lists under the configuration attribute; keys
		/// without an item in the system administration storage are skipped.
		/// </summary>
		public static IEnumerable<IItem> GetAllExternalSystems(IStorageContext storageContext, string configurationAttributeType)
		{
			var storageItem = storageContext?.StorageMetaData?.Item;
			var sysAdminStorage = ServiceLocator.Current.GetService<IContextService>()?.SysAdminContext?.Storage;
			if (storageItem == null || sysAdminStorage == null)
			{
				return Enumerable.Empty<IItem>();
			}

			return storageItem.GetOriginKeys(configurationAttributeType, CultureInfo.InvariantCulture)
			                  .Select(originKey => sysAdminStorage.LoadByOriginKey<IItem>(originKey))
			                  .Where(item => item != null)
			                  .ToList();
		}

		/// <summary>
		/// True when the context is a storage whose web jobs service settings name a URL and an
		/// authentication token.
		/// </summary>
		public static bool HasValidWebJobsSettings(IContext context)
		{
			return (context as IStorageContext)?.StorageMetaData?.WebJobsServiceSettings?.IsValid == true;
		}

		public static bool Link(IStorageContext storageContext, IItem externalSystem)
		{
			var system = GetExternalSystem(externalSystem);
			return storageContext != null && system != null && system.Link(storageContext, externalSystem);
		}

		/// <summary>
		/// Links all external systems that the storage lists; true when every link succeeded.
		/// </summary>
		public static bool LinkAll(IStorageContext storageContext)
		{
			return RunForAll(storageContext, Link);
		}

		public static bool Unlink(IStorageContext storageContext, IItem externalSystem)
		{
			var system = GetExternalSystem(externalSystem);
			return storageContext != null && system != null && system.Unlink(storageContext, externalSystem);
		}

		/// <summary>
		/// Unlinks all external systems that the storage lists (before the storage is deleted); true
		/// when every unlink succeeded, false without a storage.
		/// </summary>
		public static bool UnlinkAll(IStorageContext storageContext)
		{
			return RunForAll(storageContext, Unlink);
		}

		/// <summary>
		/// Tells the external system about the change of its item in the system administration.
		/// </summary>
		public static bool UpdateExternalSystem(ISysAdminContext sysAdminContext, IItem externalSystem)
		{
			var system = GetExternalSystem(externalSystem);
			return sysAdminContext != null && system != null && system.Update(externalSystem);
		}

		private static IEnumerable<IExternalSystem> GetExternalSystems()
		{
			return ServiceLocator.Current.GetAllServices<IExternalService>().SelectMany(s => s.GetExternalSystems());
		}

		private static IExternalSystem GetExternalSystem(IItem externalSystem)
		{
			return externalSystem == null ? null : GetExternalSystems().FirstOrDefault(s => string.Equals(s.ConfigurationItemType, externalSystem.Type, StringComparison.Ordinal));
		}

		private static bool RunForAll(IStorageContext storageContext, Func<IStorageContext, IItem, bool> operation)
		{
			if (storageContext == null)
			{
				return false;
			}

			var result = true;
			foreach (var attributeType in GetExternalSystems().Select(s => s.ConfigurationAttributeType).Distinct())
			{
				foreach (var externalSystem in GetAllExternalSystems(storageContext, attributeType))
				{
					// Every system is handled even after a failure.
					result &= operation(storageContext, externalSystem);
				}
			}

			return result;
		}
	}
}
