/*
 * Narrows the activation choices offered for a feature flag item so that only transitions its
 * current state allows can be picked. FilterSelection reads the item's activation value and its
 * obsolete and one-way flags, loads the features it depends on, and asks storage whether any
 * activated feature of the same type depends on it. The returned sequence then drops the activated
 * or the disabled option according to four rules. CompleteSelection passes the base dictionary
 * through unchanged.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Linq;
namespace Evvitor.Base.Framework.FrameworkServices
{
    public class FeatureActivationSelectionFilter : IAttributeSelectionFilter
    {
        public bool IsNullable => false;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // Any entity that is not an item proxy of the feature flag type gets no options at
            // all, not the unfiltered base selection.
            if (!(entity is Storage.ApplicationLayer.ItemProxy itemProxy) || !StringComparer.OrdinalIgnoreCase.Equals(itemProxy.Type, "OTX_FEATURE_FLAG"))
                return Enumerable.Empty<ISelectableValue>();

            // The two checks are independent: an activation value that is missing or is neither of
            // these two leaves both false, and then none of the rules below removes anything.
            var isActivated = StringComparer.OrdinalIgnoreCase.Equals(itemProxy.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION"), "AVTX_FEATURE_ACTIVATION_ACTIVATED");
            var isDisabled = StringComparer.OrdinalIgnoreCase.Equals(itemProxy.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION"), "AVTX_FEATURE_ACTIVATION_DISABLED");
            var isObsolete = itemProxy.GetAttributeValue<bool>("ATX_FEATURE_IS_OBSOLETE");
            var isOneWay = itemProxy.GetAttributeValue<bool>("ATX_FEATURE_IS_ONE_WAY");

            // Each dependency origin key is loaded as an item; the projection is deferred, so the
            // loads happen when All is evaluated below.
            var dependsOnFeature = RelatedEntitiesContext.GetOriginKeys(itemProxy, "ATX_FEATURE_DEPENDS_ON").Select(x => itemProxy.Context.Storage.LoadByOriginKey<IItem>(x));

            // Only existence matters, so the query stops at one match: an activated item of the
            // same type whose depends-on attribute contains this item's origin key, that is, an
            // activated successor.
            var activatedDependingFeatures = itemProxy.Context.Storage.FindEntities(
                    orderByTypes: new OrderByAttribute[0],
                    limit: 1,
                    entityTypeFilter: typeof(IItem).YieldThis(),
                    typeStringFilter: itemProxy.Type.YieldThis(),
                    attributeFilter: new And(new ViewAttributeFilter("ATX_FEATURE_ACTIVATION", "AVTX_FEATURE_ACTIVATION_ACTIVATED", ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                        new ViewAttributeFilter("ATX_FEATURE_DEPENDS_ON", itemProxy.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)),
                    culture: null,
                    lastVersionStrategy: Evvitor.Base.Framework.Storage.LastVersionStrategy.DetectFromRole,
                    permissionType: PermissionType.OpenElement);

            // All is true on an empty sequence, so a feature with no dependencies counts as having
            // all of them activated. Example: dependencies A activated and B disabled give false,
            // and a disabled item then loses the Activated option.
            var allDependsOnFeatureAreActivated =
                dependsOnFeature.All(x => StringComparer.OrdinalIgnoreCase.Equals(x.GetAttributeValue<string>("ATX_FEATURE_ACTIVATION"), "AVTX_FEATURE_ACTIVATION_ACTIVATED"));

            // Options other than the two activation keys always pass, and an option is removed as
            // soon as any one rule matches.
            return baseSelection.Where(x =>
            {
                // Disabled and not all predecessors activated --> "Activated" filter should not appear
                if (isDisabled && !allDependsOnFeatureAreActivated && StringComparer.OrdinalIgnoreCase.Equals(x.Key, "AVTX_FEATURE_ACTIVATION_ACTIVATED"))
                    return false;

                // Activated and successor exists -> "Disabled" filter should not appear
                if (isActivated && activatedDependingFeatures.IsNotEmpty() && StringComparer.OrdinalIgnoreCase.Equals(x.Key, "AVTX_FEATURE_ACTIVATION_DISABLED"))
                    return false;

                // Disabled and Obsolete --> Permanently disabled. "Activated" filter should not appear
                if (isDisabled && isObsolete && StringComparer.OrdinalIgnoreCase.Equals(x.Key, "AVTX_FEATURE_ACTIVATION_ACTIVATED"))
                    return false;

                // Activated and OneWay -> permanently activated. "Disabled" filter should not appear
                if (isActivated && isOneWay && StringComparer.OrdinalIgnoreCase.Equals(x.Key, "AVTX_FEATURE_ACTIVATION_DISABLED"))
                    return false;

                return true;
            });
        }

    }
}
