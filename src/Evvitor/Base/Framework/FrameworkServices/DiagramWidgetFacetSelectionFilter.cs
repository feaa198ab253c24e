using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Selection filter for IAttributeSelectionFilter methods with facet types allowed to be selected as set in the settings.
    /// </summary>
    internal class DiagramWidgetFacetSelectionFilter : IAttributeSelectionFilter
    {
        /// <summary>
        /// Null means the setting was absent and every business hierarchical facet type is allowed.
        /// </summary>
        private readonly HashSet<string>? _allowedFacets;

        /// <summary>
        /// Initializes a new instance of <see cref="DiagramWidgetFacetSelectionFilter"/>.
        /// </summary>
        /// <param name="settings">Shoulds contain key "AllowedFacets".</param>
        public DiagramWidgetFacetSelectionFilter(SettingsBase settings)
        {
            if (settings.TryGetValue("AllowedFacets", out var allowedFacetsSetting))
            {
                _allowedFacets = allowedFacetsSetting.SplitValueToHashSet();
            }
        }

        /// <summary>
        /// Defines whether the attribute can deserve no selection value.
        /// </summary>
        public bool IsNullable => true;

        /// <summary>
        /// Complete selection dictionary based on Entity and Type. Typically this method checks if a given type is selectable and add it to dictionary.
        /// In contrast to FilterSelection method, this method has to add symbol for id-access.
        /// </summary>
        /// <param name="entityType">Target entity type.</param>
        /// <param name="entity">Target entity.</param>
        /// <param name="type">Attribute type name.</param>
        /// <param name="baseDictionary">Selection dictionary before filtering. This contains all selectable values evvitor could offer for the given entity and type.</param>
        /// <returns>A read only dictionary with selectable value objects.</returns>
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        /// <summary>
        /// Filters the selection based on the given IEntity and type.
        /// </summary>
        /// <param name="entity">Target entity.</param>
        /// <param name="type">Attribute type name.</param>
        /// <param name="baseSelection">Collection of selectable values that could be assigned to the given attribute in the given entity type before filtering.</param>
        /// <returns>Collection of selectable values that could be assigned to the given attribute in the given entity type after filtering.</returns>
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            // Without a current context there is nothing to offer, so an empty selection is
            // returned instead of throwing.
            var context = ServiceLocator.Current.GetService<IContextService>()?.Current;
            if (context == null)
                return Enumerable.Empty<ISelectableValue>();

            // Only business facet types that are hierarchical are offered, in rule set order. Each
            // one is keyed by its name and shown with its localized display name in the requested
            // culture.
            return context.RuleSet.OrderedFacetTypes.Where(f => f.Kind == FacetTypeKind.Business && f.IsHierarchical
                    && (_allowedFacets?.Contains(f.Name) ?? true)).Select(f =>
                    f.AsLocalizedSelectable(f => f.Name, (v,c) =>
                        v.GetLocalizedDisplayName(context.Storage, c, CultureVariant.Standard)));
        }
    }
}
