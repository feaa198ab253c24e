/*
 * Narrows a selection list to the combined facet views of one facet type that reference enough
 * facet views. The facet type name comes from the "Facet" setting when it is set; otherwise it is
 * read from the entity attribute named by "SelectedFacetAttribute". The name is then looked up in
 * the context's rule set. CompleteSelection passes the base dictionary through unchanged, and
 * FilterSelection builds its result without using the incoming base selection.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    internal class CombinedFacetViewSelectionFilter : IAttributeSelectionFilter
    {
        public CombinedFacetViewSelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context;
            _selectedFacetAttribute = settings.TryGetValue("SelectedFacetAttribute", out KeyValueSetting setting) ? setting.Value : null;
            // MinFacetViewRef defaults to 3 when the setting is absent; an explicit 0 is rejected
            // below.
            _minFacetViewRef = settings.TryGetValue("MinFacetViewRef", out setting) ? setting.ValueToInt() : 3;
            _facet = settings.TryGetValue("Facet", out setting) ? setting.Value : null;

            if (string.IsNullOrEmpty(_selectedFacetAttribute) && string.IsNullOrEmpty(_facet))
            {
                throw new ArgumentException("Either of the settings 'SelectedFacetAttribute' or 'Facet' must be applied!");
            }

            if (_minFacetViewRef == 0)
            {
                throw new ArgumentException("The setting for 'MinFacetViewRef' must be applied!");
            }
        }

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type
            , ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // A configured Facet takes precedence over the attribute. For example, with Facet
            // unset, the type name held in the entity's selected attribute is used. A missing or
            // unknown name gives an empty list rather than an error.
            string facetTypeName = _facet ?? StorageUtility.GetAttributeValue<string>(entity
                , _selectedFacetAttribute
                , CultureInfo.InvariantCulture);

            if (facetTypeName == null
                || !_context.RuleSet.FacetTypes.TryGetValue(facetTypeName, out FacetType facetType))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // Each combined view counts its filtered references in this context. With the default
            // threshold of 3, a view with 2 references is dropped and a view with 3 is kept.
            return facetType
                    .OrderedFacetViews
                    .OfType<CombinedFacetView>()
                    .Where(f => f.GetFilteredFacetViewRefs(_context).Count() >= _minFacetViewRef)
                    .AsSelectable();
        }

        private readonly IContext _context;
        private readonly string _facet;
        private readonly int _minFacetViewRef;
        private readonly string _selectedFacetAttribute;
    }
}
