/*
 * Copies the keys stored in each perma-link's properties onto its item as origin keys. It searches
 * system-kind items of the perma-link item type, in the invariant culture, with OpenElement
 * permission. Items that have no perma-link or no properties are skipped. The context, version and
 * selection keys go through a HashSet, so equal keys collapse into one, and null keys are removed.
 * The operation always returns true.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	//Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.SetOriginKeysOnPermaLinks
	public class SetOriginKeysOnPermaLinks : CustomStorageOperationBase
	{
		//Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.SetOriginKeysOnPermaLinks.Run(Evvitor.Base.Framework.IStorage, Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.ConverterOptions)
		public override bool Run(IStorage storage, ConverterOptions options)
		{
			IEnumerable<IItem> enumerable = storage.FindEntities<IItem>(ItemKind.SYS.YieldThis(), new string[1] { PermaLink.ItemType }.ToList(), null, new System.Globalization.CultureInfo[1] { System.Globalization.CultureInfo.InvariantCulture }.ToList(), null, default(bool?), PermissionType.OpenElement);
			foreach (IItem item in enumerable)
			{
				PermaLink permaLink = item.GetPermaLink();
				if (permaLink != null && permaLink.Properties != null)
				{
					// For example, if the context and version keys are both "A" and the selection
					// key is null, only "A" is stored.
					IEnumerable<string> originKeys = new HashSet<string> { permaLink.Properties.ContextKey, permaLink.Properties.VersionKey, permaLink.Properties.SelectionKey }.ExcludeNullValues();
					RelatedEntitiesContext.SetOriginKeys(item, PermaLink.OriginKeys, originKeys);
				}
			}
			return true;
		}
	}
}
