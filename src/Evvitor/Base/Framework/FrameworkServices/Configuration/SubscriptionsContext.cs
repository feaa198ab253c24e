/*
 * Presents one user's subscription links as a related context that only that user can see or
 * shrink. For anyone else it is empty and read-only, and removal returns UnAuthorized.
 * Subscriptions are subscription-link shapes from the user's link groups. GetInternal turns each
 * into a proxy, drops nulls and swaps in a version proxy chosen by the related-detect-from-role
 * strategy. Reading with a context deletes links whose element no longer exists, and GetLink
 * deletes links with an invalid entity key.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Describes the subscriptions of a user as a related context.
	/// </summary>
	public class SubscriptionsContext : RelatedContextBase
	{
		/// <inheritdoc />
		public override bool CanAddNew => false;

		/// <summary>
		/// Gets/sets the <see cref="GroupMode"/> for this context.
		/// </summary>
		[XmlAttribute]
		[DefaultValue(GroupMode.None)]
		public GroupMode GroupBy { get; set; }

		/// <inheritdoc />
		public override bool CanAdd(ContextToken token, ProxyBase contextProxy)
		{
			return false;
		}

		/// <inheritdoc />
		public override bool CanRemove(ContextToken token, ProxyBase contextProxy)
		{
			return IsCurrentUserAccessingOwnSubscriptions(token, contextProxy);
		}

		/// <inheritdoc />
		public override string GetLink(ContextToken token, ProxyBase proxy)
		{
			// Returns null when the shape has no perma-link. If the entity key is invalid for the
			// token, the subscription is removed for the requesting user, its link item is deleted
			// from storage, and null is returned.
			var subscriptionLinkShape = proxy.DefiningShape;
			var link = PermaLinkUtility.GetPermaLink(subscriptionLinkShape);
			if (link == null)
				return null;

			if (!link.Properties.HasValidEntityKey(token))
			{
				RemoveSubscription(token.User, subscriptionLinkShape, null, null);
				token.Context.Storage.Delete(link.Item.PrimaryKey);
				return null;
			}

			return link?.GetPermaLinkUrlString();
		}

		/// <inheritdoc />
		public override IEnumerable<IRelatedContextGroup> GetRelatedGroups(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
		{
			// Without grouping the subscriptions form a flat list; grouped by diagram, each is listed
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
		public override string GetRelatedIcon(ContextToken token, ProxyBase proxy)
		{
			var subscription = proxy.DefiningShape;
			// Resolves the link's context key to an entity by origin key, passing a null key when
			// there is no shape or no link.
			var entity = token.Context.Storage.LoadByOriginKey<IEntity>(subscription != null ? PermaLinkUtility.GetPermaLink(subscription)?.Properties.ContextKey : null);
			// For example, an entity of type "ProductCategory" ends with CATEGORY ignoring case,
			// so it gets the open-folder icon. Other entities, or none, fall back to the base
			// icon.
			if (entity != null && entity.Type.EndsWith("CATEGORY", StringComparison.OrdinalIgnoreCase))
			{
				return "fa fa-folder-open";
			}

			return base.GetRelatedIcon(token, proxy);
		}

		/// <inheritdoc />
		public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
		{
			return null;
		}

		/// <inheritdoc />
		public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
		{
			// Non-owners always see an empty context. Owners get the same lookup as GetInternal,
			// including its dead-link deletion.
			return IsCurrentUserAccessingOwnSubscriptions(token, contextProxy)
				? GetSubscriptions(contextProxy?.PrimaryEntity as IUser, token.Role <= Role.Viewer, token.Context).IsEmpty()
				: true;
		}

		/// <inheritdoc />
		protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
		{
			if (IsCurrentUserAccessingOwnSubscriptions(token, contextProxy))
			{
				// A shape that yields no proxy is dropped, and the rest may be replaced by a
				// version proxy chosen from the token's role.
				return GetSubscriptions(contextProxy?.PrimaryEntity as IUser, token.Role <= Role.Viewer, token.Context)
					.Select(s => ProxyBase.Get(token.Context, s))
					.ExcludeNullValues()
					.Select(p => GetVersionProxyOrSelf(p, token, LastVersionStrategy.RelatedDetectFromRole));
			}
			return Enumerable.Empty<ProxyBase>();
		}

		/// <inheritdoc />
		protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
		{
			// Writable only for the owner of the subscriptions.
			return !IsCurrentUserAccessingOwnSubscriptions(token, contextProxy);
		}

		/// <inheritdoc />
		protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
		{
			if (IsCurrentUserAccessingOwnSubscriptions(token, contextProxy))
			{
				// The shape, item and diagram are all passed so that RemoveSubscription can match
				// by whichever applies.
				var subscriptionLinkShape = relatedProxy.DefiningShape;
				var item = relatedProxy.PrimaryEntity as IItem;
				var diagram = relatedProxy.PrimaryEntity as IDiagram;

				return RemoveSubscription(
					contextProxy?.PrimaryEntity as IUser,
					subscriptionLinkShape,
					item,
					diagram
				) ? new OperationResult(OperationResultType.Success) : new OperationResult(OperationResultType.Warning);
			}
			return new OperationResult(OperationResultType.UnAuthorized);
		}

		/// <summary>
		/// Lookup shared by reading and removal; it returns null when no link groups come back. The
		/// sequence is lazy, so the cleanup loop, the filter and each caller enumeration re-read
		/// the shapes. A null context skips cleanup.
		/// </summary>
		private IEnumerable<IShape> GetSubscriptions(IUser user, bool includeOnlyViewerAccessibleSubscriptions, IContext context)
		{
			var subscriptionLinksGroups = PermaLinkUtility.GetOrCreateSubscriptionLinkGroups(user);
			var subscriptions = subscriptionLinksGroups?.SelectMany(g => g.Diagram.GetShapes()).Where(s => PermaLinkUtility.IsSubscriptionLink(s));
			if (subscriptions == null) return subscriptions;

			foreach (var subscription in subscriptions)
			{
				if (context != null && !PermaLinkUtility.GetPermaLink(subscription).CheckIfLinkedElementExists(context))
				{
					PermaLinkUtility.DeleteSubscriptionLink(subscription);
				}
			}

			// Passes true as the last HasValidTarget argument, the flag callers derive from
			// token.Role <= Role.Viewer.
			if (includeOnlyViewerAccessibleSubscriptions)
			{
				subscriptions = subscriptions.Where(s => PermaLinkUtility.GetSubscriptionLink(s).PermaLink.HasValidTarget(user, context, true));
			}

			return subscriptions;
		}

		/// <summary>
		/// True when a token user exists and its primary key equals that of the user held by the
		/// context proxy's primary entity.
		/// </summary>
		private bool IsCurrentUserAccessingOwnSubscriptions(ContextToken token, ProxyBase contextProxy)
		{
			var user = token?.User;
			var currentUser = contextProxy?.PrimaryEntity as IUser;
			return user != null && user.PrimaryKey.Equals(currentUser?.PrimaryKey);
		}

		/// <summary>
		/// Matches in order: the exact shape by primary key; else the first subscription whose item
		/// key equals the item; else, only when no item is given, every subscription on the
		/// diagram. It uses a null context, so no cleanup or filter runs.
		/// </summary>
		private bool RemoveSubscription(IUser user, IShape shape, IItem item, IDiagram diagram)
		{
			var subscriptions = GetSubscriptions(user, false, null);

			if (shape != null && subscriptions.FirstOrDefault(s => s.PrimaryKey.Equals(shape.PrimaryKey)) != null)
			{
				PermaLinkUtility.DeleteSubscriptionLink(shape);
				return true;
			}
			// If an item is given but no subscription points to it, the diagram branch is skipped
			// and the result is false.
			if (item != null)
			{
				var toRemove = subscriptions.FirstOrDefault(s => s.ItemKey.Equals(item.PrimaryKey));
				if (toRemove != null)
				{
					PermaLinkUtility.DeleteSubscriptionLink(toRemove);
					return true;
				}
			}
			else if (diagram != null)
			{
				var toRemove = subscriptions.Where(s => s.DiagramKey.Equals(diagram.PrimaryKey));
				foreach (var subscription in toRemove)
				{
					PermaLinkUtility.DeleteSubscriptionLink(subscription);
				}
				// Returns true even when the diagram held no subscription shapes.
				return true;
			}

			return false;
		}

		/// <summary>
		/// Serialization type for the grouping method of <see cref="SubscriptionsContext"/>.
		/// </summary>
		[XmlType(TypeName = "SubscriptionsContextGroupMode")]
		public enum GroupMode
		{
			/// <summary>
			/// The default grouping method, <see cref="GroupMode.None"/> groups nothing and presents the subscriptions as a flat list.
			/// </summary>
			None,

			/// <summary>
			/// Grouping by diagram, <see cref="GroupMode.Diagram"/> creates a group per diagram that has subscriptions.
			/// </summary>
			Diagram
		}
	}
}
