using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;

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
	}
}
