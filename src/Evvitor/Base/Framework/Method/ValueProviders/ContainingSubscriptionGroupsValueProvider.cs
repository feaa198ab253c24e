/*
 * Produces a read-only text that lists the titles of the subscription groups containing the
 * element behind a dialog entity, sorted and joined with commas. The element id is the element
 * container's origin key when the release behaviour reports a container, otherwise the base
 * entity's own origin key. No lookup happens when more than one entity is selected. The
 * subscription service returns the group ids, and each group is then fetched one at a time. Every
 * service call is wrapped in ThreadManager.RunInNewThread, and the captured result is read as soon
 * as that call returns.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.SubscriptionService;
using Evvitor.Base.Framework.Services.SubscriptionService.Models;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class ContainingSubscriptionGroupsValueProvider : IAttributeValueProvider
    {
        private readonly ISubscriptionService _subscriptionService;

        public ContainingSubscriptionGroupsValueProvider()
        {
            // The subscription service is resolved once, when the provider is constructed, and is
            // shared by every later call.
            _subscriptionService = FrameworkServices.Services.ServiceLocator.Current.GetService<ISubscriptionService>();
        }

        /// <summary>
        /// Returns the title for the exact culture name. If that title is missing or blank, it
        /// returns the first non-blank title the dictionary enumerates, and an empty string when
        /// there is none or the dictionary is null. Example: {"de": " ", "en": "News"} with "de"
        /// gives "News".
        /// </summary>
        private static string GetTitleForCurrentLanguage(ImmutableDictionary<string, string> groupTitles, string cultureName)
        {
            if (groupTitles == null)
            {
                return string.Empty;
            }

            if (!groupTitles.TryGetValue(cultureName, out var title) || string.IsNullOrWhiteSpace(title))
            {
                title = groupTitles.Values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                if (title == null)
                {
                    return string.Empty;
                }
            }

            return title;
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The value is computed from subscription data and cannot be stored; SetValue throws
            // NotSupportedException.
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            var subscriptionGroupDTOs = new List<SubscriptionGroupDto>();
            var subscriptionGroups = GetCorrespondingSubscriptionGroups(context, entity, culture);
            if (subscriptionGroups != null)
            {
                foreach (var groupId in subscriptionGroups.Values)
                {
                    SubscriptionGroupDto group = null;
                    // The lambda writes into the captured local, and a group the service cannot
                    // find stays null and is left out of the list.
                    ThreadManager.RunInNewThread(async () => group = await _subscriptionService.GetSubscriptionGroup(context, groupId));

                    if (group != null)
                    {
                        subscriptionGroupDTOs.Add(group);
                    }
                }
            }

            // Titles are sorted with the default string comparer before they are joined. Example:
            // groups titled "Beta" and "Alpha" give "Alpha, Beta". A group with no usable title
            // contributes an empty entry.
            var res = string.Join(", ", subscriptionGroupDTOs.Select(x => GetTitleForCurrentLanguage(x.Titles, culture.Name)).OrderBy(x => x));

            // Removes any trailing commas and spaces from the joined text, including those from a
            // title that itself ends in one.
            return res.TrimEnd(new char[] { ',', ' ' });
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // The value is empty when no single element could be resolved, when the service
            // returned null, or when the returned group-id collection has no entries.
            var groups = GetCorrespondingSubscriptionGroups(context, entity, culture);
            if (groups == null)
            {
                return true;
            }

            return groups.Values.IsEmpty();
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }

        private SubscriptionWithSubscriptionGroupDto GetCorrespondingSubscriptionGroups(IContext context, IEntity entity, CultureInfo culture)
        {
            SubscriptionWithSubscriptionGroupDto subscriptionGroup = null;
            // The multi-selection test runs before the element lookup, so nothing is fetched when
            // two or more keys are selected.
            if (!HasMultiSelection(entity) && TryGetValidElementId(context, entity, out var elementId))
            {
                // Reading .Result blocks the thread until the service task completes.
                ThreadManager.RunInNewThread(() => subscriptionGroup = _subscriptionService.GetSubscriptionGroupsForSubscription(context, culture.Name, elementId).Result);
            }

            return subscriptionGroup;
        }

        private bool HasMultiSelection(IEntity entity)
        {
            // The selection keys are read in the invariant culture. Zero or one key does not count
            // as multi-selection, so the lookup still proceeds in those cases.
            var selectionKeys = RelatedEntitiesContext.GetOriginKeys(entity, "application/x-attribute.base-selection-keys", CultureInfo.InvariantCulture);

            return selectionKeys.Count() > 1;
        }

        private bool TryGetValidElementId(IContext context, IEntity entity, out string elementId)
        {
            elementId = null;

            if (!EntityHelper.GetBaseEntityFromDialogEntity(entity, out EntityProxy targetProxy, out _))
            {
                return false;
            }

            // The element container's origin key is preferred when there is a container. A blank
            // id counts as not found.
            elementId = context.Behaviours.ReleaseBehaviour.HasElementContainer(targetProxy)
                    ? context.Behaviours.ReleaseBehaviour.GetElementContainerOriginKey(targetProxy)
                    : targetProxy.OriginKey;

            return !string.IsNullOrWhiteSpace(elementId);
        }
    }
}
