/*
 * Supplies the selectable subscription groups for an attribute: all owned default groups, fetched
 * page by page from the subscription service, minus the groups the element is already subscribed
 * to. The context comes from the entity's application-layer storage, falling back to the context
 * service's current context. Each service call runs on a new thread through ThreadManager, and its
 * task result is read there. Existing subscriptions are looked up only for a single selection with
 * a resolvable element id. Options are keyed by group id and titled in the current culture.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.SubscriptionService;
using Evvitor.Base.Framework.Services.SubscriptionService.Models;
using Evvitor.Base.Framework.Services.SubscriptionService.Models.Requests;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices {
    public class SubscriptionGroupsSelectionFilter : IAttributeSelectionFilter {
        private readonly ISubscriptionService _subscriptionService;

        public SubscriptionGroupsSelectionFilter() {
            _subscriptionService = ServiceLocator.Current.GetService<ISubscriptionService>();
        }

        public bool IsNullable => false;

        /// <summary>
        /// When the current culture's title is missing or blank, this falls back to the first
        /// non-blank title of another culture, then to an empty string. For example, Titles {de:
        /// "", en: "News"} with culture de gives "News".
        /// </summary>
        private static string GetTitleForCurrentLanguage(SubscriptionGroupDto group) {
            if (!group.Titles.TryGetValue(CultureInfo.CurrentCulture.Name, out var title) ||
                string.IsNullOrWhiteSpace(title)) {
                    return group.Titles.FirstOrDefault(x =>
                           x.Key != CultureInfo.CurrentCulture.Name && !string.IsNullOrWhiteSpace(x.Value)).Value ??
                           string.Empty;
            }

            return title;
        }

        /// <summary>
        /// Returns the base dictionary unchanged; the actual choices come from FilterSelection.
        /// </summary>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity,
            string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary) {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type,
            IEnumerable<ISelectableValue> baseSelection) {
            var context = (entity?.Storage as ApplicationLayerStorage)?.Context ??
                          ServiceLocator.Current.GetService<IContextService>()?.Current;
            var page = 1;
            var totalCount = 1;
            var subscriptionGroups = new List<SubscriptionGroupDto>();
            const int pageSize = 20;
            do {
                var requestBody = GetSubscriptionGroupPageRequestBody(page, pageSize);
                ValueCollection<SubscriptionGroupDto> groups = null;
                ThreadManager.RunInNewThread(() => {
                    groups = _subscriptionService.GetSubscriptionGroups(context, requestBody).Result;
                }, true, false);
                // A null page from the service ends the filter with no options, discarding pages
                // already loaded.
                if (groups == null) {
                    return Enumerable.Empty<ISelectableValue>();
                }

                // Math.Max keeps the largest total seen, so a smaller total reported on a later
                // page does not cut the loop short.
                totalCount = Math.Max(totalCount, groups.TotalCount);
                subscriptionGroups.AddRange(groups.Values);
                // The loop stops once the pages fetched cover totalCount. With TotalCount 45 and
                // pageSize 20, pages 1, 2 and 3 are requested, and the check after page 3 gives 60
                // < 45, which is false.
                page++;
            } while ((page - 1) * pageSize < totalCount);

            var existingGroups = ImmutableList<string>.Empty;
            // With more than one base-selection key, existing subscriptions are not looked up and
            // every fetched group is offered.
            if (!HasMultiSelection(entity) && TryGetValidElementId(context, entity, out var elementId)) {
                ThreadManager.RunInNewThread(() => {
                    // A null Values list counts as no existing groups.
                    existingGroups = _subscriptionService.GetSubscriptionGroupsForSubscription(context,
                        CultureInfo.CurrentCulture.Name, elementId).Result.Values ?? ImmutableList<string>.Empty;
                }, true, false);
            }

            // Groups whose id is already among the element's subscriptions are left out.
            return subscriptionGroups.Where(g => !existingGroups.Contains(g.Id)).AsSelectable(
                x => x.Id, GetTitleForCurrentLanguage);
        }

        /// <summary>
        /// Builds the request for one page of owned groups of type Default, with titles for the
        /// current culture.
        /// </summary>
        private GetSubscriptionGroupsRequestBody GetSubscriptionGroupPageRequestBody(int page, int pageSize) {
            return new GetSubscriptionGroupsRequestBody {
                CultureName = CultureInfo.CurrentCulture.Name,
                Paging = new Framework.Services.SubscriptionService.Models.Paging {
                    Page = page,
                    PageSize = pageSize
                },
                SubscriptionGroupFilter = new SubscriptionGroupFilter(SubscriptionGroupOwnership.Owned,
                    SubscriptionGroupType.Default)
            };
        }

        /// <summary>
        /// More than one key in the base-selection keys attribute counts as a multi-selection.
        /// </summary>
        private bool HasMultiSelection(IEntity entity) {
            return RelatedEntitiesContext.GetOriginKeys(entity, "application/x-attribute.base-selection-keys",
                CultureInfo.InvariantCulture).Count() > 1;
        }

        private bool TryGetValidElementId(IContext context, IEntity entity, out string elementId) {
            elementId = null;
            if (!EntityHelper.GetBaseEntityFromDialogEntity(entity, out var elementEntity, out _)) {
                return false;
            }

            // An element inside a container is identified by the container's origin key, and any
            // other element by its own origin key. A blank id makes the lookup report failure.
            elementId = context.Behaviours.ReleaseBehaviour.HasElementContainer(elementEntity)
                ? context.Behaviours.ReleaseBehaviour.GetElementContainerOriginKey(elementEntity)
                : elementEntity.OriginKey;
            return !string.IsNullOrWhiteSpace(elementId);
        }
    }
}
