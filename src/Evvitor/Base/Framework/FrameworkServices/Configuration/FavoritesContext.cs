/*
 * Presents one user's favorite links as a related context that is read-only and can't be added to.
 * It can be shrunk only by the user whose favorites are shown. Favorites are link shapes on
 * favorite diagrams. GetInternal reads them through the Favorites facet, maps each shape to a
 * proxy of the Diagram facet view, and keeps those whose perma-link target the requester may
 * reach. Reading deletes links whose target element no longer exists, and GetLink deletes links
 * with an invalid entity key. Proxies sort by shape z-index and groups by the sort order
 * attribute.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Describes the favorites of a user as a related context.
	/// </summary>
	public class FavoritesContext : RelatedContextBase
	{
		/// <summary>
		/// Names looked up in the context's facet rules by the proxy-based GetFavorites. The grid
		/// view is used when no facet view is configured, and the diagram view builds the returned
		/// proxies.
		/// </summary>
		private const string FAVORITES_FACET_NAME = "Favorites";
		private const string FAVORITE_DIAGRAM_FACETVIEW_NAME = "Diagram";
		private const string FAVORITE_GRID_FACETVIEW_NAME = "AddFavoriteGrid";
		/// <summary>
		/// Integer attribute on a group's primary entity that orders groups. A group that is not a
		/// ProxyBasedRelatedGroup, or has no proxy, sorts as 0.
		/// </summary>
		private const string SORT_ORDER_ATTRIBUTE = "ATX_SORT_ORDER";


		/// <inheritdoc />
		public override bool CanAddNew => false;

		/// <summary>
		/// Gets/sets the <see cref="GroupMode"/> for this context.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(GroupMode.None)]
		public GroupMode GroupBy { get; set; }

		/// <summary>
		/// Shape-based lookup used by RemoveFavorite. It flattens the shapes of all the user's
		/// favorite link groups into favorite-link shapes, and returns null when no groups come
		/// back. With a context, links whose element no longer exists are deleted first; a null
		/// context skips that cleanup.
		/// </summary>
		private static IEnumerable<IShape> GetFavorites(IUser user, bool includeOnlyViewerAccessibleFavorites, IContext context)
		{
			var favoriteLinksGroups = PermaLinkUtility.GetOrCreateFavoriteLinkGroups(user);
			// The query is lazy, so the cleanup loop, the optional filter and every caller
			// enumeration each re-read the shapes from the diagrams.
			var favorites = favoriteLinksGroups?.SelectMany(g => g.Diagram.GetShapes()).Where(s => PermaLinkUtility.IsFavoriteLink(s));
			if (favorites == null) return favorites;

			foreach (var favorite in favorites)
			{
				if (context != null && !PermaLinkUtility.GetPermaLink(favorite).CheckIfLinkedElementExists(context))
				{
					PermaLinkUtility.DeleteFavoriteLink(favorite);
				}
			}

			// Passes true as the last HasValidTarget argument, the same flag GetInternal derives
			// from token.Role <= Role.Viewer.
			if (includeOnlyViewerAccessibleFavorites)
			{
				favorites = favorites.Where(s => PermaLinkUtility.GetFavoriteLink(s).PermaLink.HasValidTarget(user, context, true));
			}

			return favorites;
		}


		/// <summary>
		/// Proxy-based lookup behind GetInternal. It reads favorite diagrams as proxies, deletes
		/// links whose element is gone from token.Context, and maps each shape, by ascending
		/// z-index, to a Diagram facet view proxy keyed by the shape's origin key. Deactivated
		/// users get an empty list before any token is built.
		/// </summary>
		private static IEnumerable<ProxyBase> GetFavorites(IUser user, ContextToken token, string facetView)
		{
			// A null, empty or whitespace facet view name falls back to AddFavoriteGrid.
			var facetViewName = string.IsNullOrWhiteSpace(facetView) ? FAVORITE_GRID_FACETVIEW_NAME : facetView;

			var contextFacet = token.Context.Rules.Facets[FAVORITES_FACET_NAME];
			if (UserUtility.IsInRole(user, Role.Deactivated))
			{
				return Enumerable.Empty<ProxyBase>();
			}

			// Both tokens keep the caller's context, role and cancellation token but carry the
			// user argument. This lets the data sources read that user's favorites rather than the
			// requester's.
			var contextToken = new ContextToken(token.Context, token.Role, user, contextFacet, contextFacet.Type.FacetViews[facetViewName], token.CancellationToken);
			var favoritesDiagramToken = new ContextToken(token.Context, token.Role, user, contextFacet, contextFacet.Type.FacetViews[FAVORITE_DIAGRAM_FACETVIEW_NAME], token.CancellationToken);

			var proxies = contextToken.FacetView.DataSource.GetProxies(contextToken, null);
			// Each proxy's primary entity is taken as a diagram, and all their shapes form one
			// lazy sequence.
			var favoriteShapes = proxies.Select(g => g.PrimaryEntity as IDiagram).SelectMany(d => d.GetShapes());

			foreach (var favorite in favoriteShapes)
			{
				if (!PermaLinkUtility.GetPermaLink(favorite).CheckIfLinkedElementExists(token.Context))
				{
					PermaLinkUtility.DeleteFavoriteLink(favorite);
				}
			}


			// For example, shapes with z-indexes 3, 1, 2 yield proxies in the order 1, 2, 3.
			return favoriteShapes.OrderBy(s => s.ZIndex).Select(s => favoritesDiagramToken.FacetView.DataSource.GetProxy(favoritesDiagramToken, s.OriginKey));
		}

		/// <inheritdoc />
		public override bool CanAdd(ContextToken token, ProxyBase contextProxy)
		{
			return false;
		}

		/// <inheritdoc />
		public override bool CanRemove(ContextToken token, ProxyBase contextProxy)
		{
			return IsCurrentUserAccessingOwnFavorites(token, contextProxy);
		}

		/// <inheritdoc />
		public override IComparer<IRelatedContextGroup> CreateRelatedContextGroupComparer(ContextToken token, ProxyBase contextProxy)
		{
			return Comparer<IRelatedContextGroup>.Create((g1, g2) => {

				var sortOrder1 = (g1 as ProxyBasedRelatedGroup)?.Proxy?.PrimaryEntity.GetAttributeValue<int>(SORT_ORDER_ATTRIBUTE);
				var sortOrder2 = (g2 as ProxyBasedRelatedGroup)?.Proxy?.PrimaryEntity.GetAttributeValue<int>(SORT_ORDER_ATTRIBUTE);

				return (sortOrder1 ?? 0).CompareTo(sortOrder2 ?? 0);

			});
		}

		/// <inheritdoc />
		public override IComparer<ProxyBase> CreateRelatedProxyComparer(ContextToken token, ProxyBase contextProxy)
		{
			// Orders by ascending z-index of the defining shape. A null proxy or shape counts as
			// 0, so it sorts before a shape with z-index 5.
			return Comparer<ProxyBase>.Create((p1, p2) => {
				var shape1Z = p1?.DefiningShape?.ZIndex ?? 0;
				var shape2Z = p2?.DefiningShape?.ZIndex ?? 0;
				return shape1Z.CompareTo(shape2Z);
			});
		}

		/// <inheritdoc />
		public override string GetLink(ContextToken token, ProxyBase proxy)
		{
			// Returns null when the shape has no perma-link. If the entity key is invalid for the
			// token, the shape is removed from the requester's favorites, its link item is deleted
			// from storage, and null is returned.
			var favoriteLinkShape = proxy?.DefiningShape;
			var link = PermaLinkUtility.GetPermaLink(favoriteLinkShape);
			if (link == null)
				return null;

			if (!link.Properties.HasValidEntityKey(token))
			{
				RemoveFavorite(token.User, favoriteLinkShape, null, null);
				token.Context.Storage.Delete(link.Item.PrimaryKey);
				return null;
			}

			return link?.GetPermaLinkUrlString();
		}

		/// <inheritdoc />
		public override IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
		{
			// Without grouping the favorites form a flat list; grouped by diagram, each is listed
			// under the diagram that holds its link shape.
			if (GroupBy == GroupMode.None)
			{
				return base.GetRelatedGroups(token, contextProxy, relatedProxy);
			}

			// With diagram grouping, the one group wraps a proxy of the diagram loaded from the
			// defining shape's diagram key.
			return new ProxyBasedRelatedGroup(ProxyBase.Get(token.Context, relatedProxy.DefiningShape.DiagramKey.Load() as IEntity)).YieldThis();
		}

		/// <inheritdoc />
		public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
		{
			return null;
		}

		/// <inheritdoc />
		public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
		{
			// Runs the full GetInternal query, including its dead-link deletion, then checks
			// whether anything remains.
			return GetInternal(token, contextProxy).IsEmpty();
		}

		/// <inheritdoc />
		protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
		{
			// The favorites are those of the user the context proxy represents, which need not be
			// the requester. FacetView may be empty, which selects the grid view.
			var favorites = GetFavorites(contextProxy?.PrimaryEntity as IUser, token, FacetView);

			return favorites.Where(f =>
			{
				var shape = f.DefiningShape;
				if (shape == null) return false;

				// Drops proxies without a defining shape. The rest need a target reachable by the
				// token's user, with the flag set when token.Role compares at or below
				// Role.Viewer.
				return PermaLinkUtility.GetFavoriteLink(shape).PermaLink.HasValidTarget(token.User, token.Context, token.Role <= Role.Viewer);
			});
		}

		/// <inheritdoc />
		protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
		{
			return true;
		}

		/// <inheritdoc />
		protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
		{
			// The shape, item and diagram are all passed so that RemoveFavorite can match by
			// whichever applies.
			if (IsCurrentUserAccessingOwnFavorites(token, contextProxy))
			{
				var favoriteLinkShape = relatedProxy.DefiningShape;
				var item = relatedProxy.PrimaryEntity as IItem;
				var diagram = relatedProxy.PrimaryEntity as IDiagram;

				return RemoveFavorite(
					contextProxy?.PrimaryEntity as IUser,
					favoriteLinkShape,
					item,
					diagram
				) ? new OperationResult(OperationResultType.Success) : new OperationResult(OperationResultType.Warning);
			}
			return new OperationResult(OperationResultType.UnAuthorized);
		}

		/// <summary>
		/// True when a token user exists and its primary key equals that of the user held by the
		/// context proxy's primary entity.
		/// </summary>
		private bool IsCurrentUserAccessingOwnFavorites(ContextToken token, ProxyBase contextProxy)
		{
			var user = token?.User;
			var currentUser = contextProxy?.PrimaryEntity as IUser;
			return user != null && user.PrimaryKey.Equals(currentUser?.PrimaryKey);
		}

		/// <summary>
		/// Matches in order: the exact shape by primary key; else the first favorite whose item key
		/// equals the item; else, only when no item is given, every favorite on the diagram. It
		/// uses a null context, so no cleanup or access filter runs.
		/// </summary>
		private bool RemoveFavorite(IUser user, IShape shape, IItem item, IDiagram diagram)
		{
			var favorites = GetFavorites(user, false, null);

			if (shape != null && favorites.FirstOrDefault(s => s.PrimaryKey.Equals(shape.PrimaryKey)) != null)
			{
				PermaLinkUtility.DeleteFavoriteLink(shape);
				return true;
			}
			// If an item is given but no favorite points to it, the diagram branch is skipped and
			// the result is false.
			if (item != null)
			{
				var toRemove = favorites.FirstOrDefault(s => s.ItemKey.Equals(item.PrimaryKey));
				if (toRemove != null)
				{
					PermaLinkUtility.DeleteFavoriteLink(toRemove);
					return true;
				}
			}
			else if (diagram != null)
			{
				var toRemove = favorites.Where(s => s.DiagramKey.Equals(diagram.PrimaryKey));
				foreach (var favorite in toRemove)
				{
					PermaLinkUtility.DeleteFavoriteLink(favorite);
				}
				// Returns true even when the diagram held no favorite shapes.
				return true;
			}

			return false;
		}

		/// <summary>
		/// Serialization type for the grouping method of <see cref="FavoritesContext"/>.
		/// </summary>
		[XmlType(TypeName = "FavoritesContextGroupMode")]
		public enum GroupMode
		{
			/// <summary>
			/// The default grouping method, <see cref="GroupMode.None"/> groups nothing and presents the favorites as a flat list.
			/// </summary>
			None,

			/// <summary>
			/// Grouping by diagram, <see cref="GroupMode.Diagram"/> creates a group per diagram that has favorites.
			/// </summary>
			Diagram
		}
	}
}
