/*
 * Limits the choices of a selection attribute to the views of a facet that another attribute of
 * the same entity refers to. The constructor reads two optional settings: a set of allowed view
 * types and the name of the attribute that holds the facet reference. FilterSelection finds that
 * reference and looks the facet up in the current context's rules. It wraps each view whose type
 * passes FilterByType in a FacetViewSelectableValue and returns them sorted by display name.
 * CompleteSelection returns the base dictionary unchanged.
 */
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class OverviewPageFacetViewSelectionFilter : IAttributeSelectionFilter
    {
        private readonly IContextService _contextService;
        private readonly HashSet<string> _facetViewTypes;

        private readonly string _sourceAttribute;


        /// <summary>
        /// A null settings object or a missing key leaves the matching field null. That means no
        /// view-type restriction, and GetAttributes is called with null instead of a one-name
        /// array.
        /// </summary>
        public OverviewPageFacetViewSelectionFilter(Configuration.SettingsBase settings)
        {
            _contextService = ServiceLocator.Current.GetService<IContextService>();

            if (settings != null)
            {
                if (settings.TryGetValue("FacetViewTypes", out Evvitor.Base.Framework.Configuration.KeyValueSetting facetViewTypes))
                    _facetViewTypes = facetViewTypes.SplitValueToHashSet();
                if (settings.TryGetValue("SourceAttribute", out Evvitor.Base.Framework.Configuration.KeyValueSetting sourceAttribute))
                    _sourceAttribute = sourceAttribute.Value;
            }
        }

        #region IAttributeSelectionFilter
        public bool IsNullable => true;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type,
            ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        /// <summary>
        /// The incoming baseSelection and type are not used; the result comes only from the facet
        /// reference. An empty sequence is returned when there is no context or no suitable
        /// reference attribute.
        /// </summary>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            IContext context = _contextService?.Current;

            if (context == null)
            {
                return [];
            }

            // Attributes are scanned in order. The first selection-value attribute backed by a
            // FacetSelectionFilter with a non-null value decides the result, even when its key
            // matches no facet.
            foreach (IAttribute referenceAttribute in entity.GetAttributes(!string.IsNullOrEmpty(_sourceAttribute) ? new[] { _sourceAttribute } : null))
            {
                if (referenceAttribute.GetAttributeDataType() != AttributeDataType.SelectionValue)
                    continue;

                IAttributeSelectionFilter filter = context.Method.GetSelectionFilter(entity, context.Method.GetAttributeType(referenceAttribute.Type));
                if (filter is not FacetSelectionFilter)
                    continue;

                var facetKey = referenceAttribute.Value;
                if (facetKey != null)
                {
                    // When no facet has this key, FirstOrDefault yields a default pair whose Value
                    // is null, which leads to an empty result below.
                    Facet referencedFacet = context.Rules?.Facets.FirstOrDefault(f => f.Key.Equals(facetKey)).Value;

                    // Views with no overview-page display name have an empty TextKey and are
                    // dropped. Sorting then uses the standard display name, not the overview-page
                    // one.
                    IEnumerable<ISelectableValue> viewSelection = referencedFacet?.Type.FacetViews.Values
                        .Where(FilterByType)
                        .Select(fv => new FacetViewSelectableValue(fv, context))
                        .Where(s => !string.IsNullOrWhiteSpace(s.TextKey))
                        .OrderBy(f => f.GetLocalizedDisplayName(context.Storage, null, CultureVariant.Standard));

                    viewSelection ??= [];

                    return viewSelection.GetAllUniqueSelectableValues();
                }
            }

            return [];
        }

        /// <summary>
        /// With no FacetViewTypes setting every view passes. Otherwise the string form of the
        /// view's type must be in the configured set; for example, a set holding only X admits
        /// views whose type prints as X and rejects all others.
        /// </summary>
        private bool FilterByType(FacetView facetView)
        {
            if (_facetViewTypes == null)
                return true;

            string facetTypeViewType = facetView.Type.ToString();
            if (_facetViewTypes.Contains(facetTypeViewType))
                return true;
            return false;
        }
        #endregion

        /// <summary>
        /// Special value of a <see cref="FacetType"/>'s <see cref="FacetView"/> 
        /// </summary>
        private class FacetViewSelectableValue : ISelectableValue
        {
            /// <summary>
            /// Key, Name and equality all come from this view's key, so two wrappers of views with
            /// the same key count as equal.
            /// </summary>
            private readonly FacetView _facetView;
            private IContext _context;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="facetView">Referenced <see cref="FacetView"/></param>
            /// <param name="context">Current <see cref="IContext"/></param>
            public FacetViewSelectableValue(FacetView facetView, IContext context)
            {
                _facetView = facetView;
                _context = context;
            }

            #region ISelectableValue
            public string Key => _facetView.Key;
            public string Name => _facetView.Key;
            public string RequiredLicense => null;
            public int SortOrder => 0;
            public IAttributeSymbol Symbol => null;
            /// <summary>
            /// Localized with the overview-page variant and an empty-string fallback, which
            /// FilterSelection uses to drop unnamed views.
            /// </summary>
            public string TextKey => _facetView.GetLocalizedDisplayName(_context.Storage, null, CultureVariant.OverviewPage, string.Empty);

            /// <summary>
            /// Equal only to another FacetViewSelectableValue with the same Key; values of other
            /// ISelectableValue types never match.
            /// </summary>
            public bool Equals(ISelectableValue other)
            {
                return other != null && other is FacetViewSelectableValue && Key.Equals(other.Key);
            }
            #endregion
        }
    }
}
