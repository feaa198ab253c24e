using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// Attribute Selection Filter for modeling's preview feature. Determines available layout modes based on
	/// the selected facet and element type.
	/// </summary>
	public class LayoutConfigurationSelectionFilter : IAttributeSelectionFilter
	{
		/// <summary>
		/// Initialize the class with the selected context and definition.
		/// </summary>
		public LayoutConfigurationSelectionFilter(IContext context, SettingsBase settings)
		{
			this._context = context;
			// A fixed setting takes precedence over the attribute that names where to read the
			// value from at filter time.
			this._selectedFacetAttribute = settings.TryGetValue("SelectedFacetAttribute", out var selectedFacetAttribute) ? selectedFacetAttribute.Value : null;
			this._facet = settings.TryGetValue("Facet", out var facet) ? facet.Value : null;
			// At least one source for the facet is required, otherwise FilterSelection could never
			// resolve a facet.
			if (string.IsNullOrEmpty(this._selectedFacetAttribute) && string.IsNullOrEmpty(this._facet))
			{
				throw new ArgumentException("Either of the settings 'SelectedFacetAttribute' or 'Facet' must be applied!");
			}

			this._selectedElementTypeAttribute = settings.TryGetValue("SelectedElementTypeAttribute", out var selectedElementTypeAttribute) ? selectedElementTypeAttribute.Value : null;
			this._elementType = settings.TryGetValue("ElementType", out var elementType) ? elementType.Value : null;
			// The element type follows the same rule: a fixed value or an attribute to read it
			// from.
			if (string.IsNullOrEmpty(this._selectedElementTypeAttribute) && string.IsNullOrEmpty(this._elementType))
			{
				throw new ArgumentException("Either of the settings 'SelectedElementTypeAttribute' or 'ElementType' must be applied!");
			}
		}

		#region Implementation of IAttributeSelectionFilter

		/// <summary>
		/// True, if the execution of the method can be skipped if the selection is empty.
		/// </summary>
		public bool IsNullable
		{
			// The value is true, so callers may skip the filter when the selection is empty.
			get ;
			

		} = true;


		/// <summary>
		/// Complete the dictionary with selectable values.
		/// </summary>
		/// <param name="type">Type of the element which is to be added to the symbol.</param>
		/// <param name="baseDictionary">The symbol dictionary from the EntityType.</param>
		public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
		{
			// No extra values are added; all narrowing happens in FilterSelection.
			return baseDictionary;
		}

		/// <summary>
		/// Filter the selection. Only return elements that are allowed, given the entity and type for which this is used.
		/// </summary>
		/// <param name="entity">The entity for which the selection is made.</param>
		/// <param name="type">The entity type for which the selection is made.</param>
		/// <param name="baseSelection">The available symbol dictionary.</param>
		/// <returns>Selection of selectable symbols.</returns>
		public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
		{
			// When the facet is read from the entity, a missing attribute value yields no layouts
			// rather than an error.
			var facetKey = this._facet ?? entity.GetAttributeValue<string>(this._selectedFacetAttribute, CultureInfo.InvariantCulture);
			if (facetKey == null)
			{
				return Enumerable.Empty<ISelectableValue>();
			}

			// Facet keys are compared by exact, case-sensitive string equality.
			var facet = this._context.Rules?.Facets.FirstOrDefault(f => f.Key.Equals(facetKey)).Value;
			if (facet == null)
			{
				return Enumerable.Empty<ISelectableValue>();
			}

			var elementType = this._elementType ?? entity.GetAttributeValue<string>(this._selectedElementTypeAttribute, CultureInfo.InvariantCulture);
			if (elementType == null)
			{
				return Enumerable.Empty<ISelectableValue>();
			}

			if (!facet.Type.ElementTypes.TryGetValue(elementType, out var elementTypeConfig) || elementTypeConfig == null)
			{
				return Enumerable.Empty<ISelectableValue>();
			}

			// Layouts only apply to element types that map to a diagram; any other mapping gives
			// an empty list.
			if (elementTypeConfig.OrderedMappings.All(m => m.Type != ElementMappingType.Diagram))
			{
				return Enumerable.Empty<ISelectableValue>();
			}

			var layoutConfig = this._context.LayoutConfig;
			if (layoutConfig == null)
			{
				return Enumerable.Empty<ISelectableValue>();
			}

			// An element type can map to several diagram types, and the layouts of all of them are
			// combined in mapping order.
			var entityTypeStringList = elementTypeConfig.OrderedMappings
				.Where(m => m.Type == ElementMappingType.Diagram)
				.Select(m => m.EntityTypeString);

			// Diagram types without an entry in the layout configuration contribute nothing
			// instead of throwing.
			var layoutRefList = entityTypeStringList
				.SelectMany(t => !layoutConfig.Types.ContainsKey(t)
					? Enumerable.Empty<LayoutRef>()
					: layoutConfig.Types[t].OrderedLayouts)
				.ExcludeNullValues();

			// Only show those layouts that are available to the user according to the configuration.
			var token = new ContextToken(this._context, Role.Editor, _context.Storage.CurrentUserEntity, facet, facet.DefaultFacetView, _context.GetFilters(StorageUtility.YieldThis("editor")), CancellationToken.None);
			// Each valid reference must have a matching key in the layouts table, or the lookup
			// throws.
			var layouts = layoutRefList.GetValid(token).Select(r => layoutConfig.Layouts[r.Key]);

			return layouts.AsSelectable(l => l.Key, l => l.TextKey);
		}

		#endregion

		private readonly IContext _context;
		private readonly string _elementType;
		private readonly string _facet;
		private readonly string _selectedElementTypeAttribute;
		private readonly string _selectedFacetAttribute;
	}
}
