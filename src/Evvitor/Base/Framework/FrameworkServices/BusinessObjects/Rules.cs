namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
	using Newtonsoft.Json;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Globalization;

	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Storage;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Storage;
	using Evvitor.Base.Framework.Utilities;



	using FacetTypeBase = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetType;

	/// <summary>
	/// This class can be used to determine the facets.
	/// </summary>
	public class Rules : IRules
	{
		/// <summary>
		/// The item type of the facet configuration items.
		/// </summary>
		public const string FACET_CONFIG_TYPE = "OTX_CONFIGURATION_FACET";

		/// <summary>
		/// The dictionary with all known consolidated origin keys.
		/// </summary>
		private readonly IDictionary<string, Tuple<string, DateTime>> _consolidatedOriginKeys;

		/// <summary>
		/// The dictionary that can be used to search all other origin keys by a master origin key.
		/// </summary>
		private IDictionary<string, IDictionary<string, Missing>> _masterKeys;

		/// <summary>
		/// Constructor to create a new instance of type <see cref="Rules" />.
		/// </summary>
		public Rules(IContext context)
		{
			// Construction order matters: the configuration items are synchronized first so that
			// UpdateFacets can hand each new Facet its stored settings item from FacetConfigItems.
			this.Context = context ?? throw new ArgumentNullException("context");

			// Synchronize the configuration items.
			this.SynchronizeConfigurationItems();

			// Create the facets.
			this.UpdateFacets(this.Context);

			// The master key index is built only after the facets exist; it depends on the
			// persisted consolidated keys and not on the rule set.
			this._masterKeys = new ThreadsafeDictionary<string, IDictionary<string, Missing>>(StringComparer.InvariantCultureIgnoreCase);
			// When nothing is stored yet, an empty ConsolidatedOriginKeys is used, so a fresh
			// storage starts with no merged keys.
			ConsolidatedOriginKeys consolidatedKeys = this.Context.Storage.GetObject<ConsolidatedOriginKeys>() ?? new ConsolidatedOriginKeys();
			// Each stored entry maps a merged (source) key to its master (target) key and the time
			// of the merge, compared case-insensitively. ToDictionary throws if two stored sources
			// differ only in case.
			this._consolidatedOriginKeys = new Dictionary<string, Tuple<string, DateTime>>(consolidatedKeys.Keys.ToDictionary(c => c.Source, c => new Tuple<string, DateTime>(c.Target, c.Date)), StringComparer.InvariantCultureIgnoreCase);

			// Inverts the source-to-master map into master-to-sources. For example, A→M and B→M
			// give _masterKeys[M] = {A, B}.
			foreach (KeyValuePair<string, Tuple<string, DateTime>> item in this._consolidatedOriginKeys)
			{
				if (!this._masterKeys.ContainsKey(item.Value.Item1))
				{
					this._masterKeys[item.Value.Item1] = new Dictionary<string, Missing>(StringComparer.OrdinalIgnoreCase);
				}

				// Only the keys of the inner dictionaries are used; Missing.Value is a placeholder
				// that turns the dictionary into a set.
				this._masterKeys[item.Value.Item1][item.Key] = Missing.Value;
			}
		}

		#region // Public Properties

		/// <summary>
		/// Gets or sets the context.
		/// </summary>
		public IContext Context { get; private set; }

		/// <summary>
		/// Gets the facet configuration items.
		/// </summary>
		public ReadOnlyDictionary<string, IItem> FacetConfigItems { get; private set; }

		/// <summary>
		/// Gets a collection of all structure facets.
		/// </summary>
		/// <value>
		/// The structure facets.
		/// </value>
		public IDictionary<string, Facet> Facets
		{
			// The wrapper is built on every call, so callers cannot change Context.Facets through
			// it. Facets replaced later by UpdateFacets are not seen through an older wrapper.
			get { return new ReadOnlyDictionary<string, Facet>(this.Context.Facets); }
		}

		/// <summary>
		/// Gets the rule set.
		/// </summary>
		public RuleSet RuleSet
		{
			get { return this.Context.RuleSet; }
		}

		/// <summary>
		/// Gets the storage.
		/// </summary>
		public IStorage Storage
		{
			get { return this.Context.Storage; }
		}

		#endregion // Public Properties

		#region // Public Indexers

		/// <summary>
		/// Access a structure facet by its name.
		/// </summary>
		public Facet this[string facetName]
		{
			get
			{
				// An unknown facet name returns null instead of throwing.
				if (!this.Context.Facets.ContainsKey(facetName))
				{
					return null;
				}

				return this.Context.Facets[facetName];
			}
		}

		#endregion // Public Indexers

		#region // Public Methods

		/// <summary>
		/// Determines the facet of the given entity when this entity exists or not.
		/// </summary>
		/// <param name="entity">The entity to determine the facet of.</param>
		/// <returns>The facet in which this entity exists.</returns>
		public Facet DetermineFacet(IEntity entity)
		{
			Facet result;
			return this.TryDetermineFacet(entity, out result) ? result : null;
		}

		/// <summary>
		/// Determines the facet of the given entity when this entity exists or not.
		/// </summary>
		/// <param name="entityType">The entity type to determine the facet of.</param>
		/// <returns>The facet in which this entity exists.</returns>
		public Facet DetermineFacetByEntityType(string entityType)
		{
			Facet result;
			ElementType elementType;
			return this.TryDetermineFacetByEntityType(entityType, out elementType, out result) ? result : null;
		}

		/// <summary>
		/// Tries to determine facet of the given entity when this entity exists or not.
		/// </summary>
		/// <param name="entity">The entity to get the facet type of.</param>
		/// <param name="facet">The facet if found; otherwise null</param>
		/// <returns>True if the facet was found; otherwise false.</returns>
		public bool TryDetermineFacet(IEntity entity, out Facet facet)
		{
			facet = null;

			if (entity == null)
			{
				return false;
			}

			// The rule set is tried first. Only types it does not know fall back to the fixed
			// feature-dependent names.
			ElementType elementType = this.Context.RuleSet.GetElementType(entity);
			string facetName = elementType?.FacetType.Name;

			if (elementType == null)
			{
				facetName = this.DetermineFeatureDependentFacetNames(entity.Type);
			}

			if (string.IsNullOrEmpty(facetName))
			{
				return false;
			}

			return this.Context.Facets.TryGetValue(facetName, out facet);
		}

		/// <summary>
		/// Tries to determine facet of the given entity type when this entity exists or not.
		/// </summary>
		/// <param name="entityType">The entity type to get the facet type of.</param>
		/// <param name="elementType">The determined element type</param>
		/// <param name="facet">The facet if found; otherwise null</param>
		/// <returns>True if the facet was found; otherwise false.</returns>
		public bool TryDetermineFacetByEntityType(string entityType, out ElementType elementType, out Facet facet)
		{
			elementType = null;
			facet = null;

			if (string.IsNullOrEmpty(entityType))
			{
				return false;
			}

			// The search follows facet order and then element order, and the first element type
			// with a matching mapping wins. The entity type string is compared case-sensitively
			// here.
			elementType = this.Context.RuleSet.OrderedFacetTypes.SelectMany(x => x.OrderedElementTypes).FirstOrDefault(x => x.OrderedMappings.Any(m => m.EntityTypeString.Equals(entityType)));
			string facetName = elementType?.FacetType.Name;

			if (elementType == null)
			{
				facetName = this.DetermineFeatureDependentFacetNames(entityType);
			}

			if (string.IsNullOrEmpty(facetName))
			{
				return false;
			}

			return this.Context.Facets.TryGetValue(facetName, out facet);

		}

		/// <summary>
		/// Tries to find element type by different type names: friendly name, api name or primary logical type name
		/// </summary>
		/// <param name="type">Type name</param>
		/// <param name="result">Found element type</param>
		/// <returns>True if element type has been found, false otherwise</returns>
		public bool TryFindElementType(string type, out ElementType result)
		{
			// Lookup order is API name, then the rule set's own type name, then the localized
			// display name compared case-insensitively. The first match wins, so an API name
			// shadows an equal display name.
			return this.RuleSet.ElementTypesByApiName.TryGetValue(type, out result)
				|| this.RuleSet.TryGetElementType(type, out result)
				|| this.RuleSet.ElementTypes.Values.TryGetFirst(e => StringComparer.OrdinalIgnoreCase.Equals(e.GetLocalizedDisplayName(this.Context.Storage), type), out result);
		}

		/// <summary>
		/// Returns the master origin key for the given consolidated origin key.
		/// </summary>
		/// <param name="consolidatedOriginKey">Consolidated Origin Key</param>
		/// <returns>Master Origin Key</returns>
		internal string GetMasterOriginKey(string consolidatedOriginKey)
		{
			// Returns null both for an empty key and for a key that was never merged.
			return string.IsNullOrEmpty(consolidatedOriginKey) || !this._consolidatedOriginKeys.ContainsKey(consolidatedOriginKey)
				? null
				: this._consolidatedOriginKeys[consolidatedOriginKey].Item1;
		}

		/// <summary>
		/// Removes the given consolidated origin key.
		/// </summary>
		/// <param name="consolidatedOriginKey">Consolidated Origin Key</param>
		internal void RemoveConsolidatedOriginKey(string consolidatedOriginKey)
		{
			if (!string.IsNullOrEmpty(consolidatedOriginKey))
			{
				Tuple<string, DateTime> oldKey = null;
				// The key is removed from its master's set, and any set in which it was itself the
				// master is dropped. Keys that were linked under it are not moved anywhere.
				if (this._consolidatedOriginKeys.TryGetValue(consolidatedOriginKey, out oldKey) && !string.IsNullOrEmpty(oldKey.Item1))
				{
					if (this._masterKeys.ContainsKey(oldKey.Item1))
					{
						this._masterKeys[oldKey.Item1].Remove(consolidatedOriginKey);
					}

					this._masterKeys.Remove(consolidatedOriginKey);
				}

				this._consolidatedOriginKeys.Remove(consolidatedOriginKey);
				// Every removal writes the whole map back to storage, even when the key was not
				// present.
				this.UpdateConsolidatedOriginKeys();
			}
		}

		/// <summary>
		/// Updates all given consolidated origin keys.
		/// </summary>
		/// <param name="consolidatedOriginKeys">Consolidated Origin Keys</param>
		/// <param name="newMasterOriginKey">New Master Origin Key</param>
		internal void UpdateConsolidatedOriginKeys(IEnumerable<string> consolidatedOriginKeys, string newMasterOriginKey)
		{
			// Nothing is persisted when the master key is empty or the list is null. Otherwise all
			// keys are re-linked first and the map is stored once at the end.
			if (!string.IsNullOrEmpty(newMasterOriginKey) && consolidatedOriginKeys != null)
			{
				foreach (string itemKey in consolidatedOriginKeys)
				{
					if (!string.IsNullOrEmpty(itemKey))
					{
						this.UpdateConsolidatedOriginKey(itemKey, newMasterOriginKey);
					}
				}

				this.UpdateConsolidatedOriginKeys();
			}
		}

		/// <summary>
		/// Updates all cached facets.
		/// </summary>
		internal void UpdateFacets(IContext context)
		{
			this.Context = context;
			Dictionary<string, Facet> resultFacets = new Dictionary<string, Facet>(StringComparer.OrdinalIgnoreCase);

			if ((context.RuleSet != null) && (context.RuleSet.FacetTypes != null))
			{
				foreach (KeyValuePair<string, FacetTypeBase> pair in context.RuleSet.FacetTypes)
				{
					try
					{
						FacetTypeBase facetType = pair.Value;
						// A facet with no stored settings item gets null here. This happens when
						// FacetConfigItems has not been filled yet.
						Facet facet = new Facet(facetType, this, this.FacetConfigItems?.GetValue(pair.Key));

						resultFacets.Add(pair.Key, facet);
					}
					catch (Exception ex)
					{
						// A facet that fails to construct is logged and left out, so the other
						// facets are still published.
						ex.LogException(0, $"Facet {pair.Key} could not be created");
					}
				}
			}

			// The new dictionary replaces Context.Facets as a whole, so readers never see a
			// half-built set.
			this.Context.Facets = resultFacets.AsReadOnly();
		}

		#endregion // Public Methods

		#region // Private Methods

		/// <summary>
		/// Some facets are not covered by the rule set because they are dependent on their related feature. Therefore they have to be determined differently.
		/// </summary>
		/// <param name="entityType">The type to map to a facet name</param>
		/// <returns>The facet name that was mapped</returns>
		private string DetermineFeatureDependentFacetNames(string entityType)
		{
			switch (entityType)
			{
				case "OTX_INPUT_OUTPUT_ARCHITECTURE":
					return "InputsOutputs";

				case "OTX_KPI_ARCHITECTURE":
					return "PerformanceIndicators";

				default:
					return null;
			}
		}

		/// <summary>
		/// Synchronizes the configuration items to be like the rule set.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private void SynchronizeConfigurationItems()
		{
			if (this.Context?.RuleSet == null)
			{
				return;
			}

			ReadOnlyDictionary<string, FacetType> facetTypes = this.Context.RuleSet.FacetTypes;
			EntityViewQuery query = new EntityViewQuery(
				new List<OrderByAttribute>
				{
					new OrderByAttribute("AT_ID", true, AttributeDataType.SingleLineText, true)
				},
				null,
				new List<System.Type> { typeof(IItem) },
				new List<string> { Rules.FACET_CONFIG_TYPE },
				null,
				null,
				null,
				null,
				LastVersionStrategy.DetectFromRole,
				PermissionType.None,
				null);

			// Get all config items
			if (!this.Context.Storage.Execute(query))
			{
				throw new StorageException("The query about all facet items was not successfully.", Array.Empty<object>());
			}

			// An item without AT_ID gets a random GUID key. It then matches no facet type and is
			// deleted below. Duplicate AT_ID values make ToDictionary throw.
			IDictionary<string, IItem> allItems = query.SearchResult.OfType<IItem>().ToDictionary(i => i.GetAttributeValue("AT_ID", $"{Guid.NewGuid():D}", CultureInfo.InvariantCulture), this.Context.Method.MethodEntryComparer);

			using (TransactionScope scope = new TransactionScope(this.Context.Storage))
			{
				// Create or update config items
				foreach (KeyValuePair<string, FacetType> facet in facetTypes)
				{
					if (!allItems.TryGetValue(facet.Key, out IItem configurationItem))
					{
						// Create item
						configurationItem = this.Context.Storage.CreateTransientItem(ItemKind.CFG).EnsureOriginKey();
						// New items are marked not deletable and are stored at once, before their
						// name and description are set.
						configurationItem.Type = Rules.FACET_CONFIG_TYPE;
						configurationItem.SetAttributeValue("AT_ID", CultureInfo.InvariantCulture, facet.Key);
						configurationItem.SetAttributeValue("application/x-attribute.is-not-deletable", CultureInfo.InvariantCulture, true);

						this.Context.Storage.StoreWithDependencies(configurationItem);

						// Add item to collection of all items
						allItems.Add(facet.Key, configurationItem);
					}

					// Update name of item
					configurationItem.SetAttributeValue("AT_NAME", c => facet.Value.GetLocalizedDisplayName(this.Context.Storage, c));

					// Update description of type
					configurationItem.SetAttributeValue("AT_DESC", c => facet.Value.GetLocalizedDescription(this.Context.Storage, c));
				}

				// Determine delete list
				var deletedItems = allItems.Where(i => !facetTypes.ContainsKey(i.Key));
				// Items whose facet type no longer exists in the rule set are deleted. Only the
				// remaining items are published as FacetConfigItems.
				var updateItems = allItems.Except(deletedItems);

				foreach (KeyValuePair<string, IItem> deletedItem in deletedItems)
				{
					this.Context.Storage.Delete(deletedItem.Value.PrimaryKey);
				}

				this.FacetConfigItems = updateItems.ToDictionary(i => i.Key, i => i.Value).AsReadOnly();
				// If the transaction is left without this commit, the creates and deletes above
				// are not committed. FacetConfigItems is still assigned just before it.
				scope.Commit();
			}
		}

		/// <summary>
		/// Updates the consolidated origin key by starting with a given one.
		/// </summary>
		/// <param name="consolidatedOriginKey">Consolidated Origin Key to update.</param>
		/// <param name="newMasterOriginKey">New Master Origin Key</param>
		private void UpdateConsolidatedOriginKey(string consolidatedOriginKey, string newMasterOriginKey)
		{
			if (string.IsNullOrEmpty(consolidatedOriginKey) || string.IsNullOrEmpty(newMasterOriginKey) || string.Equals(consolidatedOriginKey, newMasterOriginKey, StringComparison.InvariantCultureIgnoreCase))
			{
				return;
			}

			Tuple<string, DateTime> oldKey = null;
			// The key is first removed from its previous master's set, so each key appears under
			// only one master.
			if (this._consolidatedOriginKeys.TryGetValue(consolidatedOriginKey, out oldKey) && !string.IsNullOrEmpty(oldKey.Item1))
			{
				if (this._masterKeys.ContainsKey(oldKey.Item1))
				{
					this._masterKeys[oldKey.Item1].Remove(consolidatedOriginKey);
				}
			}

			if (!this._masterKeys.ContainsKey(newMasterOriginKey))
			{
				// The inner set is created lazily the first time a master key is used.
				this._masterKeys[newMasterOriginKey] = new ThreadsafeDictionary<string, Missing>(StringComparer.OrdinalIgnoreCase);
			}

			// The key is recorded as linked under the new master, and a new timestamp is set for
			// it at the end.
			this._masterKeys[newMasterOriginKey][consolidatedOriginKey] = Missing.Value;

			// Move all the linked keys to the new master key!
			if (this._masterKeys.ContainsKey(consolidatedOriginKey))
			{
				IDictionary<string, Missing> linkedKeys = this._masterKeys[consolidatedOriginKey];
				this._masterKeys.Remove(consolidatedOriginKey);

				foreach (string linkedKey in linkedKeys.Keys)
				{
					if (string.Equals(linkedKey, newMasterOriginKey, StringComparison.InvariantCultureIgnoreCase))
					{
						this._consolidatedOriginKeys.Remove(linkedKey);
						continue;
					}

					this.UpdateConsolidatedOriginKey(linkedKey, newMasterOriginKey);
				}
			}

			// The timestamp is UTC.
			this._consolidatedOriginKeys[consolidatedOriginKey] = new Tuple<string, DateTime>(newMasterOriginKey, DateTime.UtcNow);
		}

		/// <summary>
		/// Updates the consolidated origin keys in the storage.
		/// </summary>
		private void UpdateConsolidatedOriginKeys()
		{
			ConsolidatedOriginKeys consolidatedKeys = new ConsolidatedOriginKeys();

			foreach (KeyValuePair<string, Tuple<string, DateTime>> item in this._consolidatedOriginKeys)
			{
				consolidatedKeys.Add(item.Key, item.Value.Item1, item.Value.Item2);
			}

			// The whole map is rebuilt and stored with every change, not just the changed entries.
			this.Context.Storage.SetObject(consolidatedKeys);
		}


		#endregion // Private Methods
	}
}
