/*
 * Finds the entities whose relation attributes hold the context entity's ID and shows them as a
 * read-only related context. GetInternal and IsEmpty both go through GetProxiesFromStorage. That
 * method builds an Or filter over the keys in RelationAttributes, narrows the storage search by
 * the types and item kinds named in RelatedFilters, and turns each hit into a proxy for its
 * version entity. GetRelatedGroups puts a related proxy into one group chosen by GroupBy.
 * GetSelection builds a token carrying the facet and facet view named by the entity adapter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using static Evvitor.LinqUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents a 'RelatedContext' with the entities that reference the
	/// context entity in one of their relation attributes.
	/// </summary>
	public class RelatedEntitiesReverseContext : RelatedContextBase
	{
		/// <summary>
		/// Starts with an empty list, so RelationAttributes, which has no setter, is never null
		/// when GetProxiesFromStorage builds its filter.
		/// </summary>
		public RelatedEntitiesReverseContext()
		{
			RelationAttributes = new List<string>();
		}

		/// <summary>
		/// Nothing can be added here, because entries come only from a storage search.
		/// </summary>
		public override bool CanAddNew => false;

		/// <summary>
		/// Gets or sets the grouping mode of this instance.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(GroupMode.None)]
		public GroupMode GroupBy { get; set; }

		/// <summary>
		/// Gets the keys of the relation attributes that are searched for the
		/// ID of the context entity.
		/// </summary>
		[XmlArray(nameof(RelationAttributes), Order = 100)]
		[XmlArrayItem("AttributeType")]
		public List<string> RelationAttributes { get; }

		/// <summary>
		/// Returns at most one group for the related proxy: its stereotype, the shared unassigned
		/// group when it has no stereotype, or its entity type. With GroupMode.None, or any other
		/// value, no group is returned.
		/// </summary>
		public override IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
		{
			switch (GroupBy)
			{
				case GroupMode.Stereotype:
					var stereotype = relatedProxy.GetStereoType();
					if (stereotype != null)
					{
						return new StereotypeRelatedContextGroup(stereotype).YieldThis();
					}

					return new UnassignedRelatedContextGroup(token.Context.Storage).YieldThis();

				case GroupMode.Type:
					return new RelatedEntityTypeRelatedContextGroup(relatedProxy).YieldThis();

				default:
					return Enumerable.Empty<IRelatedContextGroup>();
			}
		}

		public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy,
			EntityAdapter parentEntityAdapter,
			EntityAdapter entityAdapter)
		{
			// Without an adapter there is no facet or view to choose, so the base selection is
			// used.
			if (entityAdapter == null)
			{
				return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);
			}

			// A blank facet name gives no facet; facetView is then null too, so the new token
			// carries neither.
			var facet = string.IsNullOrWhiteSpace(entityAdapter.FacetName) ? null :
				token.Context.Rules.Facets[entityAdapter.FacetName];
			// The view is matched by exact key among the facet type's ordered views; if no key
			// matches, the token gets a null view.
			var facetView = facet?.Type.OrderedFacetViews.FirstOrDefault(v => v.Key.Equals(entityAdapter.FacetViewKey));

			var tokenWithFacetAndFacetView = new ContextToken(proxy.Context,
				token.Role,
				token.User,
				facet,
				facetView,
				token.CancellationToken);

			return new FacetViewSelection(tokenWithFacetAndFacetView,
				entityAdapter.EntityOriginKey);
		}

		/// <summary>
		/// Asks storage for page 1 with a page size of 1, so emptiness is checked without loading
		/// every referencing entity.
		/// </summary>
		public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
		{
			return GetProxiesFromStorage(token, contextProxy, new Paging {Page = 1, PageSize = 1}).IsEmpty();
		}

		protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
		{
			return GetProxiesFromStorage(token, contextProxy);
		}

		protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
		{
			return true;
		}

		private IEnumerable<ProxyBase> GetProxiesFromStorage(ContextToken token, ProxyBase contextProxy,
			Paging paging = null)
		{
			// relatedFilter stays null when RelatedFilters is empty, and it is passed to storage
			// as the related types in that form.
			var relatedFilter = RelatedFilters.IsEmpty() ? null : RelatedFilters.Values.Select(x => x.Key);
			var entityTypes = new HashSet<Type>();
			var relatedKinds = new HashSet<ItemKind>();

			foreach (var selection in relatedFilter.CheckNull())
			{
				// Each related filter key is looked up in the method; a resolved entity type
				// narrows the search, and an item type also adds its default kind.
				var entityType = token.Context.Method.FindEntityType(selection);

				if (entityType?.GetEntityType() != null)
				{
					entityTypes.Add(entityType.GetEntityType());
				}

				if (entityType is Configuration.Method.ItemType itemType)
				{
					relatedKinds.Add(itemType.DefaultKind);
				}
			}

			// Relation attribute values are matched as text that contains the context ID between
			// double bars, one condition per key, combined with Or. For example, ID 42 is searched
			// as "||42||".
			var filter = new Or(RelationAttributes.Select(a =>
				new ViewAttributeFilter(a, $"||{contextProxy.Id}||", ViewAttributeFilter.ViewAttributeFilterOperator.Contains)));

			ApplicationLayerStorage storage = token.Context.Storage;
			IEnumerable<OrderByAttribute> orderBy = Enumerable.Empty<OrderByAttribute>();
			int maxResults = -1;
			IEnumerable<string> relatedTypes = relatedFilter;
			CultureInfo culture = CultureInfo.InvariantCulture;
			// An empty set of types is passed as null rather than as an empty set.
			HashSet<Type> entityTypeHashSet = entityTypes.IsNotEmpty()
				? entityTypes
				: null;
			IEnumerable<string> relatedTypeEnumerable = relatedTypes;
			// Item kinds are passed only when some were found and every collected entity type is
			// IItem (true for an empty set); otherwise null is passed.
			IEnumerable<ItemKind> relatedKindsHashSet = relatedKinds.IsNotEmpty() &&
														entityTypes.All(t => t == typeof(IItem))
				? relatedKinds
				: null;

			// Unless IgnoreScopeFilter is set, the token's personalized filter is applied on top
			// of the relation filter; only entities the token may open are asked for.
			IEnumerable<IEntity> relatedEntities = storage.FindEntities(
				orderBy,
				maxResults,
				entityTypeHashSet,
				relatedTypeEnumerable,
				IgnoreScopeFilter ? filter : token.GetPersonalizedFilter(filter),
				culture,
				paging,
				relatedKindsHashSet,
				token,
				LastVersionStrategy.DetectFromRole,
				PermissionType.OpenElement);

			var rcb = token.Context.Behaviours.ReleaseBehaviour;

			// Each entity is swapped for the version entity chosen for the role and user, or kept
			// if there is none; entities with no proxy are dropped.
			return relatedEntities.CheckNull().ExcludeNullValues()
				.Select(e => rcb.GetVersionEntity(e, token.Role, token.User) ?? e)
				.Select(e => ProxyBase.Get(token.Context, e)).ExcludeNullValues();
		}

		/// <summary>
		/// Specifies the grouping mode.
		/// </summary>
		[XmlType("RelatedEntitiesReverseContextGroupMode")]
		public enum GroupMode
		{
			/// <summary>
			/// The related elements will <b>not</b> be grouped (i.e. there will be
			/// only one group).
			/// </summary>
			None,

			/// <summary>
			/// The related entities are grouped by their stereotype. Entities
			/// without any stereotype appear in the 'default' group.
			/// </summary>
			Stereotype,

			/// <summary>
			/// The related entities are grouped by their entity type.
			/// </summary>
			Type
		}
	}
}
