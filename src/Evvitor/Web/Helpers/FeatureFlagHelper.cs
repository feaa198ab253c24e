/*
 * Applies requested feature-flag state changes. All requested ids are resolved in one FindFeatures
 * lookup, then each request whose id was found is activated or deactivated.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Web.Models;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Web.Helpers
{
    public static class FeatureFlagHelper
    {
        public static void ChangeFeatureState(this IContext context, IEnumerable<FeatureFlagModel> features)
        {
            // Exit if parameters are invalid
            if (features.IsEmpty())
                return;

            // Find the features by their ids.
            var knownFeatures = FeatureFlagUtility.FindFeatures(context, features.Select(x => x.Id));

            foreach (var feature in features)
            {
                // Apply state depending on requested state
                if (!string.IsNullOrEmpty(feature.Id) && knownFeatures.TryGetValue(feature.Id, out var featureProxy))
                {
                    // Only the exact strings "activated" and "disabled" have an effect. Any other
                    // state, an empty id or an unknown id leaves that feature untouched, and
                    // repeated ids are applied in turn.
                    if (feature.State == "activated")
                    {
                        context.ActivateFeature(featureProxy);
                    }
                    else if (feature.State == "disabled")
                    {
                        context.DeactivateFeature(featureProxy);
                    }
                }
            }
        }
    }
}
