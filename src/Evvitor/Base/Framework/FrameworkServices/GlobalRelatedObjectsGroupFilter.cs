/*
 * Two selection filters that build their values from the configured view groups rather than from
 * the base selection. GlobalRelatedObjectsGroupTypeFilter takes the first item of the
 * related-global-objects group, maps each of its related filters to a release cycle element type,
 * and offers the distinct types sorted by localized name. GlobalGroupSelectionFilter offers every
 * hideable group, labelled with its localized name and key. Both return an empty sequence when the
 * views cannot be obtained, and both pass CompleteSelection's dictionary through unchanged.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Method;
using System.Collections.ObjectModel;
namespace Evvitor.Base.Framework.FrameworkServices
{
    public class GlobalRelatedObjectsGroupTypeFilter : IAttributeSelectionFilter
    {
        private const string GROUP_KEY = "RelatedGlobalObjects";

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            return GetValues(entity);
        }

        /// <summary>
        /// Subclasses can override this to pick a different group; only the first matching group in
        /// configured order is used.
        /// </summary>
        protected virtual bool FilterGroup(GroupDefinition group)
        {
            return group.Key == GROUP_KEY;
        }

        private IEnumerable<ISelectableValue> GetValues(IEntity entity)
        {
            // Views and behaviours come from the application layer storage; a missing value at
            // either step yields no options rather than an error.
            var views = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Views);
            if (views == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var releaseBehaviour = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours)?.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // No values are offered if no group matches, the group has no items, or the first
            // item is not a RelatedContextBase.
            var context = views.OrderedGroupDefinitions.FirstOrDefault(FilterGroup)?.OrderedItems.FirstOrDefault() as RelatedContextBase;
            if (context == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var filters = context.RelatedFilters;
            // Keyed by element type key so that several filters mapping to the same type produce
            // one entry; the first one found is kept.
            var types = new SortedDictionary<string, ReleaseCycleElementType>();

            foreach (var filter in filters)
            {
                // Filters whose key has no release cycle element type are skipped.
                var elementType = releaseBehaviour.GetReleaseCycleElementType(filter.Key);
                if (elementType != null && !types.ContainsKey(elementType.Key))
                {
                    types[elementType.Key] = elementType;
                }
            }

            // The sorted dictionary's key order is replaced by ordering on the localized display
            // name, resolved with a null culture; the element type key serves as both value and
            // display selector.
            return types.Values
                        .OrderBy(r => r.Key.AsLocalizable().GetLocalizedDisplayName(entity.Storage, null, CultureVariant.Standard))
                        .AsSelectable(f => f.Key,
                                      f => f.Key);
        }
    }

    public class GlobalGroupSelectionFilter : IAttributeSelectionFilter
    {
        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            return GetValues(entity);
        }

        protected virtual bool FilterGroup(GroupDefinition group)
        {
            return group.IsHiddenable;
        }

        protected virtual string GetDisplayName(GroupDefinition group, IStorage storage)
        {
            // Example: a group with key Docs whose localized name is Documents is shown as
            // Documents (Docs), so groups with equal localized names can still be told apart.
            return group.GetLocalizedDisplayName(storage) + " (" + group.Key + ")";
        }

        private IEnumerable<ISelectableValue> GetValues(IEntity entity)
        {
            if (!TryGetViews(entity.Storage, out var views))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            return views.OrderedGroupDefinitions.Where(FilterGroup)
                        .Select(g => new
                        {
                            Key = g.Key,
                            DisplayName = GetDisplayName(g, entity.Storage),
                        })
                        .OrderBy(g => g.DisplayName)
                        .AsLocalizedSelectable(x => x.Key, (x, _) => x.DisplayName);
        }

        private bool TryGetViews(IStorage storage, out Configuration.Views views)
        {
            // Unlike the related-objects filter, the views are fetched with GetObject, and
            // anything that is not a Views instance counts as missing.
            views = storage.GetObject(typeof(Configuration.Views), null) as Configuration.Views;

            return views != null;
        }
    }
}
