/*
 * Builds the choices of overridable related contexts found in the configured view groups, each
 * labeled "group -> related context" and keyed by both keys. FilterSelection reads the Views
 * object from the entity's storage, returns no choices when none is stored, and ignores the base
 * selection. CompleteSelection passes its dictionary through.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class OverridableKindRelatedContextSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;

        public OverridableKindRelatedContextSelectionFilter(IContext context, Configuration.SettingsBase settings)
        {
            this._context = context;
        }

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            if (!TryGetViews(entity.Storage, out var views))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // Pairs each group's items with their group, drops items that are not
            // RelatedContextBase or not Overridable, and keeps the first pair per related context,
            // so a context placed in several groups appears only under the earliest group. Labels
            // use the group name and the context's OverviewPage display variant, with its default
            // display name as fallback; values are groupKey|relatedContextKey, e.g. group G1 with
            // context RC gives "G1|RC". Results are sorted by label.
            IEnumerable<ISelectableValue> groupRelatedContexts = views
                .OrderedGroupDefinitions
                .SelectMany(g =>
                    g.OrderedItems.Select(i =>
                        (relatedContext: i as RelatedContextBase, group: g)))
                .Where(t =>
                    t.relatedContext != null
                    && t.relatedContext.Kind == KindType.Overridable)
                .DistinctBy(
                    t =>
                        t.relatedContext)
                .Select(
                    t =>
                        (t.relatedContext, t.group, name: FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(t.group, _context.Storage) + " -> " + FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(t.relatedContext, _context.Storage, null, CultureVariant.OverviewPage, FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(t.relatedContext, _context.Storage))))
                .OrderBy(t => t.name)
                .AsSelectable(t => t.name, t => t.group.Key + "|" + t.relatedContext.Key)
                ?? Enumerable.Empty<ISelectableValue>();

            return AttributeSelectionFilterUtility.GetAllUniqueSelectableValues(groupRelatedContexts);
        }

        private bool TryGetViews(IStorage storage, out Views views)
        {
            // The as-cast gives null for a missing or non-Views object, which makes this method
            // return false.
            views = storage.GetObject(typeof(Views), null) as Views;
            return (views != null);
        }
    }
}
