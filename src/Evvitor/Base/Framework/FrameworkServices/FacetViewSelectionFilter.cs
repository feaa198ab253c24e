/*
 * Supplies the selectable values for an attribute from the facet views of the facet type named on
 * the entity, optionally narrowed to the view types listed in a "TypeFilter" setting. The filter
 * set is read once in the constructor and shared by every FilterSelection call, while
 * CompleteSelection passes its input through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class FacetViewSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;
        private readonly HashSet<string> _showForTypes;

        public FacetViewSelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));

            // When settings are absent or have no TypeFilter entry, the set is empty, which
            // FilterSelection treats as no restriction rather than as showing nothing.
            _showForTypes = settings != null && settings.TryGetValue("TypeFilter", out var entry)
                ? entry?.SplitValueToHashSet()
                : new HashSet<string>();
        }

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType,
            IEntity entity,
            string type,
            ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity,
            string type,
            IEnumerable<ISelectableValue> baseSelection)
        {
            if (_context == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // The result is built from the rule set, not from baseSelection; an entity with no
            // facet name, or with a name not found among the rule set's facet types, gets an empty
            // list.
            string facetTypeName = entity.GetAttributeValue<string>("ATX_VALID_FOR_FACET", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(facetTypeName))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            if (!_context.RuleSet.FacetTypes.TryGetValue(facetTypeName, out var facetType))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // A view is kept when the string form of its Type is in the configured set; the
            // ToDictionary round-trip only re-collects the kept views before their values are
            // turned into selectables.
            return _showForTypes.IsEmpty()
                ? facetType.FacetViews.Values.AsSelectable()
                : facetType.FacetViews.Where(x => _showForTypes.Contains(x.Value.Type.ToString()))
                                      .ToDictionary(x => x.Key, x => x.Value)
                                      .Values.AsSelectable();
        }
    }
}
