/*
 * Builds the list of facet-view table properties a user can pick for a customization entity.
 * FilterSelection drives the work. GetProperties reads the entity's valid element types, related
 * types and relation kind, resolves the related entity types through GetEntityTypes, and opens a
 * viewer detail context token on the matching facet to list its properties. Each property then
 * passes through the overridable ShowProperty, is sorted by localized display name and is keyed by
 * its group item key. A lookup that finds nothing yields an empty list.
 */
#pragma warning disable
#pragma warning disable RCS1036

namespace Evvitor.Base.Framework.FrameworkServices
{
	#region Using Directives

	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Globalization;
	using System.Linq;

	using Configuration;
	using Configuration.Rules;

	using Method;
	using Services;
	using Utilities;

	#endregion
	#region Implementation

	/// <summary>
	/// Selectible FacetView TableProperties for Selection
	/// </summary>
	public class CreateFacetViewTableDetailPropertiesSelectionFilter : IAttributeSelectionFilter
	{
		/// <summary>
		/// Creates a new Instance of 'CreateFacetViewTableDetailPropertiesSelectionFilter'.
		/// </summary>
		public CreateFacetViewTableDetailPropertiesSelectionFilter(Evvitor.Base.Framework.Services.ContextService.IContext context)
		{
			// Context is required here because FilterSelection later reads its rule set, rules,
			// method and storage.
			this.Context = context ?? throw new ArgumentNullException(nameof(context));
		}

		/// <summary>
		/// Gets whether this selection filter is required or is optional.
		/// </summary>
		public Boolean IsNullable => true;

		/// <summary>
		/// Gets the context.
		/// </summary>
		protected Evvitor.Base.Framework.Services.ContextService.IContext Context { get; }

		/// <summary>
		/// Maps the relation kind to related entity types, keyed by entity type key. Only the two
		/// handled kinds produce entries; any other value, null included, gives an empty
		/// dictionary.
		/// </summary>
		private static Dictionary<String, Method.IEntityType> GetEntityTypes(Evvitor.Base.Framework.Services.ContextService.IContext context, String relationType, String[] relatedTypes, ContextToken contextDetailToken)
		{
			var retVal = new Dictionary<String, Method.IEntityType>();

			switch (relationType)
			{
				case "AVTX_CUSTOMIZATION_RELATION_TYPE_CONTENT":
					{
						// Content relations name element types directly. Unknown names are
						// dropped, and each element type found contributes its primary mapped
						// entity type.
						foreach (var entityType in context.RuleSet.ElementTypes.TryGetValues(relatedTypes).ExcludeNullValues()
														  .Select(x => x.GetPrimaryMappedEntityType(context)))
						{
							// Several element types can map to one entity type. The first one
							// wins, and the check keeps Add from throwing on a repeated key.
							if (!retVal.ContainsKey(entityType.Key))
							{
								retVal.Add(entityType.Key, entityType);
							}
						}
						break;
					}
				case "AVTX_CUSTOMIZATION_RELATION_TYPE_CONNECTION":
					{
						// Connection relations name properties of the node detail view. Properties
						// whose group item is not a RelatedContextBase are dropped, and their
						// related filter keys are resolved to entity types, skipping keys that
						// match none.
						foreach (var entityType in relatedTypes
								 .Select(x => contextDetailToken.FacetView.DataSource.GetProperty(contextDetailToken, x)?.GroupItem as RelatedContextBase)
								 .ExcludeNullValues()
								 .SelectMany(x => x.OrderedRelatedFilters.Select(y => y.Key))
								 .Distinct()
								 .Select(x => context.Method.TryFindEntityType(x, out var foundEntityType) ? foundEntityType : null)
								 .ExcludeNullValues())
						{
							if (!retVal.ContainsKey(entityType.Key))
							{
								retVal.Add(entityType.Key, entityType);
							}
						}
						break;
					}
			}

			return retVal;
		}

		/// <summary>
		/// Builds two detail tokens in turn. The first is for the node the customization is valid
		/// for and is needed to resolve connection relations. The second is for the element type
		/// the related entity types filter to, and its properties form the result.
		/// </summary>
		private static IEnumerable<FacetViewProperty> GetProperties(Evvitor.Base.Framework.Services.ContextService.IContext context, IEntity entity)
		{
			if (entity == null)
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			var relatedTypes = entity.GetAttributeValue<String[]>("ATX_VALID_FOR_ELEMENT_TYPES", CultureInfo.InvariantCulture);
			if (relatedTypes.IsEmpty())
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			var relatedElementTypes = relatedTypes.Select(x => context.RuleSet.ElementTypes.TryGetValue(x, out var foundElementType) ? foundElementType : null).ExcludeNullValues();
			if (relatedElementTypes.IsEmpty())
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			// Only the first resolved element type chooses the facet, while the filters of all of
			// them go into the token.
			if (!context.Rules.Facets.TryGetValue(relatedElementTypes.First().FacetType.Name, out var nodeFacet))
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			if (!ContextToken.TryCreateDetailViewContextToken(ContextToken.CreateContextToken(nodeFacet, context, Role.Viewer), relatedElementTypes.SelectMany(x => x.GetPrimaryMappedEntityType(context).GetFilters()), out var nodeContextToken))
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			var relationTypes = entity.GetAttributeValue<String[]>("ATX_CUSTOMIZATION_RELATED_TYPES", CultureInfo.InvariantCulture);
			if (relationTypes.IsEmpty())
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			var relationType = entity.GetAttributeValue<String>("ATX_CUSTOMIZATION_RELATION_TYPE", CultureInfo.InvariantCulture);
			// A null or unhandled relation kind gives no entity types. No filters follow from
			// that, so the method ends empty at the element type check below.
			var relatedEntityTypes = GetEntityTypes(context, relationType, relationTypes, nodeContextToken);

			var selectedElementFilters = relatedEntityTypes.SelectMany(x => x.Value.GetFilters()).Distinct();

			// The first filter the rule set maps to an element type decides the facet. For
			// example, with filters A and B where only B maps, B's element type is used.
			var selectedElementType = selectedElementFilters.Select(x => context.RuleSet.GetElementType(x)).FirstOrDefault(x => x != null);
			if (selectedElementType == null)
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			if (!context.Rules.Facets.TryGetValue(selectedElementType.FacetType.Name, out var selectedFacet))
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			if (!ContextToken.TryCreateDetailViewContextToken(ContextToken.CreateContextToken(selectedFacet, context, Role.Viewer), selectedElementFilters, out var selectedFacetContextToken))
			{
				return Enumerable.Empty<FacetViewProperty>();
			}

			var properties = selectedFacetContextToken.FacetView.DataSource.GetProperties(selectedFacetContextToken);
			// Non-attribute properties are always kept. An attribute property is kept only if some
			// related entity type declares that attribute type.
			return properties.Where(x => !x.IsAttribute(context, out var attributeType) ||
										 relatedEntityTypes.Any(y => y.Value.AttributeTypes.ContainsKey(attributeType.Key)));
		}

		/// <summary>
		/// Finalizes the selection and returns the new dictionary.
		/// </summary>
		/// <param name="entityType">Current <see cref="Method.IEntityType"/>.</param>
		/// <param name="entity">Current <see cref="IEntity"/>.</param>
		/// <param name="type">Current <see cref="Method.IAttributeType"/>.</param>
		/// <param name="baseDictionary">Complete dictionary.</param>
		public ReadOnlyDictionary<String, Method.ISelectableValue> CompleteSelection(Method.IEntityType entityType, IEntity entity, String type, ReadOnlyDictionary<String, Method.ISelectableValue> baseDictionary)
		{
			return baseDictionary;
		}

		/// <summary>
		/// Filters the selection list and returns the new filtered selection.
		/// </summary>
		/// <param name="entity">Current <see cref="IEntity"/>.</param>
		/// <param name="type">Current <see cref="Method.IAttributeType"/>.</param>
		/// <param name="baseSelection">IEnumerable of instances of <see cref="Method.ISelectableValue"/> where the selection will be filtered.</param>
		public IEnumerable<Method.ISelectableValue> FilterSelection(IEntity entity, String type, IEnumerable<Method.ISelectableValue> baseSelection)
		{
			// Subclasses narrow the set through ShowProperty before sorting.
			return GetProperties(this.Context, entity).Where(ShowProperty).OrderBy(x => x.GetLocalizedDisplayName(this.Context.Storage)).AsSelectable(x => x.GroupItem.Key);
		}

		/// <summary>
		/// Defines whether an attribute should be shown or not.
		/// </summary>
		protected virtual Boolean ShowProperty(FacetViewProperty property)
		{
			// The base filter shows every property.
			return true;
		}
	}

	#endregion
}
