namespace Evvitor.Base.Framework.FrameworkServices
{
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Utilities;

	/// <summary>
	/// Filter the excluded base rule item types.
	/// </summary>
	public class RuleTypeSelectionFilter : IAttributeSelectionFilter
	{
		/// <summary>
		/// The OTX_BASE_RULE.
		/// </summary>
		private const string ITEM_TYPE_BASE_RULE = "OTX_BASE_RULE";

		/// <summary>
		/// The excluded item types.
		/// </summary>
		private readonly string[] EXCLUDED_ITEM_TYPES = new string[] { "OTX_BASE_RULE", "OTX_RULE_AND_RCD", "OTX_RULE_OR_RCD" };

		/// <summary>
		/// Gets either the attribute is nullable or not.
		/// </summary>
		public bool IsNullable => false;

		/// <inheritdoc />
		public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
		{
			// The entity is null in some contexts
			if (entity is null)
			{
				// Without an entity the platform's own choices are returned unfiltered.
				return baseDictionary;
			}

			return GetRuleSelectableValuesDictionary(entity);
		}

		/// <inheritdoc />
		public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
		{
			// The entity is null in some contexts
			if (entity is null)
			{
				return baseSelection;
			}

			return GetRuleSelectableValues(entity);
		}

		/// <summary>
		/// Gets the rule selectable values using the specified entity.
		/// </summary>
		/// <param name="entity">The entity.</param>
		/// <returns>The selectable rule item types.</returns>
		private IEnumerable<ISelectableValue> GetRuleSelectableValues(IEntity entity)
		{
			return GetRuleSelectableValuesDictionary(entity).Values;
		}

		/// <summary>
		/// Gets the rule selectable values dictionary using the specified entity.
		/// </summary>
		/// <param name="entity">The entity.</param>
		/// <returns>The selectable rule item types by key.</returns>
		private ReadOnlyDictionary<string, ISelectableValue> GetRuleSelectableValuesDictionary(IEntity entity)
		{
			// The context comes from the entity's storage when it is an application layer storage,
			// otherwise from the current context service.
			var context = (entity.Storage as ApplicationLayerStorage)?.Context ?? ServiceLocator.Current.GetService<IContextService>()?.Current;

			if (context is null)
			{
				// Without a context there are no rule types to offer, so the choice list is empty.
				return new ReadOnlyDictionary<string, ISelectableValue>(new Dictionary<string, ISelectableValue>());
			}

			// Only types derived from the base rule are offered, and the base rule and the AND and
			// OR rule types are left out.
			var itemTypes = context.Method.ItemTypes.Values.Where(it => it.InheritanceHierarchy.Contains(ITEM_TYPE_BASE_RULE) && !it.Key.In(EXCLUDED_ITEM_TYPES));

			return itemTypes.ToDictionary(it => it.Key, it => it.AsSelectable(i => i.Key, i => i.GetLocalizedDisplayName(entity.Storage))).AsReadOnly();
		}
	}
}
