/*
 * Extends the feature flag model with per-culture names, selectable activation states, a one-way
 * flag and the ids of the features this one depends on, all read from the given feature item when
 * constructed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Models
{
    public class FeatureFlagInfoModel : FeatureFlagModel
    {
        public IEnumerable<string> DependsOn { get; private set; }

        public bool IsOneway { get; private set; }

        public List<FeatureName> Names { get; private set; }

        public IEnumerable<string> PossibleStates { get; private set; }

        public FeatureFlagInfoModel()
        {
        }

        public FeatureFlagInfoModel(IContext context, Base.Framework.IItem feature)
            : base(context, feature)
        {
            // One entry per data culture, each tagged with its LCID; for example, two data
            // cultures give two names.
            Names = context.DataCultures.Select(x => new FeatureName { Lcid = x.LCID, Value = StorageUtility.GetAttributeValue<string>(feature, "AT_NAME", string.Empty, x)}).ToList();
            PossibleStates = context.Method.AttributeTypes["ATX_FEATURE_ACTIVATION"].SelectableValues(feature).Select(x => x.GetApiName(context.Storage));
            IsOneway = StorageUtility.GetAttributeValue<bool>(feature, "ATX_FEATURE_IS_ONE_WAY", context.DefaultDataCulture);
            // Like PossibleStates, this query is not materialized, so dependencies load on each
            // enumeration; an origin key that no longer loads yields a null entry.
            DependsOn = RelatedEntitiesContext.GetOriginKeys(feature, "ATX_FEATURE_DEPENDS_ON").Select(x =>
            {
                var dependency = StorageUtility.LoadByOriginKey<Base.Framework.IItem>(context.Storage, x);

                if (dependency == null)
                {
                    return null;
                }

                return StorageUtility.GetAttributeValue<string>(dependency, "ATX_FEATURE_ID");
            });
        }
    }
}
