using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

#if FULL_ASSEMBLY
namespace Evvitor.Base.Framework.FrameworkServices
#else
// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices
#endif
{
    internal class FacetViewsRefSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContext _context;
        private readonly string _facet;
        private readonly string _facetView;
        private readonly string _selectedFacetAttribute;
        private readonly string _selectedFacetViewAttribute;

        public FacetViewsRefSelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context;

            _selectedFacetAttribute = settings.TryGetValue("SelectedFacetAttribute", out var value) ? value.Value : null;
            _facet = settings.TryGetValue("Facet", out value) ? value.Value : null;

            if (string.IsNullOrEmpty(_selectedFacetAttribute) && string.IsNullOrEmpty(_facet))
            {
                throw new ArgumentException("Either of the settings 'SelectedFacetAttribute' or 'Facet' must be applied!");
            }

            _selectedFacetViewAttribute = settings.TryGetValue("SelectedFacetViewAttribute", out value) ? value.Value : null;
            _facetView = settings.TryGetValue("FacetView", out value) ? value.Value : null;

            if (string.IsNullOrEmpty(_selectedFacetViewAttribute) && string.IsNullOrEmpty(_facetView))
            {
                throw new ArgumentException("Either of the settings 'SelectedFacetViewAttribute' or 'FacetView' must be applied!");
            }
        }

        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            var facetKey = _facet ?? entity.GetAttributeValue<string>(_selectedFacetAttribute, CultureInfo.InvariantCulture);

            if (facetKey == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            if (!_context.RuleSet.FacetTypes.TryGetValue(facetKey, out var facet))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var facetViewKey = _facetView ?? entity.GetAttributeValue<string>(_selectedFacetViewAttribute, CultureInfo.InvariantCulture);
            if (facetViewKey == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            if (!facet.FacetViews.TryGetValue(facetViewKey, out var facetView) || !(facetView is ICombinedFacetView combinedFacetView))
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            var views = RuleSetHelper.GetFilteredFacetViewRefs(combinedFacetView, _context).Where(v => !v.IsDefault).Select(v =>
                                                                                                                                  {
                                                                                                                                      if (!facet.FacetViews.TryGetValue(v.Key, out var w))
                                                                                                                                      {
                                                                                                                                          return null;
                                                                                                                                      }

                                                                                                                                      return w;
                                                                                                                                  })
                                     .ExcludeNullValues();

            return views.AsSelectable();
        }
    }
}
