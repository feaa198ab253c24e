using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	/// <summary>
	/// The feature flags of a storage: its items of type OTX_FEATURE_FLAG, whose ATX_FEATURE_ACTIVATION
	/// says whether the feature is on (see StorageFindEntitiesUtility.GetActivatedFeatureIds).
	/// </summary>
	public static class FeatureFlagUtility
	{
		/// <summary>
		/// All feature flag items of the context's storage.
		/// </summary>
		public static IEnumerable<IItem> GetFeatures(IContext context)
		{
			return context.Storage.FindEntities<IItem>(typeStringFilter: new[] { "OTX_FEATURE_FLAG" });
		}

		/// <summary>
		/// The feature flag items of the context's storage with the given feature ids (ATX_FEATURE_ID),
		/// by feature id; ids without an item are left out.
		/// </summary>
		public static IDictionary<string, ItemProxy> FindFeatures(IContext context, IEnumerable<string> featureIds)
		{
			var ids = new HashSet<string>(featureIds.Where(id => !string.IsNullOrEmpty(id)));
			var result = new Dictionary<string, ItemProxy>();
			foreach (var feature in GetFeatures(context).OfType<ItemProxy>())
			{
				var id = feature.GetAttributeValue<string>("ATX_FEATURE_ID", string.Empty, null);
				if (ids.Contains(id))
				{
					result[id] = feature;
				}
			}

			return result;
		}
	}
}
