/*
 * Lists the items reached from a context item in two hops. The first hop goes to connected items
 * whose type is in RelationFilters, and the second goes from each of those to connected items
 * whose type is in RelatedFilters. GetRelationRelatedTuples builds these (relation, related)
 * pairs. GetInternal lists one side of the pairs, chosen by GroupBy, and GetRelatedGroups uses the
 * other side as groups for a given proxy. Links and titles refer to the diagram the context item
 * appears on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Storage;
using static Evvitor.LinqUtility;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents an 'RelatedContext' with related items connected with the context item and filled
	/// </summary>
	public class TransitiveConnectedItemsContext : RelatedContextBase
	{
		/// <summary>
		/// Pairs a relation item with one item connected to it; the same relation can appear in
		/// many pairs.
		/// </summary>
		private class RelationRelatedTuple
		{
			public RelationRelatedTuple(IItem relation, IItem related)
			{
				Relation = relation;
				Related = related;
			}

			public IItem Related { get; }

			public IItem Relation { get; }
		}

		/// <summary>
		/// Specifies the grouping mode.
		/// </summary>
		[XmlType("TransitiveConnectedItemsContextGroupMode")]
		public enum GroupMode
		{
			/// <summary>
			/// The related elements will be grouped by the related entity
			/// </summary>
			RelatedEntity,

			/// <summary>
			/// The related elements will be grouped by the relation entity
			/// </summary>
			RelationEntity
		}

		public override bool CanAddNew => false;

		/// <summary>
		/// Gets or sets the grouping mode of this instance.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(GroupMode.RelatedEntity)]
		public GroupMode GroupBy { get; set; }

		/// <summary>
		/// Uses the diagram of the proxy's defining shape, or else the diagram of the mapped item's
		/// first shape. An association diagram is replaced by its entity, which becomes null when
		/// that entity is not a diagram.
		/// </summary>
		private static ProxyBase GetDiagramProxy(ContextToken token, ProxyBase proxy)
		{
			IDiagram diagram = proxy?.DefiningShape?.Diagram ?? proxy?.GetMappedItem()?.GetShapes().FirstOrDefault()?.Diagram;
			diagram = diagram.IsAssociationDiagram() && diagram.TryGetEntityFromAssociationDiagram(out var entity) ? entity as IDiagram : diagram;
			return diagram != null ? ProxyBase.Get(token.Context, diagram) : null;
		}

		/// <summary>
		/// The permalink selects the proxy within its diagram's context, or uses the proxy itself
		/// as the context when no diagram is found, and points to the latest version.
		/// </summary>
		public override string GetLink(ContextToken token, ProxyBase proxy)
		{
			var diagramProxy = GetDiagramProxy(token, proxy);
			return new PermaLinkProperties
			{
				RoleId = token.Role.ToString(),
				AreaId = "BasePlugin",
				ControllerId = "Facet",
				ActionId = "Index",
				FacetTypeName = proxy.FacetType?.Name,
				ContextKey = diagramProxy?.OriginKey ?? proxy.OriginKey,
				VersionKey = null,
				SelectionKey = proxy.OriginKey,
				LinkToLatestVersion = true
			}.GetExpandedLinkUrlString("~", "{storagecollection}", "{tenant}", token.User, token.Context);
		}

		/// <summary>
		/// Keeps each pair whose listed side has the related proxy's origin key, ignoring case, and
		/// returns the other side as groups. Each group is replaced by its last version and
		/// de-duplicated by origin key. Example: with RelatedEntity, a relation R linked to items A
		/// and B is an entry, and A and B are its groups.
		/// </summary>
		public override IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy,
			ProxyBase relatedProxy)
		{
			var relationRelatedTuples = GetRelationRelatedTuples(token, contextProxy);

			return relationRelatedTuples
				.Where(tuple => string.Equals((GroupBy == GroupMode.RelationEntity ? tuple.Related : tuple.Relation).OriginKey, relatedProxy.OriginKey, StringComparison.OrdinalIgnoreCase))
				.Select(tuple => GroupBy == GroupMode.RelationEntity ? tuple.Relation : tuple.Related)
				.Select(i => token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(i, token, LastVersionStrategy.DetectFromRole) ?? i)
				.DistinctBy(i => i.OriginKey)
				.Select(i => new ProxyBasedRelatedGroup(ProxyBase.Get(token.Context, i)));
		}

		public override string GetRelatedTitle(ContextToken token, ProxyBase proxy)
		{
			var diagramProxy = GetDiagramProxy(token, proxy);
			var diagramName = diagramProxy?.Name;
			// Adds the diagram name in parentheses to the base title when a diagram is found.
			return diagramName != null ? base.GetRelatedTitle(token, proxy) + " (" + diagramName + ")" : base.GetRelatedTitle(token, proxy);
		}

		public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy,
			EntityAdapter parentEntityAdapter,
			EntityAdapter entityAdapter)
		{
			// Only widget navigation reads the adapter; an unknown facet name or view key falls
			// back to the token's own facet or view.
			switch (Navigation)
			{
				case NavigationType.Widget:
					if (!token.Context.Facets.TryGetValue(entityAdapter.FacetName, out var facet))
					{
						facet = token.Facet;
					}

					if (!facet.Type.FacetViews.TryGetValue(entityAdapter.FacetViewKey, out var facetView))
					{
						facetView = token.FacetView;
					}

					return new FacetViewSelection(new ContextToken(proxy.Context,
						token.Role,
						token.User,
						facet,
						facetView,
						token.CancellationToken),
						entityAdapter.EntityOriginKey);
				default:
					return base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);
			}
		}

		public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
		{
			// Runs the whole two-hop traversal just to see whether any entry exists.
			return GetInternal(token, contextProxy).IsEmpty();
		}

		protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
		{
			var relationRelatedTuples = GetRelationRelatedTuples(token, contextProxy);

			// Lists relation items by default and related items with RelationEntity, de-duplicated
			// by origin key. Unlike the groups, these entries are not replaced by their last
			// version.
			return relationRelatedTuples
				.Select(tuple => GroupBy == GroupMode.RelationEntity ? tuple.Related : tuple.Relation)
				.DistinctBy(i => i.OriginKey)
				.Select(i => ProxyBase.Get(token.Context, i));
		}

		protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
		{
			return true;
		}

		private IEnumerable<RelationRelatedTuple> GetRelationRelatedTuples(ContextToken token, ProxyBase contextProxy)
		{
			IItem item = contextProxy?.GetMappedItem();

			// A null proxy, or one with no mapped item, gives no pairs.
			if (item == null)
			{
				return Enumerable.Empty<RelationRelatedTuple>();
			}

			var releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
			// When the item is a version entity, its element container is searched too, so
			// relations attached to the container are found as well.
			var container = releaseBehaviour?.IsVersionEntity(item) == true
				? releaseBehaviour.GetElementContainer(item)
				: null;
			IEnumerable<IItem> containerOrItem = container != null ? item.Yield(container) : item.YieldThis();

			// Each valid relation is kept together with the version entity chosen for the role and
			// user; Distinct then removes repeats.
			IEnumerable<IItem> allRelations = containerOrItem.SelectMany(i => i.GetConnectedItems()
				.Where(IsValidRelationItem))
				.SelectMany(i => i.Yield(releaseBehaviour.GetVersionEntity(i, token.Role, token.User) as IItem))
				.Distinct();

			// A related item counts only if its type is in RelatedFilters and its version entity
			// passes the personalized filter. Pairs that point back to the context item are
			// dropped, and so are pairs that share the versioned item's container.
			return allRelations.SelectMany(relation => relation.GetConnectedItems()
					.Where(r => IsValidRelatedItem(r) && IsValidByPersonalized(token, releaseBehaviour.GetVersionEntity(r, token.Role, token.User)))
					.Select(related => new RelationRelatedTuple(relation, related))
			)
			.Where(tuple => !string.Equals(item.OriginKey, tuple.Related.OriginKey, StringComparison.OrdinalIgnoreCase)
				&& (container == null || !string.Equals(container.OriginKey, releaseBehaviour.GetElementContainer(tuple.Related)?.OriginKey,
					StringComparison.OrdinalIgnoreCase))
			);
		}

		/// <summary>
		/// Items are matched by type against the keys of the filter dictionaries.
		/// </summary>
		private bool IsValidRelatedItem(IItem related) => RelatedFilters.ContainsKey(related.Type);

		private bool IsValidRelationItem(IItem relation) => RelationFilters.ContainsKey(relation.Type);
	}
}
